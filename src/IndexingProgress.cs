/*
 * Snapshot of an indexing run's total, completed count and current package.
 */
namespace EvraNix.CSharp.Services;

public record IndexingProgress(int Total, int Completed, string CurrentPackage);
