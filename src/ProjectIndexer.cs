/*
 * Indexes a C# project into the symbol database. It first indexes the project's own source with
 * SourceProjectIndexer. A csproj with a PackageId stops there and records only its direct
 * PackageReference entries. Any other project gets a restored project.assets.json, which is parsed
 * into a package list. The types in each package's assemblies are extracted and stored, and the
 * project is saved with all its package references. Packages already in the database are counted
 * as skipped, and a failure on one package is collected as an error string while the loop goes on.
 */
using System.IO;
using System.Xml.Linq;
using LibGit2Sharp;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using EvraNix.Build.DotNet;

namespace EvraNix.CSharp.Services;

public class ProjectIndexer
{
    private readonly SymbolIndexDb _db;
    private readonly ILogger<ProjectIndexer> _logger;
    private readonly SymbolExtractor _extractor;

    public ProjectIndexer(SymbolIndexDb db, ILogger<ProjectIndexer>? logger = null)
    {
        _db = db;
        _logger = logger ?? NullLogger<ProjectIndexer>.Instance;
        // The extractor writes to the same logger as the indexer, so NullLogger is used there too
        // when no logger is passed.
        _extractor = new SymbolExtractor(_logger);
    }

    public async Task<IndexResult> IndexAsync(string csprojPath, CancellationToken ct = default, string? repositoryName = null)
    {
        if (!File.Exists(csprojPath))
        {
            throw new FileNotFoundException("Project file not found", csprojPath);
        }

        // Source indexing runs for every project, library or not, before the package step; its
        // result is carried into both kinds of IndexResult.
        var sourceIndexer = new SourceProjectIndexer(_db, _logger);
        var sourceResult = await sourceIndexer.IndexAsync(csprojPath, ct, repositoryName);

        // Detect if source project is a library (has PackageId)
        var (packageId, _, assemblyName) = SourceProjectIndexer.ParseCsproj(csprojPath);
        // Name fallback, for example: a Foo.csproj with neither PackageId nor AssemblyName is
        // recorded as "Foo".
        var projectName = packageId ?? assemblyName ?? Path.GetFileNameWithoutExtension(csprojPath);

        // Parse PackageReference elements from csproj
        var directRefs = ParseDirectPackageReferences(csprojPath);

        if (!string.IsNullOrEmpty(packageId))
        {
            // Source library — index source types, skip NuGet dependency walk but record direct references
            var sourceProjectRefs = directRefs
                .Select(r => new SymbolIndexDb.ProjectReferenceRow(r.Name, r.Version, IsDirect: true))
                .ToList();

            _db.UpsertProjectWithReferences(
                Path.GetFullPath(csprojPath), projectName, assemblyName, packageId, isLibrary: true, repositoryName, sourceProjectRefs);

            // For a library, TotalPackages and NewlyIndexed both carry the source type count and
            // Skipped is zero, since no package walk happens.
            return new IndexResult(sourceResult.TypeCount, sourceResult.TypeCount, 0, sourceResult.Errors, null, sourceResult);
        }

        // Resolve project.assets.json (NuGet dependencies)
        // Run dotnet restore if assets.json is missing or stale (older than csproj)
        var projectDir = Path.GetDirectoryName(Path.GetFullPath(csprojPath))!;
        var assetsPath = Path.Combine(projectDir, "obj", "project.assets.json");
        // The assets file counts as stale when its UTC write time is earlier than the csproj's, so
        // editing the csproj forces a restore.
        if (!File.Exists(assetsPath) || File.GetLastWriteTimeUtc(assetsPath) < File.GetLastWriteTimeUtc(csprojPath))
        {
            _logger.LogInformation("Running dotnet restore on {Path}...", csprojPath);
            var cli = new DotNetCli();
            var restoreResult = await cli.RestoreAsync(csprojPath, ct);
            // A failed restore is only logged; the File.Exists check below decides whether
            // indexing can go on, so an older assets file still in place is used.
            if (!restoreResult.Success)
            {
                _logger.LogWarning("dotnet restore failed (exit {ExitCode}): {Error}",
                    restoreResult.ExitCode, restoreResult.Error);
            }
            else
            {
                _logger.LogInformation("dotnet restore completed for {Path}", csprojPath);
            }
        }

        if (!File.Exists(assetsPath))
        {
            _logger.LogWarning("project.assets.json not found after restore at {Path}", assetsPath);
            return new IndexResult(0, 0, 0, ["project.assets.json not found after restore"]);
        }

        AssetsJsonParser.ParseResult parseResult;
        try
        {
            parseResult = AssetsJsonParser.ParseWithDiagnostics(assetsPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse project.assets.json at {Path}", assetsPath);
            return new IndexResult(0, 0, 0, [$"Failed to parse assets.json: {ex.Message}"]);
        }

        // A path such as "C:\\nuget" means the assets file came from Windows. The whole obj folder
        // is deleted, then restore and parse run again.
        if (HasWindowsPaths(parseResult.PackageFolders))
        {
            _logger.LogInformation("Detected Windows paths in packageFolders ({Paths}), deleting obj and re-restoring...",
                string.Join(", ", parseResult.PackageFolders));
            var objDir = Path.Combine(projectDir, "obj");
            if (Directory.Exists(objDir))
                Directory.Delete(objDir, recursive: true);

            var cli = new DotNetCli();
            var reRestoreResult = await cli.RestoreAsync(csprojPath, ct);
            if (!reRestoreResult.Success)
            {
                // The first parse result is attached here so the caller can see which package
                // folders caused the re-restore.
                return new IndexResult(0, 0, 0,
                    [$"dotnet restore failed after Windows path detection (exit {reRestoreResult.ExitCode}): {reRestoreResult.Error}"],
                    parseResult);
            }

            try
            {
                parseResult = AssetsJsonParser.ParseWithDiagnostics(assetsPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse project.assets.json after re-restore at {Path}", assetsPath);
                return new IndexResult(0, 0, 0, [$"Failed to parse assets.json after re-restore: {ex.Message}"]);
            }
        }

        var packages = parseResult.Packages;
        _logger.LogInformation("Found {Count} NuGet packages in {Path}", packages.Count, csprojPath);

        var errors = new List<string>();
        var newlyIndexed = 0;
        var skipped = 0;

        // Walk assemblies for each package
        var walker = new AssemblyWalker();

        foreach (var package in packages)
        {
            // Cancellation is checked once per package, so a single package extraction already
            // under way is not interrupted by this check.
            ct.ThrowIfCancellationRequested();

            // The check is keyed on name and version, so a package at a new version is indexed
            // again.
            if (_db.IsPackageIndexed(package.Name, package.Version))
            {
                skipped++;
                continue;
            }

            try
            {
                var types = _extractor.ExtractPackageTypes(walker, package);
                var readmeContent = SymbolExtractor.ReadPackageReadme(package);
                _db.IndexPackage(package.Name, package.Version, types, readmeContent);
                newlyIndexed++;

                _logger.LogDebug("Indexed {Package} {Version}: {TypeCount} types",
                    package.Name, package.Version, types.Count);
            }
            catch (Exception ex)
            {
                // Errors read "Name/Version: message" and do not stop the loop; one broken package
                // leaves the rest indexed.
                var error = $"{package.Name}/{package.Version}: {ex.Message}";
                errors.Add(error);
                _logger.LogWarning(ex, "Failed to index {Package} {Version}", package.Name, package.Version);
            }
        }

        _logger.LogInformation(
            "Indexing complete: {New} new, {Skipped} skipped, {Errors} errors of {Total} packages",
            newlyIndexed, skipped, errors.Count, packages.Count);

        // Track project→package references
        var directNames = new HashSet<string>(directRefs.Select(r => r.Name), StringComparer.OrdinalIgnoreCase);

        // Every package from the assets file is recorded, including transitive ones, which get
        // IsDirect false.
        var refs = packages.Select(p => new SymbolIndexDb.ProjectReferenceRow(
            p.Name, p.Version, IsDirect: directNames.Contains(p.Name))).ToList();

        // Add direct refs that weren't found in project.assets.json (e.g. unresolved)
        foreach (var direct in directRefs)
        {
            // A PackageReference missing from the assets file, for example one restore could not
            // resolve, is still recorded as direct with its csproj version.
            if (!refs.Any(r => r.PackageName.Equals(direct.Name, StringComparison.OrdinalIgnoreCase)))
            {
                refs.Add(new SymbolIndexDb.ProjectReferenceRow(direct.Name, direct.Version, IsDirect: true));
            }
        }

        // Non-library projects are saved with a null packageId and isLibrary false.
        _db.UpsertProjectWithReferences(
            Path.GetFullPath(csprojPath), projectName, assemblyName, null, isLibrary: false, repositoryName, refs, null);

        return new IndexResult(packages.Count, newlyIndexed, skipped, errors, parseResult, sourceResult);
    }

    /// <summary>
    /// Parses PackageReference elements from a .csproj file.
    /// </summary>
    private static List<DirectPackageRef> ParseDirectPackageReferences(string csprojPath)
    {
        // ns is the root's namespace, so lookups match both SDK-style files (no namespace) and
        // files using an MSBuild XML namespace.
        var doc = XDocument.Load(csprojPath);
        var root = doc.Root;
        if (root == null) return [];

        var ns = root.Name.Namespace;
        var refs = new List<DirectPackageRef>();

        // PackageReference elements
        refs.AddRange(root.Descendants(ns + "PackageReference")
            .Select(pr => new DirectPackageRef(
                pr.Attribute("Include")?.Value ?? pr.Attribute("Update")?.Value ?? "",
                pr.Attribute("Version")?.Value ?? pr.Element(ns + "Version")?.Value))
            .Where(r => !string.IsNullOrEmpty(r.Name)));

        return refs;
    }

    /// <summary>
    /// Returns true if any path in packageFolders looks like a Windows path (drive letter + colon).
    /// This indicates the assets.json was generated on Windows.
    /// </summary>
    private static bool HasWindowsPaths(List<string> packageFolders)
    {
        // Requires a letter, a colon and a slash of either kind: "C:\\pkgs" and "d:/x" match,
        // while "/home/u/.nuget" and a bare "C:" do not.
        return packageFolders.Any(p =>
            p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/'));
    }

    /// <summary>
    /// The meaning of TotalPackages and NewlyIndexed depends on the path taken: they are package
    /// counts for applications, but for libraries both hold the source type count.
    /// </summary>
    public record IndexResult(
        int TotalPackages,
        int NewlyIndexed,
        int Skipped,
        List<string> Errors,
        AssetsJsonParser.ParseResult? ParseDiagnostics = null,
        SourceProjectIndexer.SourceIndexResult? SourceResult = null);

    private record DirectPackageRef(string Name, string? Version);
}
