/*
 * Pulls a package name and version out of paths inside a NuGet global packages folder, then reads
 * that package's readme or its nuspec description. ResolveFromPath builds the PackageInfo, and the
 * readers use its CachePath to locate files.
 */
using System.Xml.Linq;

namespace EvraNix.CSharp.Services;

public static class NugetCacheLocator
{
    static readonly string[] NugetCacheMarkers =
    [
        ".nuget/packages/",
        ".nuget\\packages\\"
    ];

    public static PackageInfo? ResolveFromPath(string path)
    {
        var normalized = path.Replace('\\', '/');

        foreach (var marker in NugetCacheMarkers)
        {
            var normalizedMarker = marker.Replace('\\', '/');
            var idx = normalized.IndexOf(normalizedMarker, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) continue;

            // For example, /home/u/.nuget/packages/newtonsoft.json/13.0.1/lib/a.dll gives the name
            // newtonsoft.json, the version 13.0.1, and a cache path ending at the version folder.
            var afterCache = normalized[(idx + normalizedMarker.Length)..];
            var segments = afterCache.Split('/');
            // A path that stops right after the package name has only one segment and is skipped.
            if (segments.Length < 2) continue;

            var packageName = segments[0];
            var version = segments[1];
            // The cache path runs through the version segment, with no trailing separator.
            var cachePath = normalized[..(idx + normalizedMarker.Length + packageName.Length + 1 + version.Length)];

            if (Path.DirectorySeparatorChar == '\\')
                cachePath = cachePath.Replace('/', '\\');

            return new PackageInfo(packageName, version, cachePath);
        }

        return null;
    }

    public static string? ReadReadme(PackageInfo package)
    {
        var readmePath = Path.Combine(package.CachePath, "README.md");
        if (File.Exists(readmePath)) return File.ReadAllText(readmePath);

        readmePath = Path.Combine(package.CachePath, "readme.md");
        if (File.Exists(readmePath)) return File.ReadAllText(readmePath);

        // Used only when neither readme spelling exists.
        return ReadNuspecDescription(package);
    }

    public static string? ReadNuspecDescription(PackageInfo package)
    {
        var nuspecPath = Path.Combine(package.CachePath, $"{package.Name}.nuspec");
        if (!File.Exists(nuspecPath)) return null;

        try
        {
            var doc = XDocument.Load(nuspecPath);
            // Nuspec elements sit in the root's default XML namespace, so each lookup has to be
            // qualified with it.
            var ns = doc.Root?.GetDefaultNamespace();
            var desc = doc.Root?.Element(ns + "metadata")?.Element(ns + "description")?.Value;
            return string.IsNullOrWhiteSpace(desc) ? null : desc.Trim();
        }
        catch { return null; }
    }
}
