/*
 * Checks that indexing a library's source replaces every stored version of its package under the
 * highest version already stored, and how ParseCsproj reads a package id, version and assembly
 * name from a csproj.
 */
namespace EvraNix.CSharp.Services.Tests;

public class SourceProjectIndexerTests
{
    [Fact]
    public async Task IndexAsync_ReplacesEveryStoredVersionUnderTheLatestOne()
    {
        using var temp = new TempFolder();
        var csproj = temp.WriteProject("Lib", "<PackageId>Team.Lib</PackageId><Version>3.0.0</Version>",
            source: "/// <summary>Fresh.</summary>\npublic class Fresh { public void Run() { } }");
        var db = new SymbolIndexDb(temp.DatabasePath);
        // The stale type is stored under two versions whose ids differ only in case.
        var stale = new IndexedTypeInfo("Stale", "Lib.Stale", "Lib", "class", null, null, "Team.Lib", "1.9.0", "Lib", []);
        db.IndexPackage("Team.Lib", "1.10.0", [stale], null);
        db.IndexPackage("team.lib", "1.9.0", [stale], null);

        var result = await new SourceProjectIndexer(db).IndexAsync(csproj, repositoryName: "team");

        // The csproj says 3.0.0, yet the result takes 1.10.0, the greatest stored version, because
        // 1.10.0 is above 1.9.0 numerically.
        Assert.Equal(("Team.Lib", "1.10.0", 1, 1), (result.PackageId, result.Version, result.TypeCount, result.MemberCount));
        Assert.Empty(result.Errors);
        // The case-insensitive lookup finds only 1.10.0, so 1.9.0 is gone.
        Assert.Equal(new[] { "1.10.0" }, db.GetPackageVersions("TEAM.LIB"));
        Assert.Equal("team", db.GetPackageRepository("Team.Lib", "1.10.0"));
        // Only Fresh and its one member remain, with the summary text stored without its tags.
        Assert.Equal(new[] { "Fresh|Fresh.|Run|void Fresh.Run()" }, temp.Query(
            "SELECT t.simple_name, t.documentation, m.name, m.signature FROM types t JOIN members m ON m.type_id = t.id"));
    }

    [Fact]
    public void ParseCsproj_NamesAPackableProjectAndOnlyAPackableOne()
    {
        using var temp = new TempFolder();

        var withId = temp.WriteProject("A", "<PackageId>Team.A</PackageId><Version>1.0.0</Version>");
        var packable = temp.WriteProject("B", "<IsPackable>true</IsPackable><AssemblyName>Team.B</AssemblyName>");
        var generated = temp.WriteProject("C", "<GeneratePackageOnBuild>true</GeneratePackageOnBuild>");
        var app = temp.WriteProject("D", "<Version>2.0.0</Version><AssemblyName>Team.D</AssemblyName>");

        // The tuple is (package id, version, assembly name); a PackageId is taken as it stands.
        Assert.Equal(("Team.A", "1.0.0", null), SourceProjectIndexer.ParseCsproj(withId));
        // A packable project with no PackageId takes its AssemblyName as the id.
        Assert.Equal(("Team.B", null, "Team.B"), SourceProjectIndexer.ParseCsproj(packable));
        // GeneratePackageOnBuild without an AssemblyName falls back to the project name "C".
        Assert.Equal(("C", null, null), SourceProjectIndexer.ParseCsproj(generated));
        // A project that is not packable has no id, even with an AssemblyName.
        Assert.Equal((null, "2.0.0", "Team.D"), SourceProjectIndexer.ParseCsproj(app));
    }
}
