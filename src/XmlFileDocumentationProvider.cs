using Microsoft.CodeAnalysis;

namespace EvraNix.CSharp.Services.Storage;

/// <summary>
/// Documentation provider for one XML doc file beside a DLL. Roslyn's XmlDocumentationProvider
/// does the reading and the lookup; this class only says which file to open.
/// </summary>
public sealed class XmlFileDocumentationProvider : XmlDocumentationProvider
{
    private readonly string _filePath;

    public XmlFileDocumentationProvider(string filePath)
    {
        _filePath = filePath;
    }

    protected override Stream GetSourceStream(CancellationToken cancellationToken) =>
        new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

    // Roslyn compares providers when it reuses metadata references, so two providers of the same
    // file must be equal.
    public override bool Equals(object? obj) =>
        obj is XmlFileDocumentationProvider other && string.Equals(_filePath, other._filePath, StringComparison.Ordinal);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(_filePath);
}
