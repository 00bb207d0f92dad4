/*
 * Reads a project.assets.json file and turns it into compile-time DLL paths per package.
 * ParseWithDiagnostics collects the package folder roots, maps each package library key to its
 * relative folder, then walks the first target's entries. For each entry it joins folder, library
 * path and each compile entry into a full path that must exist on disk. Counts and up to three
 * sample paths that could not be found come back alongside, while Parse returns only the package
 * list.
 */
using System.Text.Json;

namespace EvraNix.CSharp.Services;

/// <summary>
/// Parses project.assets.json to get resolved dependency information.
/// </summary>
public static class AssetsJsonParser
{
    public record ResolvedPackage(
        string Name,
        string Version,
        List<string> CompileDllPaths); // Full paths to compile-time DLLs

    /// <summary>
    /// TotalLibraries counts package entries in the first target. UnresolvedCount counts only
    /// packages that had compile entries and a known library path but no DLL found.
    /// UnresolvedExamples holds at most three strings.
    /// </summary>
    public record ParseResult(
        List<ResolvedPackage> Packages,
        List<string> PackageFolders,
        int TotalLibraries,
        int UnresolvedCount,
        List<string> UnresolvedExamples);

    public static ParseResult ParseWithDiagnostics(string assetsJsonPath)
    {
        // A missing file throws instead of producing an empty result.
        if (!File.Exists(assetsJsonPath))
            throw new FileNotFoundException("project.assets.json not found", assetsJsonPath);

        using var stream = File.OpenRead(assetsJsonPath);
        using var doc = JsonDocument.Parse(stream);
        var root = doc.RootElement;

        // First, get the package folders
        var packageFolders = new List<string>();
        if (root.TryGetProperty("packageFolders", out var folders))
        {
            // Folder paths are the property names of the packageFolders object, kept in file
            // order, which is also the search order used below.
            foreach (var folder in folders.EnumerateObject())
            {
                packageFolders.Add(folder.Name);
            }
        }

        // Without any folder no DLL path can be built, so the result is empty and every count is
        // zero.
        if (packageFolders.Count == 0)
            return new ParseResult([], packageFolders, 0, 0, []);

        // Build a map of library key -> path
        var libraryPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys are the Name/Version strings that also name target entries, matched
        // case-insensitively; libraries of any other type are left out.
        if (root.TryGetProperty("libraries", out var libraries))
        {
            foreach (var lib in libraries.EnumerateObject())
            {
                if (lib.Value.TryGetProperty("type", out var typeElem) &&
                    typeElem.GetString() == "package" &&
                    lib.Value.TryGetProperty("path", out var pathProp))
                {
                    libraryPaths[lib.Name] = pathProp.GetString()!;
                }
            }
        }

        // Now parse targets to get compile-time references
        var packages = new List<ResolvedPackage>();
        var totalLibraries = 0;
        var unresolvedCount = 0;
        var unresolvedExamples = new List<string>();

        // A file with no targets, or an empty targets object, returns the folders but no packages.
        if (!root.TryGetProperty("targets", out var targets))
            return new ParseResult(packages, packageFolders, 0, 0, []);

        // Get first target framework
        var targetEnum = targets.EnumerateObject();
        if (!targetEnum.MoveNext())
            return new ParseResult(packages, packageFolders, 0, 0, []);

        // Only the first target in document order is read; any further target frameworks are
        // ignored.
        var target = targetEnum.Current.Value;

        foreach (var pkg in target.EnumerateObject())
        {
            // pkg.Name is like "System.Text.Json/10.0.2"
            if (!pkg.Value.TryGetProperty("type", out var pkgType) ||
                pkgType.GetString() != "package")
                continue;

            // Counted before the key is split, so an entry whose key has no slash still adds to
            // the total.
            totalLibraries++;

            // Parse name and version
            var nameParts = pkg.Name.Split('/', 2);
            // The key is split at the first slash only, so Foo.Bar/1.2.3 gives name Foo.Bar and
            // version 1.2.3.
            if (nameParts.Length != 2)
                continue;

            var name = nameParts[0];
            var version = nameParts[1];

            // Get compile-time references from the target
            if (pkg.Value.TryGetProperty("compile", out var compile) &&
                libraryPaths.TryGetValue(pkg.Name, out var libPath))
            {
                var allDlls = new List<string>();
                foreach (var dll in compile.EnumerateObject())
                {
                    var dllRelative = dll.Name;
                    // Placeholder entries ending in _._ name no DLL and are skipped.
                    if (dllRelative.EndsWith("_._"))
                        continue;

                    // Search all package folders for the DLL
                    bool found = false;
                    // The first package folder holding the file wins; GetFullPath normalizes the
                    // forward slashes and any relative segments of the joined path.
                    foreach (var folder in packageFolders)
                    {
                        var dllFullPath = Path.Combine(folder, libPath, dllRelative);
                        dllFullPath = Path.GetFullPath(dllFullPath);
                        if (File.Exists(dllFullPath))
                        {
                            allDlls.Add(dllFullPath);
                            found = true;
                            break;
                        }
                    }

                    // Only the first three misses across the whole file are kept, each shown at
                    // its path under the first package folder.
                    if (!found && unresolvedExamples.Count < 3)
                    {
                        var checkedPath = Path.GetFullPath(Path.Combine(packageFolders[0], libPath, dllRelative));
                        unresolvedExamples.Add($"{name}: {checkedPath}");
                    }
                }

                if (allDlls.Count > 0)
                {
                    packages.Add(new ResolvedPackage(name, version, allDlls));
                }
                else
                {
                    // Also reached when every compile entry was a _._ placeholder. Packages
                    // without a compile section or library path never get here and count only
                    // toward the total.
                    unresolvedCount++;
                }
            }
        }

        return new ParseResult(packages, packageFolders, totalLibraries, unresolvedCount, unresolvedExamples);
    }

    /// <summary>
    /// Parses project.assets.json and returns the resolved packages.
    /// </summary>
    public static List<ResolvedPackage> Parse(string assetsJsonPath)
    {
        // Discards the counts and examples.
        return ParseWithDiagnostics(assetsJsonPath).Packages;
    }
}
