/*
 * Finds the git repository that contains a file or directory, records it in the symbol index
 * database, and raises RepositoryDetected the first time each repository root is seen.
 * DetectAndRegister opens the repository only to read its working directory and origin URL. The
 * cache check, database write and event all happen under one lock, so concurrent callers for the
 * same root register it once.
 */
using LibGit2Sharp;

namespace EvraNix.CSharp.Services;

public class GitRepoDetector
{
    private readonly SymbolIndexDb _db;
    private readonly Dictionary<string, string> _cache = new(StringComparer.OrdinalIgnoreCase);

    public event EventHandler<RepositoryDetectedEventArgs>? RepositoryDetected;

    public GitRepoDetector(SymbolIndexDb db)
    {
        _db = db;
    }

    public string? DetectAndRegister(string path)
    {
        var dir = File.Exists(path) ? Path.GetDirectoryName(path) : path;
        if (dir == null) return null;

        string repoRoot;
        string? remoteUrl;
        try
        {
            var gitDir = Repository.Discover(dir);
            if (gitDir == null) return null;
            using var repo = new Repository(gitDir);
            // Trailing separators are trimmed so that the cache key is consistent and
            // Path.GetFileName returns the folder name; for example, C:\src\app\ becomes
            // C:\src\app, giving the name app.
            repoRoot = repo.Info.WorkingDirectory?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       ?? Path.GetFullPath(Path.Combine(gitDir, ".."));
            remoteUrl = repo.Network.Remotes["origin"]?.Url;
        }
        catch
        {
            // Any discovery or open failure is treated like a path outside a repository.
            return null;
        }

        lock (_cache)
        {
            if (_cache.TryGetValue(repoRoot, out var cached))
                return cached;

            var name = Path.GetFileName(repoRoot);
            var readmePath = FindReadme(repoRoot);
            _db.UpsertRepository(name, remoteUrl, repoRoot, readmePath);
            _cache[repoRoot] = name;

            RepositoryDetected?.Invoke(this, new RepositoryDetectedEventArgs(name, remoteUrl, repoRoot));
            return name;
        }
    }

    static string? FindReadme(string repoRoot)
    {
        // Only these three spellings are tried, in this order.
        string[] candidates = ["README.md", "readme.md", "Readme.md"];
        foreach (var name in candidates)
        {
            var path = Path.Combine(repoRoot, name);
            if (File.Exists(path)) return path;
        }
        return null;
    }
}
