/*
 * Builds a catalogue of public types for a .csproj: the project's own .cs files are parsed and
 * compiled in memory with Roslyn and the resulting assembly symbol is handed to AssemblyWalker.
 * Compile references come from the packages listed in obj/project.assets.json, with any XML doc
 * file found beside each DLL, plus every file-backed assembly loaded in the running process. When
 * the csproj declares a package id, only source types are returned. Otherwise each package in the
 * assets file is also loaded and walked, paired with its README from NugetCacheLocator and flagged
 * as direct when the csproj references it by name. Assets-file parse failures and per-package
 * failures are collected as strings in the result's Errors list instead of ending the run.
 */
using System.Reflection;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using EvraNix.CSharp.Services.Storage;

namespace EvraNix.CSharp.Services;

/// <summary>
/// Extracts public type information from a project using Roslyn + AssemblyWalker.
/// Handles both source projects and packages.
/// </summary>
public class SymbolExtractor
{
    private readonly ILogger _logger;

    public SymbolExtractor(ILogger? logger = null)
    {
        // A null logger falls back to NullLogger, so the rest of the class can log without null
        // checks.
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Extract types from a project and its dependencies.
    /// </summary>
    public ExtractResult Extract(string csprojPath, CancellationToken ct = default)
    {
        // A missing project file is the one input error thrown here; the other problems below are
        // recorded in the Errors list.
        if (!File.Exists(csprojPath))
        {
            throw new FileNotFoundException("Project file not found", csprojPath);
        }

        // Parse csproj
        var (csprojPackageId, csprojVersion, csprojAssemblyName) = SourceProjectIndexer.ParseCsproj(csprojPath);

        // Fallback chain: with no PackageId but AssemblyName "Foo", the name is "Foo"; with
        // neither, "Foo.Api.csproj" gives "Foo.Api".
        var packageId = csprojPackageId ?? csprojAssemblyName ?? Path.GetFileNameWithoutExtension(csprojPath);
        // The version is passed by ref to ExtractSourceTypes, and both results report whatever
        // value it holds after that call.
        var version = csprojVersion ?? "0.0.0";
        var buildErrors = new List<string>();

        // Extract source types
        var sourceTypes = ExtractSourceTypes(csprojPath, ref version, buildErrors, ct);

        // Packable projects: only source types are returned
        if (!string.IsNullOrEmpty(csprojPackageId))
        {
            // A non-empty PackageId marks the project as packable; dependency packages are not
            // walked, so PackageTypes is empty and ParseDiagnostics is null.
            return new ExtractResult(
                ProjectName: packageId,
                Version: version,
                AssemblyName: csprojAssemblyName,
                PackageId: csprojPackageId,
                IsPackable: true,
                SourceTypes: sourceTypes,
                PackageTypes: new List<PackageTypes>(),
                ParseDiagnostics: null,
                Errors: buildErrors
            );
        }

        // For non-packable projects, extract from dependencies
        var projectDir = Path.GetDirectoryName(Path.GetFullPath(csprojPath))!;
        // The assets file only exists after a restore, under the project's obj folder.
        var assetsPath = Path.Combine(projectDir, "obj", "project.assets.json");
        AssetsJsonParser.ParseResult? diagnostics = null;
        var packageTypes = new List<PackageTypes>();

        // The assets file is parsed here a second time, separately from the parse inside
        // ExtractSourceTypes.
        if (File.Exists(assetsPath))
        {
            // Parse with diagnostics
            try
            {
                diagnostics = AssetsJsonParser.ParseWithDiagnostics(assetsPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse project.assets.json at {Path}", assetsPath);
                // On a parse failure diagnostics stays null, so dependency extraction is skipped
                // but the source types are still returned.
                buildErrors.Add($"Failed to parse assets.json: {ex.Message}");
            }

            // Extract types from dependency packages
            if (diagnostics != null)
            {
                // Get direct dependencies from csproj
                var directDeps = ParseDirectPackageNames(csprojPath);
                // One walker instance is reused for every package.
                var walker = new AssemblyWalker();

                foreach (var package in diagnostics.Packages)
                {
                    // Cancellation is checked between packages and sits outside the try, so it
                    // propagates instead of being recorded as a package error.
                    ct.ThrowIfCancellationRequested();

                    try
                    {
                        var types = ExtractPackageTypes(walker, package);
                        var readme = ReadPackageReadme(package);
                        // Direct means the csproj names the package in a PackageReference,
                        // compared case-insensitively; packages that arrive only transitively get
                        // false.
                        var isDirect = directDeps.Contains(package.Name);

                        packageTypes.Add(new PackageTypes(
                            Name: package.Name,
                            Version: package.Version,
                            Types: types,
                            Readme: readme,
                            IsDirect: isDirect
                        ));
                    }
                    catch (Exception ex)
                    {
                        // A failing package is recorded as "Name/Version: message" and the loop
                        // moves on to the next package.
                        buildErrors.Add($"{package.Name}/{package.Version}: {ex.Message}");
                        _logger.LogWarning(ex, "Failed to extract {Package} {Version}",
                            package.Name, package.Version);
                    }
                }
            }
        }
        else
        {
            // Without a restore there is no package list, so PackageTypes stays empty and this
            // message explains why.
            buildErrors.Add("project.assets.json not found (project not restored/built)");
        }

        return new ExtractResult(
            ProjectName: packageId,
            Version: version,
            AssemblyName: csprojAssemblyName,
            PackageId: null,
            IsPackable: false,
            SourceTypes: sourceTypes,
            PackageTypes: packageTypes,
            ParseDiagnostics: diagnostics,
            Errors: buildErrors
        );
    }
    /// <summary>
    /// Extract types from .cs source files via Roslyn. Reads refs from
    /// obj/project.assets.json, synthesizes compilation, calls walker.Walk.
    /// </summary>
    public List<IndexedTypeInfo> ExtractSourceTypes(
        string csprojPath,
        ref string version,
        List<string> errors,
        CancellationToken ct = default)
    {
        // The csproj is parsed again so this method can also be called on its own; its version
        // value is discarded in favour of the caller's.
        var (pkgId, _, asmName) = SourceProjectIndexer.ParseCsproj(csprojPath);
        var packageId = pkgId ?? asmName ?? Path.GetFileNameWithoutExtension(csprojPath);
        // The compilation needs an assembly name, so the package id stands in when the csproj
        // gives none.
        asmName ??= packageId;
        var projDir = Path.GetDirectoryName(Path.GetFullPath(csprojPath))!;
        var assetsPath = Path.Combine(projDir, "obj", "project.assets.json");
        // The search is recursive, so .cs files in every subfolder are compiled together, minus
        // anything under obj or bin.
        var sourceFiles = Directory.GetFiles(projDir, "*.cs", SearchOption.AllDirectories)
            .Where(f => !IsGeneratedPath(f))
            .ToList();

        // An empty project yields an empty list plus an error entry rather than an exception.
        if (sourceFiles.Count == 0)
        {
            errors.Add("No .cs source files found");
            return new List<IndexedTypeInfo>();
        }

        _logger.LogInformation("Found {Count} source files in {Path}", sourceFiles.Count, projDir);

        // Create syntax trees
        var parseOptions = CSharpParseOptions.Default
            .WithLanguageVersion(LanguageVersion.Preview);

        // Preview language version lets the newest syntax parse; the file path is stored on each
        // tree.
        var syntaxTrees = sourceFiles
            .Select(f => CSharpSyntaxTree.ParseText(File.ReadAllText(f), parseOptions, f))
            .ToList();
        // Get references from assets
        var references = new List<MetadataReference>();
        // Without an assets file, the sources compile against the process's own assemblies only.
        if (File.Exists(assetsPath))
        {
            // A malformed assets file is reported, and the sources are compiled without its
            // references.
            AssetsJsonParser.ParseResult? assets = null;
            try
            {
                assets = AssetsJsonParser.ParseWithDiagnostics(assetsPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse project.assets.json at {Path}", assetsPath);
                errors.Add($"Failed to parse assets.json for source references: {ex.Message}");
            }
            // A null parse result is treated as an empty package list.
            foreach (var package in assets?.Packages ?? [])
            {
                foreach (var dllPath in package.CompileDllPaths)
                {
                    try
                    {
                        // Wrap the package's XML doc file (if it sits next to the DLL) as
                        // a DocumentationProvider.
                        var xmlSibling = Path.ChangeExtension(dllPath, ".xml");
                        // For example, lib/net8.0/Foo.dll is paired with lib/net8.0/Foo.xml when
                        // that file exists, so walked symbols can carry doc comments.
                        DocumentationProvider? docProvider = File.Exists(xmlSibling)
                            ? new XmlFileDocumentationProvider(xmlSibling)
                            : null;
                        references.Add(MetadataReference.CreateFromFile(dllPath, documentation: docProvider));
                    }
                    catch
                    {
                        // Skip unreadable references
                    }
                }
            }
        }

        // Also add framework assemblies from current runtime
        AddFrameworkReferences(references);

        _logger.LogInformation("Creating compilation with {Trees} trees and {Refs} references",
            syntaxTrees.Count, references.Count);

        // Create compilation
        var compilation = CSharpCompilation.Create(
            assemblyName: asmName,
            syntaxTrees: syntaxTrees,
            references: references,
            options: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

        // Walk the assembly
        var walker = new AssemblyWalker();
        // Compilation diagnostics are never inspected, so the assembly symbol is walked even when
        // the sources have unresolved references or errors.
        var types = walker.Walk(compilation.Assembly, packageId, version);

        _logger.LogInformation("Found {Count} public types in source for {Package}",
            types.Count, packageId);

        return types;
    }

    /// <summary>
    /// Extract types from a package by loading its DLLs.
    /// </summary>
    public List<IndexedTypeInfo> ExtractPackageTypes(AssemblyWalker walker, AssetsJsonParser.ResolvedPackage package)
    {
        var allTypes = new List<IndexedTypeInfo>();

        // Create compilation with package DLLs as references
        var references = new List<MetadataReference>();

        // Each compile-time DLL of the package becomes a reference; files that fail to load are
        // logged at debug level and skipped.
        foreach (var dllPath in package.CompileDllPaths)
        {
            try
            {
                // Sibling xml provides /// doc comments for the package's public surface.
                var xmlSibling = Path.ChangeExtension(dllPath, ".xml");
                DocumentationProvider? docProvider = File.Exists(xmlSibling)
                    ? new XmlFileDocumentationProvider(xmlSibling)
                    : null;
                references.Add(MetadataReference.CreateFromFile(dllPath, documentation: docProvider));
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Cannot load {Dll}: {Error}", dllPath, ex.Message);
            }
        }

        // A package with no loadable DLLs contributes an empty list.
        if (references.Count == 0)
        {
            return allTypes;
        }

        // Create a dummy compilation to get assembly symbols
        var compilation = CSharpCompilation.Create(
            "tmp",
            references: references);

        // The placeholder compilation has no sources and exists only to turn each reference into
        // an assembly symbol.
        foreach (var reference in references)
        {
            // References that resolve to a module rather than an assembly are skipped; types from
            // all of the package's assemblies are merged under the package's name and version.
            if (compilation.GetAssemblyOrModuleSymbol(reference) is IAssemblySymbol assembly)
            {
                var types = walker.Walk(assembly, package.Name, package.Version);
                allTypes.AddRange(types);
            }
        }

        return allTypes;
    }

    /// <summary>
    /// Read README from a package by resolving its NuGet package path.
    /// </summary>
    public static string? ReadPackageReadme(AssetsJsonParser.ResolvedPackage package)
    {
        // Resolve from the first DLL path
        if (package.CompileDllPaths.Count > 0)
        {
            // Only the first compile DLL is used to locate the package's folder in the NuGet
            // cache.
            var info = NugetCacheLocator.ResolveFromPath(package.CompileDllPaths[0]);
            if (info != null)
            {
                return NugetCacheLocator.ReadReadme(info);
            }
        }

        // Null when the package has no compile DLLs or the locator cannot resolve the path.
        return null;
    }

    private static bool IsGeneratedPath(string path)
    {
        // Backslashes are normalised so that Windows paths match too, e.g.
        // C:\src\App\obj\Debug\x.cs contains "/obj/"; the test covers the full path, so an
        // ancestor folder named obj or bin also matches.
        var normalized = path.Replace('\\', '/');
        return normalized.Contains("/obj/") ||
               normalized.Contains("/bin/");
    }

    /// <summary>
    /// Get the list of direct package reference names from a csproj.
    /// </summary>
    private static HashSet<string> ParseDirectPackageNames(string csprojPath)
    {
        // Case-insensitive, so a PackageReference written as "newtonsoft.json" still matches a
        // package named "Newtonsoft.Json".
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var doc = XDocument.Load(csprojPath);
            var root = doc.Root;
            if (root == null) return result;

            // Using the root's own namespace makes the lookup work whether or not the project file
            // declares an XML namespace.
            var ns = root.Name.Namespace;

            foreach (var element in root.Descendants(ns + "PackageReference"))
            {
                // Include is preferred and Update is the fallback, so an element carrying only
                // Update still counts as direct.
                var name = element.Attribute("Include")?.Value
                        ?? element.Attribute("Update")?.Value;

                if (!string.IsNullOrEmpty(name))
                {
                    result.Add(name);
                }
            }
        }
        catch
        {
            // Ignore parse errors
        }

        // Any load or parse failure returns an empty set, which marks every package as not direct.
        return result;
    }

    /// <summary>
    /// Add references to the assemblies loaded in the current app domain.
    /// </summary>
    private static void AddFrameworkReferences(List<MetadataReference> references)
    {
        // Locations are de-duplicated so the same file is never referenced twice.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Get assemblies from current app domain
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Dynamic assemblies have no file on disk to reference.
            if (asm.IsDynamic) continue;

            var location = asm.Location;
            // Assemblies loaded from memory report an empty location and cannot be referenced by
            // path.
            if (string.IsNullOrEmpty(location)) continue;
            if (!seenPaths.Add(location)) continue;

            try
            {
                // These are the host process's assemblies, so sources compile against the runtime
                // the tool runs on rather than the project's own target framework.
                references.Add(MetadataReference.CreateFromFile(location));
            }
            catch
            {
                // Skip
            }
        }
    }

    /// <summary>Result of extracting types from a project.</summary>
    public record ExtractResult(
        string ProjectName,
        string Version,
        string? AssemblyName,
        string? PackageId,
        bool IsPackable,
        List<IndexedTypeInfo> SourceTypes,
        List<PackageTypes> PackageTypes,
        AssetsJsonParser.ParseResult? ParseDiagnostics,
        List<string> Errors
    );

    /// <summary>Types extracted from a package dependency.</summary>
    public record PackageTypes(
        string Name,
        string Version,
        List<IndexedTypeInfo> Types,
        string? Readme,
        bool IsDirect
    );
}
