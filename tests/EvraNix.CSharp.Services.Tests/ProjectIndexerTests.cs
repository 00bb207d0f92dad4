/*
 * Checks ProjectIndexer on three projects. An application is restored and each package in its
 * graph is stored once. A library is stored from its source under its PackageId, with only its
 * direct references. A failed restore is reported with dotnet's own message. Separately, a restore
 * is stopped by cancellation.
 */
using EvraNix.Build.DotNet;

namespace EvraNix.CSharp.Services.Tests;

public class ProjectIndexerTests
{
    [Fact]
    public async Task IndexAsync_RestoresAnApplicationAndStoresEachPackageOnce()
    {
        using var temp = new TempFolder();
        var csproj = temp.WriteProject("App", items: TempFolder.LoggingReference);
        var db = new SymbolIndexDb(temp.DatabasePath);

        var result = await new ProjectIndexer(db).IndexAsync(csproj);

        // Indexing runs the restore, which leaves the assets file under obj.
        Assert.True(File.Exists(Path.Combine(temp.Root, "App", "obj", "project.assets.json")));
        // The 2 packages are the logging package and its dependency, and both are new on the first
        // run.
        Assert.Equal((2, 2, 0), (result.TotalPackages, result.NewlyIndexed, result.Skipped));
        Assert.Empty(result.Errors);
        Assert.True(db.IsPackageIndexed(TempFolder.Logging, TempFolder.LoggingVersion));
        var project = Assert.Single(db.ListProjects());
        Assert.Equal((csproj, "App", false, null), (project.CsprojPath, project.ProjectName, project.IsLibrary, project.PackageId));
        // Rows read "name|version|is_direct": the referenced package has 1, and the transitive
        // dependency has 0.
        Assert.Equal(new[]
        {
            $"Microsoft.Extensions.DependencyInjection.Abstractions|{TempFolder.LoggingVersion}|0",
            $"{TempFolder.Logging}|{TempFolder.LoggingVersion}|1",
        }, temp.Query("SELECT package_name, version, is_direct FROM project_references ORDER BY package_name"));

        // A fresh indexer on the same database skips both packages and adds no second project row.
        var again = await new ProjectIndexer(db).IndexAsync(csproj);

        Assert.Equal((2, 0, 2), (again.TotalPackages, again.NewlyIndexed, again.Skipped));
        Assert.Single(db.ListProjects());
    }

    [Fact]
    public async Task IndexAsync_RecordsALibraryWithItsDirectReferencesAndNoPackageWalk()
    {
        using var temp = new TempFolder();
        var csproj = temp.WriteProject("Lib", "<PackageId>Team.Lib</PackageId><Version>1.2.0</Version>", TempFolder.LoggingReference);
        var db = new SymbolIndexDb(temp.DatabasePath);

        var result = await new ProjectIndexer(db).IndexAsync(csproj, repositoryName: "team");

        // The 1 package is the library itself, built from source; the logging package it
        // references is not walked.
        Assert.Equal((1, 1, 0), (result.TotalPackages, result.NewlyIndexed, result.Skipped));
        // TypeCount 1 is the default Widget class.
        Assert.Equal(("Team.Lib", "1.2.0", 1), (result.SourceResult!.PackageId, result.SourceResult.Version, result.SourceResult.TypeCount));
        Assert.Equal(new[] { ("Team.Lib", "1.2.0", 1) }, db.ListPackages());
        var project = Assert.Single(db.ListProjects());
        Assert.Equal(("Team.Lib", true, "team"), (project.PackageId, project.IsLibrary, project.RepositoryName));
        // Only the direct reference is recorded, and the transitive dependency is not.
        Assert.Equal(new[] { $"{TempFolder.Logging}|{TempFolder.LoggingVersion}|1" },
            temp.Query("SELECT package_name, version, is_direct FROM project_references"));
    }

    [Fact]
    public async Task IndexAsync_ReportsAFailedRestoreWithDotnetsMessage_AndRestoreStopsOnCancel()
    {
        using var temp = new TempFolder();
        // Version 999.0.0 is not available, so the restore fails with NU1102.
        var csproj = temp.WriteProject("Lib", "<PackageId>Team.Lib</PackageId>",
            $"""<PackageReference Include="{TempFolder.Logging}" Version="999.0.0" />""");
        var db = new SymbolIndexDb(temp.DatabasePath);

        var result = await new ProjectIndexer(db).IndexAsync(csproj);

        var error = Assert.Single(result.Errors);
        Assert.StartsWith("dotnet restore failed: ", error);
        Assert.Contains("NU1102", error);
        // After the failed restore, no package is stored.
        Assert.Empty(db.ListPackages());

        // The 100 ms timeout cancels the restore; ThrowsAnyAsync also accepts subclasses such as
        // TaskCanceledException.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new DotNetCli().RestoreAsync(csproj, cts.Token));
    }
}
