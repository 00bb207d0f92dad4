/*
 * Writes project.assets.json files into a temporary folder and checks how AssetsJsonParser
 * resolves compile DLL paths. The library path and compile path are resolved against the package
 * folders, and unresolved libraries are counted. Parse returns the same packages as
 * ParseWithDiagnostics.
 */
namespace EvraNix.CSharp.Services.Tests;

public class AssetsJsonParserTests
{
    [Fact]
    public void ParseWithDiagnostics_ResolvesCompileDllsAndCountsWhatItCannotFind()
    {
        using var temp = new TempFolder();
        var packages = Path.Combine(temp.Root, "packages");
        var dll = temp.Write("packages/a/1.0.0/lib/net10.0/A.dll", "");
        // The $$ raw string interpolates only {{packages}}, leaving the single JSON braces as
        // written.
        var assets = temp.Write("obj/project.assets.json", $$"""
            {
              "targets": { "net10.0": {
                "A/1.0.0": { "type": "package", "compile": { "lib/net10.0/A.dll": {} } },
                "Empty/2.0.0": { "type": "package", "compile": { "lib/net10.0/_._": {} } },
                "Gone/3.0.0": { "type": "package", "compile": { "lib/net10.0/Gone.dll": {} } },
                "Sibling/1.0.0": { "type": "project", "compile": { "bin/Sibling.dll": {} } }
              } },
              "libraries": {
                "A/1.0.0": { "type": "package", "path": "a/1.0.0" },
                "Empty/2.0.0": { "type": "package", "path": "empty/2.0.0" },
                "Gone/3.0.0": { "type": "package", "path": "gone/3.0.0" }
              },
              "packageFolders": { "{{packages}}/": {} }
            }
            """);

        var result = AssetsJsonParser.ParseWithDiagnostics(assets);

        var package = Assert.Single(result.Packages);
        Assert.Equal(("A", "1.0.0", dll), (package.Name, package.Version, Assert.Single(package.CompileDllPaths)));
        // The three package libraries are counted. Sibling is of type project, has no libraries
        // entry, and is not counted. Only A resolves, leaving two unresolved: Empty, whose only
        // compile entry is the _._ placeholder, and Gone, whose DLL is absent.
        Assert.Equal((3, 2), (result.TotalLibraries, result.UnresolvedCount));
        // Only Gone appears as an example, with its path built as package folder, then library
        // path, then compile path.
        Assert.Equal(new[] { $"Gone: {packages}/gone/3.0.0/lib/net10.0/Gone.dll" }, result.UnresolvedExamples);
        // The package folder keeps its trailing slash as written in the file.
        Assert.Equal(new[] { packages + "/" }, result.PackageFolders);
        Assert.Equal(dll, Assert.Single(AssetsJsonParser.Parse(assets)).CompileDllPaths.Single());
    }

    [Fact]
    public void ParseWithDiagnostics_ReturnsNothingWithoutPackageFoldersOrFile()
    {
        using var temp = new TempFolder();
        var assets = temp.Write("project.assets.json", """
            { "targets": { "net10.0": { "A/1.0.0": { "type": "package", "compile": { "A.dll": {} } } } },
              "libraries": { "A/1.0.0": { "type": "package", "path": "a/1.0.0" } } }
            """);

        var result = AssetsJsonParser.ParseWithDiagnostics(assets);

        // Without packageFolders, nothing resolves and not even the libraries are counted.
        Assert.Equal((0, 0, 0), (result.Packages.Count, result.TotalLibraries, result.PackageFolders.Count));
        // A missing assets file makes Parse throw rather than return an empty list.
        Assert.Throws<FileNotFoundException>(() => AssetsJsonParser.Parse(Path.Combine(temp.Root, "missing.json")));
    }
}
