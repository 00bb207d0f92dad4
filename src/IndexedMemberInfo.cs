/*
 * Immutable record for one indexed type member, holding its signature, XML documentation sections
 * and optional source location.
 */
namespace EvraNix.CSharp.Services;

public record IndexedMemberInfo(
    string Name,
    string Kind,
    string Signature,
    string? ReturnType,
    bool IsStatic,
    string? Summary,
    string? ParametersDoc,
    string? ReturnsDoc,
    string? RemarksDoc,
    string? ExampleDoc,
    string? SourceFile = null,
    int? SourceLine = null);
