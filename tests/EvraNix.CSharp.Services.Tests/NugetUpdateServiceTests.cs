/*
 * Indexes five projects that reference the logging package as a Version attribute, as a Version
 * element, through a central version, or not at all, then deletes one. It asks the update service
 * to set the version on every project id plus one unknown id. The test checks the counts, the
 * error texts, each rewritten file, and the versions stored by re-indexing.
 */
namespace EvraNix.CSharp.Services.Tests;

public class NugetUpdateServiceTests
{
    [Fact]
    public async Task UpdatePackageVersionAsync_RewritesEachFormOfTheReferenceAndReindexes()
    {
        using var temp = new TempFolder();
        // An exact range of the restored version needs nothing new from NuGet.
        var range = $"[{TempFolder.LoggingVersion}]";
        // Order matters: projects[4] is deleted later, and projects[0] to projects[2] are the
        // three reference forms checked afterwards.
        var projects = new[]
        {
            temp.WriteProject("Attribute", "<PackageId>A</PackageId>", $"""<PackageReference Include="{TempFolder.Logging}" Version="{range}" />"""),
            temp.WriteProject("Element", "<PackageId>B</PackageId>", $"""<PackageReference Include="{TempFolder.Logging}"><Version>{range}</Version></PackageReference>"""),
            temp.WriteProject("Central", "<PackageId>C</PackageId>", $"""<PackageReference Update="{TempFolder.Logging}" />"""),
            temp.WriteProject("Other", "<PackageId>D</PackageId>"),
            temp.WriteProject("Deleted", "<PackageId>E</PackageId>"),
        };
        // The props file sits in the Central folder, so it governs only that project.
        var central = temp.Write("Central/Directory.Packages.props", $"""
            <Project>
              <PropertyGroup><ManagePackageVersionsCentrally>true</ManagePackageVersionsCentrally></PropertyGroup>
              <ItemGroup><PackageVersion Include="{TempFolder.Logging}" Version="{range}" /></ItemGroup>
            </Project>
            """);
        var db = new SymbolIndexDb(temp.DatabasePath);
        var indexer = new ProjectIndexer(db);
        foreach (var csproj in projects)
            await indexer.IndexAsync(csproj);
        // The file is removed after indexing, so its project row still exists but points at a
        // missing csproj.
        File.Delete(projects[4]);
        // Id 999 matches no stored project and is appended to the 5 real ids, giving 6.
        var ids = db.ListProjects().Select(p => p.Id).Append(999).ToList();

        var result = await new NugetUpdateService(db, indexer).UpdatePackageVersionAsync(TempFolder.Logging, TempFolder.LoggingVersion, ids);

        // Of the 6 ids, 2 fail: the deleted project and 999. The 3 updated are the three reference
        // forms; Other has no reference and counts in neither number.
        Assert.Equal((3, 2), (result.Updated, result.Failed));
        Assert.Equal(new[] { $"E: csproj not found at {projects[4]}", "Project id=999 not found" }, result.Errors);
        // The exact range "[version]" is replaced by the bare version.
        Assert.Contains($"""Include="{TempFolder.Logging}" Version="{TempFolder.LoggingVersion}" />""", File.ReadAllText(projects[0]));
        Assert.Contains($"<Version>{TempFolder.LoggingVersion}</Version>", File.ReadAllText(projects[1]));
        // Central Package Management forbids a version on the reference, so the central one changes.
        Assert.Contains($"""Include="{TempFolder.Logging}" Version="{TempFolder.LoggingVersion}" />""", File.ReadAllText(central));
        // The Central project's Update item is left without a version.
        Assert.DoesNotContain("Version=", File.ReadAllText(projects[2]));
        Assert.DoesNotContain("Version=", File.ReadAllText(projects[3]));
        // Re-indexing recorded the new version of each rewritten reference.
        Assert.Equal(Enumerable.Repeat(TempFolder.LoggingVersion, 2),
            temp.Query("SELECT version FROM project_references WHERE version IS NOT NULL"));
    }
}
