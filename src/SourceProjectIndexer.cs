using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using EvraNix.Build.DotNet;

namespace EvraNix.CSharp.Services;

/// <summary>
/// Indexes source projects (csproj with PackageId) by extracting public API
/// from source code directly via Roslyn, using the NuGet cache for dependency types.
/// </summary>
public class SourceProjectIndexer
{
    private readonly SymbolIndexDb _db;
    private readonly ILogger _logger;
    private readonly SymbolExtractor _extractor;

    public SourceProjectIndexer(SymbolIndexDb db, ILogger? logger = null)
    {
        _db = db;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _extractor = new SymbolExtractor(_logger);
    }

    /// <summary>
    /// Parse csproj XML to extract package metadata.
    /// </summary>
    public static (string? PackageId, string? Version, string? AssemblyName) ParseCsproj(string csprojPath)
    {
        var doc = XDocument.Load(csprojPath);
        var root = doc.Root;
        if (root == null) return (null, null, null);

        var ns = root.Name.Namespace;

        // The first match anywhere in the document wins, including conditional property groups;
        // the namespace covers projects that declare one.
        string? GetProperty(string name) =>
            root.Descendants(ns + name).FirstOrDefault()?.Value;

        var packageId = GetProperty("PackageId");
        var version = GetProperty("Version");
        var assemblyName = GetProperty("AssemblyName");

        var generatePackage = GetProperty("GeneratePackageOnBuild");
        var isPackable = GetProperty("IsPackable");

        // A project with no PackageId that is not marked packable gets a null id, but its version
        // and assembly name are still returned.
        if (string.IsNullOrEmpty(packageId) &&
            !string.Equals(generatePackage, "true", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(isPackable, "true", StringComparison.OrdinalIgnoreCase))
        {
            return (null, version, assemblyName);
        }

        // Fallback order is AssemblyName, then the file name, e.g. "Foo.csproj" gives "Foo".
        packageId ??= assemblyName ?? Path.GetFileNameWithoutExtension(csprojPath);

        return (packageId, version, assemblyName);
    }

    public async Task<SourceIndexResult> IndexAsync(
        string csprojPath,
        CancellationToken ct = default,
        string? repositoryName = null)
    {
        var (packageId, version, assemblyName) = ParseCsproj(csprojPath);
        var projectName = packageId ?? assemblyName ?? Path.GetFileNameWithoutExtension(csprojPath);
        // Unversioned projects are stored as "0.0.0".
        version ??= "0.0.0";
        assemblyName ??= projectName;

        // Ensure restore has been run (populates NuGet cache for Roslyn compilation)
        var projectDir = Path.GetDirectoryName(Path.GetFullPath(csprojPath))!;
        var assetsPath = Path.Combine(projectDir, "obj", "project.assets.json");
        // Restore runs when the assets file is missing or older than the csproj, so edits to the
        // csproj trigger a fresh restore.
        if (!File.Exists(assetsPath) || File.GetLastWriteTimeUtc(assetsPath) < File.GetLastWriteTimeUtc(csprojPath))
        {
            _logger.LogInformation("Restoring {Path} for source indexing...", csprojPath);
            var cli = new DotNetCli();
            var restore = await cli.RestoreAsync(csprojPath, ct);
            if (!restore.Success)
                return new SourceIndexResult(projectName, version, 0, 0, new List<string> { "dotnet restore failed: " + restore.Error });
        }

        // Check for existing version — adopt the latest indexed version
        var existingVersions = _db.GetPackageVersions(projectName);
        if (existingVersions.Count > 0)
        {
            // Any version already in the database replaces the csproj version; the last entry
            // returned by GetPackageVersions is taken.
            version = existingVersions[^1];
            _logger.LogInformation("Adopting existing version {Version} for {Package}", version, projectName);
        }

        var errors = new List<string>();

        // The extractor may change the version through ref, so the result reports that value.
        var types = _extractor.ExtractSourceTypes(csprojPath, ref version, errors, ct);

        // Extraction aborts only when it yields no types and reports errors; partial results with
        // errors are still stored.
        if (types.Count == 0 && errors.Count > 0)
            return new SourceIndexResult(projectName, version, 0, 0, errors);

        // Clear the previous entries for this package's other versions. Types that no longer exist
        // in the new index would otherwise linger forever. The version being stored is replaced by
        // IndexPackage in one transaction, so a failed store keeps its previous index.
        foreach (var oldVersion in existingVersions.Where(v => v != version))
        {
            _logger.LogInformation("Removing previous index for {Package} {Version}", projectName, oldVersion);
            _db.RemovePackage(projectName, oldVersion);
        }

        // Store in DB
        var storeErrors = new List<string>();
        int memberCount = 0;
        try
        {
            var readme = ReadPackageReadme(csprojPath);
            _db.IndexPackage(projectName, version, types, readme, repositoryName);
            // Members are counted only after a successful store, so a failure reports zero.
            memberCount = types.Sum(t => t.Members.Count);
        }
        catch (Exception ex)
        {
            storeErrors.Add("Failed to store index: " + ex.Message);
            _logger.LogError(ex, "Failed to store source index for {Package}", projectName);
        }

        // Extraction errors that still left types are reported with the store errors.
        return new SourceIndexResult(projectName, version, types.Count, memberCount, errors.Concat(storeErrors).ToList());
    }

    /// <summary>
    /// Looks for README.md in the project directory or parent directory.
    /// </summary>
    private static string? ReadPackageReadme(string csprojPath)
    {
        var projectDir = Path.GetDirectoryName(csprojPath)!;
        // Check project directory first, then parent
        foreach (var candidate in new[] { "README.md", "readme.md", "Readme.md" })
        {
            var path = Path.Combine(projectDir, candidate);
            if (File.Exists(path))
                return File.ReadAllText(path);
        }

        var parentDir = Path.GetDirectoryName(projectDir);
        if (parentDir != null)
        {
            foreach (var candidate in new[] { "README.md", "readme.md", "Readme.md" })
            {
                var path = Path.Combine(parentDir, candidate);
                if (File.Exists(path))
                    return File.ReadAllText(path);
            }
        }

        return null;
    }

    public record SourceIndexResult(string PackageId, string Version, int TypeCount, int MemberCount, List<string> Errors);
}
