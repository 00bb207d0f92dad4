/*
 * Sets a package's version for a list of indexed projects by rewriting their project files, or the
 * Directory.Packages.props that versions them centrally, and then re-indexes each changed project.
 * UpdatePackageVersionAsync resolves each id through the database and calls
 * UpdateCsprojPackageVersion. Only when that reports a change does it hand the project to the
 * indexer. It collects counts and messages rather than stopping at the first problem.
 * UpdateCentralPackageVersion is reached only for references that carry no version of their own.
 */
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvraNix.CSharp.Services;

public class NugetUpdateService
{
    private readonly SymbolIndexDb _db;
    private readonly ProjectIndexer _indexer;
    private readonly ILogger<NugetUpdateService> _logger;

    public NugetUpdateService(SymbolIndexDb db, ProjectIndexer indexer, ILogger<NugetUpdateService>? logger = null)
    {
        _db = db;
        _indexer = indexer;
        _logger = logger ?? NullLogger<NugetUpdateService>.Instance;
    }

    /// <summary>
    /// Updated counts projects that changed; Failed counts missing projects, missing files and
    /// exceptions; projects without a matching direct reference count in neither.
    /// </summary>
    public record UpdateResult(int Updated, int Failed, List<string> Errors);

    /// <summary>Update a PackageReference version in multiple .csproj files, then re-index each.</summary>
    public async Task<UpdateResult> UpdatePackageVersionAsync(string packageName, string newVersion,
        IReadOnlyList<long> projectIds, CancellationToken ct = default)
    {
        int updated = 0, failed = 0;
        var errors = new List<string>();

        foreach (var projectId in projectIds)
        {
            // Cancellation throws out of the loop, so edits already saved to earlier projects
            // remain and no result is returned.
            ct.ThrowIfCancellationRequested();

            var project = _db.GetProjectById(projectId);
            if (project == null)
            {
                errors.Add($"Project id={projectId} not found");
                failed++;
                continue;
            }

            if (!File.Exists(project.CsprojPath))
            {
                errors.Add($"{project.ProjectName}: csproj not found at {project.CsprojPath}");
                failed++;
                continue;
            }

            try
            {
                if (UpdateCsprojPackageVersion(project.CsprojPath, packageName, newVersion))
                {
                    _logger.LogInformation("Updated {Package} to {Version} in {Project}", packageName, newVersion, project.ProjectName);
                    updated++;

                    // Re-indexing runs only after the file is saved, so the index reads the new
                    // version; skipped projects are not re-indexed.
                    await _indexer.IndexAsync(project.CsprojPath, ct, project.RepositoryName);
                }
                else
                {
                    _logger.LogDebug("{Package} not found as direct reference in {Project}, skipping", packageName, project.ProjectName);
                }
            }
            catch (Exception ex)
            {
                errors.Add($"{project.ProjectName}: {ex.Message}");
                failed++;
                _logger.LogWarning(ex, "Failed to update {Package} in {Project}", packageName, project.ProjectName);
            }
        }

        return new UpdateResult(updated, failed, errors);
    }

    /// <summary>
    /// Returns true when the csproj or a central props file was changed; false when no
    /// PackageReference names the package or the file has no root.
    /// </summary>
    private static bool UpdateCsprojPackageVersion(string csprojPath, string packageName, string newVersion)
    {
        // Whitespace is preserved so the saved file keeps its layout apart from the changed
        // values.
        var doc = XDocument.Load(csprojPath, LoadOptions.PreserveWhitespace);
        var root = doc.Root;
        if (root == null) return false;

        // Using the root's namespace lets the lookups match both namespaced MSBuild files and
        // namespace-free SDK-style ones.
        var ns = root.Name.Namespace;
        bool modified = false, centralModified = false;

        foreach (var pkgRef in root.Descendants(ns + "PackageReference"))
        {
            // Matches on Include or, failing that, Update, case-insensitively; every matching
            // element is processed, not just the first.
            var refName = pkgRef.Attribute("Include")?.Value ?? pkgRef.Attribute("Update")?.Value;
            if (!packageName.Equals(refName, StringComparison.OrdinalIgnoreCase))
                continue;

            // Update Version attribute on the element itself
            var versionAttr = pkgRef.Attribute("Version");
            if (versionAttr != null)
            {
                versionAttr.Value = newVersion;
                modified = true;
            }
            else
            {
                // Check for Version child element
                var versionElem = pkgRef.Element(ns + "Version");
                if (versionElem != null)
                {
                    versionElem.Value = newVersion;
                    modified = true;
                }
                else if (UpdateCentralPackageVersion(csprojPath, packageName, newVersion))
                {
                    // Central Package Management forbids a version on the reference itself.
                    centralModified = true;
                }
                else
                {
                    // No version specified anywhere — add Version attribute
                    pkgRef.SetAttributeValue("Version", newVersion);
                    modified = true;
                }
            }
        }

        // The csproj is saved only for its own edits, because the central path has already saved
        // the props file itself.
        if (modified)
            doc.Save(csprojPath);

        return modified || centralModified;
    }

    /// <summary>
    /// Sets the version of the package's PackageVersion items in the nearest Directory.Packages.props
    /// above the project that lists the package, as Central Package Management reads it. Returns
    /// false when no such file lists it.
    /// </summary>
    private static bool UpdateCentralPackageVersion(string csprojPath, string packageName, string newVersion)
    {
        // Walks from the project's folder up to the filesystem root; a props file that does not
        // list the package is passed over and the search goes on upward.
        for (var dir = Path.GetDirectoryName(Path.GetFullPath(csprojPath)); dir != null; dir = Path.GetDirectoryName(dir))
        {
            var propsPath = Path.Combine(dir, "Directory.Packages.props");
            if (!File.Exists(propsPath))
                continue;

            var doc = XDocument.Load(propsPath, LoadOptions.PreserveWhitespace);
            // The root element is assumed present; every PackageVersion item naming the package
            // gets the new Version, then the file is saved once.
            var items = doc.Descendants(doc.Root!.Name.Namespace + "PackageVersion")
                .Where(item => packageName.Equals(item.Attribute("Include")?.Value ?? item.Attribute("Update")?.Value,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (items.Count == 0)
                continue;

            foreach (var item in items)
                item.SetAttributeValue("Version", newVersion);
            doc.Save(propsPath);
            return true;
        }
        return false;
    }
}
