/*
 * Finds the on-disk git repository recorded for a package in the symbol index database and lists
 * the package's versions from that repository's tags. FindRepository resolves the repository,
 * ExtractVersionsFromTags parses each tag through ExtractVersion, and the list is sorted newest
 * first using NugetVersionInfo's comparison. GetLatestVersion relies on that order by taking entry
 * 0.
 */
using System.Text.RegularExpressions;
using LibGit2Sharp;

namespace EvraNix.CSharp.Services;

public class NugetRepository
{
    /// <summary>
    /// Needs three or four numeric parts plus an optional dash suffix of word characters and dots,
    /// so "1.2" and "1.2.3+meta" are rejected.
    /// </summary>
    private static readonly Regex VersionRegex = new(
        @"^\d+\.\d+\.\d+(\.\d+)?(-[\w.]+)?$", RegexOptions.Compiled);

    private readonly SymbolIndexDb _db;

    public NugetRepository(SymbolIndexDb db) => _db = db;

    public bool IsOurPackage(string packageName) =>
        FindRepository(packageName)?.DiskPath != null;

    public List<NugetVersionInfo> GetAvailableVersions(string packageName)
    {
        var repo = FindRepository(packageName);
        // A missing repository, path or directory, or any exception while reading tags, yields an
        // empty list rather than an error.
        if (repo?.DiskPath == null || !Directory.Exists(repo.DiskPath))
            return [];

        try
        {
            return ExtractVersionsFromTags(repo.DiskPath);
        }
        catch
        {
            return [];
        }
    }

    public string? GetLatestVersion(string packageName)
    {
        var versions = GetAvailableVersions(packageName);
        return versions.Count > 0 ? versions[0].Version : null;
    }

    /// <summary>
    /// Tries the repository mapped to each recorded version of the package, then the first project
    /// whose package id matches case-insensitively; only repositories with a disk path are
    /// returned.
    /// </summary>
    private SymbolIndexDb.RepositoryRow? FindRepository(string packageName)
    {
        // Check repository_packages
        foreach (var (pkgId, version, _) in _db.ListPackages()
            .Where(p => p.PackageId.Equals(packageName, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            var repoName = _db.GetPackageRepository(packageName, version);
            if (repoName != null)
            {
                var repo = _db.GetRepository(repoName);
                if (repo?.DiskPath != null) return repo;
            }
        }

        // Check projects for package_id match
        var project = _db.ListProjects()
            .FirstOrDefault(p => packageName.Equals(p.PackageId, StringComparison.OrdinalIgnoreCase));
        if (project?.RepositoryName != null)
        {
            var repo = _db.GetRepository(project.RepositoryName);
            if (repo?.DiskPath != null) return repo;
        }

        return null;
    }

    private List<NugetVersionInfo> ExtractVersionsFromTags(string repoPath)
    {
        // Discover searches upward from the path for a git directory and returns null when there
        // is none.
        var gitPath = Repository.Discover(repoPath);
        if (gitPath == null) return [];

        using var git = new Repository(gitPath);
        var versions = new List<NugetVersionInfo>();

        foreach (var tag in git.Tags)
        {
            var version = ExtractVersion(tag.FriendlyName);
            if (version == null) continue;

            DateTimeOffset? tagDate = null;
            // Annotated tags are peeled to their commit; the commit author's time is used, and
            // tags that resolve to no commit keep a null date.
            if (tag.PeeledTarget is Commit peeledCommit) tagDate = peeledCommit.Author.When;
            else if (tag.Target is Commit targetCommit) tagDate = targetCommit.Author.When;

            versions.Add(new NugetVersionInfo(version, tagDate));
        }

        // Reversed arguments sort newest first: tags v1.2.9, v1.2.10 and 1.2.10-rc1 become 1.2.10,
        // 1.2.10-rc1, 1.2.9.
        versions.Sort((a, b) => b.CompareTo(a));
        return versions;
    }

    /// <summary>Extract version from tag name. Handles formats like "v1.0.0", "1.0.0", "PackageName/v1.0.0".</summary>
    internal static string? ExtractVersion(string tagName)
    {
        // Handle "PackageName/v1.0.0" or "PackageName/1.0.0"
        var slashIndex = tagName.LastIndexOf('/');
        // When a slash is present, only the text after the last slash is tested, with or without
        // its "v" prefix.
        if (slashIndex >= 0)
            tagName = tagName[(slashIndex + 1)..];

        // Handle "v1.0.0"
        if (tagName.StartsWith('v') && tagName.Length > 1 && char.IsDigit(tagName[1]))
        {
            // Reached only when a digit follows the v; tags such as "v" or "version" instead fall
            // through and fail the regex below.
            var version = tagName[1..];
            return VersionRegex.IsMatch(version) ? version : null;
        }

        return VersionRegex.IsMatch(tagName) ? tagName : null;
    }

    public record NugetVersionInfo(string Version, DateTimeOffset? TagDate) : IComparable<NugetVersionInfo>
    {
        public int CompareTo(NugetVersionInfo? other)
        {
            if (other is null) return 1;
            return CompareVersionStrings(Version, other.Version);
        }

        private static int CompareVersionStrings(string a, string b)
        {
            var aCore = a.Split('-', 2);
            var bCore = b.Split('-', 2);

            var aParts = aCore[0].Split('.').Select(s => int.TryParse(s, out var n) ? n : 0).ToArray();
            var bParts = bCore[0].Split('.').Select(s => int.TryParse(s, out var n) ? n : 0).ToArray();

            for (int i = 0; i < Math.Max(aParts.Length, bParts.Length); i++)
            {
                var av = i < aParts.Length ? aParts[i] : 0;
                var bv = i < bParts.Length ? bParts[i] : 0;
                if (av != bv) return av.CompareTo(bv);
            }

            // Core versions equal — release without suffix sorts higher than prerelease
            var aPre = aCore.Length > 1;
            var bPre = bCore.Length > 1;
            if (aPre != bPre) return aPre ? -1 : 1;
            // Suffixes compare as case-insensitive text, so "rc10" sorts below "rc9".
            if (aPre) return string.Compare(aCore[1], bCore[1], StringComparison.OrdinalIgnoreCase);
            return 0;
        }
    }
}
