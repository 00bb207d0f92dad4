/*
 * Checks that a path inside a git repository resolves to the repository folder's name, that the
 * detection event fires and the index row is written the first time, and that a path outside any
 * repository gives null.
 */
namespace EvraNix.CSharp.Services.Tests;

public class GitRepoDetectorTests
{
    [Fact]
    public void DetectAndRegister_RecordsTheEnclosingRepositoryOnce()
    {
        using var temp = new TempFolder();
        temp.Write("README.md", "# Team");
        var file = temp.Write("src/Lib/Lib.csproj", "<Project />");
        using (var repo = temp.InitRepository())
            repo.Network.Remotes.Add("origin", "https://example.invalid/team.git");
        var db = new SymbolIndexDb(temp.DatabasePath);
        var detector = new GitRepoDetector(db);
        var detected = new List<RepositoryDetectedEventArgs>();
        detector.RepositoryDetected += (_, e) => detected.Add(e);
        var name = Path.GetFileName(temp.Root);

        Assert.Equal(name, detector.DetectAndRegister(file));
        // A second call from the file's directory reaches the same repository, and the single
        // event below shows it is not announced again.
        Assert.Equal(name, detector.DetectAndRegister(Path.GetDirectoryName(file)!));

        var e = Assert.Single(detected);
        Assert.Equal((name, "https://example.invalid/team.git", temp.Root), (e.Name, e.RemoteUrl, e.DiskPath));
        // The row's last field is the README.md at the repository root.
        Assert.Equal(new SymbolIndexDb.RepositoryRow(name, "https://example.invalid/team.git", temp.Root,
            Path.Combine(temp.Root, "README.md")), db.GetRepository(name));
    }

    [Fact]
    public void DetectAndRegister_ReturnsNullOutsideARepository()
    {
        using var temp = new TempFolder();
        var db = new SymbolIndexDb(temp.DatabasePath);

        Assert.Null(new GitRepoDetector(db).DetectAndRegister(temp.Root));
    }
}
