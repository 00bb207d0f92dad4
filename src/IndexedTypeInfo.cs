/*
 * Immutable record for one indexed type, holding its documentation, package and assembly origin,
 * members and optional source location.
 */
namespace EvraNix.CSharp.Services;

public record IndexedTypeInfo(
    string SimpleName,
    string FullName,
    string Namespace,
    string Kind,
    string? Constraints,
    string? Documentation,
    string? PackageName,
    string? PackageVersion,
    string? AssemblyName,
    List<IndexedMemberInfo> Members,
    string? SourceFile = null,
    int? SourceLine = null);
