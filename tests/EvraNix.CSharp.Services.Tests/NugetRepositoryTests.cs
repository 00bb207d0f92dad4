/*
 * Indexes a library from a tagged git repository and checks that its versions come from those
 * tags, newest first and each with a date, while an unrelated package has no versions.
 */
using LibGit2Sharp;

namespace EvraNix.CSharp.Services.Tests;

public class NugetRepositoryTests
{
    [Fact]
    public async Task GetAvailableVersions_ReadsTheTagsOfTheRepositoryAPackageWasIndexedFrom()
    {
        using var temp = new TempFolder();
        var csproj = temp.WriteProject("Lib", "<PackageId>Team.Lib</PackageId>");
        using (var repo = temp.InitRepository())
        {
            // The tags mix a "v" prefix, a package-id prefix, a pre-release and bare numbers;
            // "v1.2" and "release" are absent from the expected versions.
            foreach (var tag in new[] { "v1.0.0", "Team.Lib/v1.10.0", "1.9.0", "2.0.0-beta.1", "2.0.0", "v1.2", "release" })
                repo.ApplyTag(tag);
            // An annotated tag is still read as version 1.2.0 and given a date.
            repo.ApplyTag("v1.2.0", TempFolder.Signature, "annotated");
        }
        var db = new SymbolIndexDb(temp.DatabasePath);
        var repositoryName = new GitRepoDetector(db).DetectAndRegister(csproj);
        await new ProjectIndexer(db).IndexAsync(csproj, repositoryName: repositoryName);
        var nuget = new NugetRepository(db);

        // The lowercase id still matches Team.Lib.
        Assert.True(nuget.IsOurPackage("team.lib"));
        // Numbers compare numerically, so 1.10.0 sits above 1.9.0, and the release 2.0.0 sits
        // above 2.0.0-beta.1.
        Assert.Equal(new[] { "2.0.0", "2.0.0-beta.1", "1.10.0", "1.9.0", "1.2.0", "1.0.0" },
            nuget.GetAvailableVersions("Team.Lib").Select(v => v.Version));
        Assert.All(nuget.GetAvailableVersions("Team.Lib"), v => Assert.NotNull(v.TagDate));
        Assert.Equal("2.0.0", nuget.GetLatestVersion("Team.Lib"));

        Assert.False(nuget.IsOurPackage("Other.Lib"));
        Assert.Empty(nuget.GetAvailableVersions("Other.Lib"));
        Assert.Null(nuget.GetLatestVersion("Other.Lib"));
    }
}
