/*
 * Runs CSharpIndexingService on temporary folders holding real projects, with a SymbolIndexDb for
 * storage. The tests check the order of its events and property changes during IndexFolderAsync,
 * its behaviour on a missing folder and on cancellation, and the watcher. The watcher tests check
 * that a file change reindexes its project once the debounce delay has passed, and that the
 * watcher keeps running after a folder is deleted.
 */
using System.ComponentModel;

namespace EvraNix.CSharp.Services.Tests;

public class CSharpIndexingServiceTests
{
    [Fact]
    public async Task IndexFolderAsync_IndexesEveryProjectAndReportsEachStep()
    {
        using var temp = new TempFolder();
        var csproj = temp.WriteProject("App", items: TempFolder.LoggingReference);
        // This csproj under bin is expected to be skipped, because the scan reports only App's
        // project.
        temp.Write("App/bin/Debug/Copy.csproj", "<Project />");
        // The folder becomes a repository, which the service reports under the folder's name.
        temp.InitRepository().Dispose();
        var db = new SymbolIndexDb(temp.DatabasePath);
        using var service = new CSharpIndexingService(new ProjectIndexer(db), db);

        var events = new List<string>();
        service.RepositoryDetected += (_, e) => events.Add("repository " + e.Name);
        service.ScanCompleted += (_, e) => events.Add("scan " + string.Join(",", e.CsprojFiles));
        service.ProjectIndexed += (_, e) => events.Add($"project {e.CsprojPath} {e.Current}/{e.Total} {e.Error}");
        service.PropertyChanged += (_, e) => events.Add(e.PropertyName == nameof(service.IsIndexing)
            ? "indexing " + service.IsIndexing
            : "status " + service.ProgressStatus);

        var result = await service.IndexFolderAsync(temp.Root);

        Assert.Equal(new FolderIndexResult(1, 3, 0, 0), result);
        // Order matters here: the service sets IsIndexing, scans, detects the repository, reports
        // progress, indexes the one project with no error, then clears IsIndexing and sets an
        // empty status.
        Assert.Equal(new[]
        {
            "indexing True", "status Scanning for projects...", "scan " + csproj,
            "repository " + Path.GetFileName(temp.Root), "status Indexing... 1/1 projects",
            $"project {csproj} 1/1 ", "indexing False", "status ",
        }, events);
        Assert.Contains(db.ListPackages(), p => p.PackageId == TempFolder.Logging);
        // App, which sets no PackageId, is stored as package "App" version "0.0.0", linked to the
        // detected repository.
        Assert.Equal(Path.GetFileName(temp.Root), db.GetPackageRepository("App", "0.0.0"));
    }

    [Fact]
    public async Task IndexFolderAsync_StopsOnMissingFolderAndOnCancellation()
    {
        using var temp = new TempFolder();
        temp.WriteProject("App");
        var db = new SymbolIndexDb(temp.DatabasePath);
        using var service = new CSharpIndexingService(new ProjectIndexer(db), db);
        var indexed = 0;
        service.ProjectIndexed += (_, _) => indexed++;

        // A missing folder throws, and IsIndexing is false again afterwards.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => service.IndexFolderAsync(Path.Combine(temp.Root, "missing")));
        Assert.False(service.IsIndexing);

        // An already-cancelled token stops the run before it starts.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.IndexFolderAsync(temp.Root, new CancellationToken(true)));

        // Cancelling from the ScanCompleted handler stops the run after scanning but before any
        // project is indexed, as the zero count and empty package list below confirm.
        service.ScanCompleted += (_, _) => service.CancelIndexing();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.IndexFolderAsync(temp.Root));

        Assert.Equal(0, indexed);
        Assert.False(service.IsIndexing);
        Assert.Empty(db.ListPackages());
    }

    [Fact]
    public async Task StartWatching_ReindexesTheProjectOfAChangedFileAfterTheDebounce()
    {
        using var temp = new TempFolder();
        var csproj = temp.WriteProject("Lib", "<PackageId>Team.Lib</PackageId>");
        var db = new SymbolIndexDb(temp.DatabasePath);
        // A short debounce delay keeps the test quick while still grouping the two file writes
        // into one batch.
        using var service = new CSharpIndexingService(new ProjectIndexer(db), db, debounceDelay: TimeSpan.FromMilliseconds(300));
        var changed = new List<string>();
        var started = new List<string>();
        var completed = new TaskCompletionSource<IndexingBatchCompletedEventArgs>();
        // FileChanged may be raised on a watcher thread, so the list is locked both here and where
        // it is read.
        service.FileChanged += (_, e) => { lock (changed) changed.Add(e.FullPath); };
        service.IndexingBatchStarted += (_, e) => started.AddRange(e.Projects);
        service.IndexingBatchCompleted += (_, e) => completed.TrySetResult(e);

        service.StartWatching(temp.Root);
        Assert.True(service.IsWatching);
        // The file under obj is expected to raise no FileChanged event; only Added.cs appears
        // among the changed paths.
        temp.Write("Lib/obj/Generated.cs", "class Generated { }");
        var added = temp.Write("Lib/Added.cs", "namespace Lib; public class Added { }");

        // The wait is generous because reindexing runs a real restore and compile.
        var batch = await completed.Task.WaitAsync(TimeSpan.FromMinutes(2));
        service.StopWatching();

        Assert.Equal((1, 1, 0), (batch.Total, batch.Indexed, batch.Errors));
        Assert.Equal(new[] { csproj }, started);
        lock (changed) Assert.All(changed, path => Assert.Equal(added, path));
        Assert.False(service.IsWatching);
        // Team.Lib is stored with two types after the batch.
        Assert.Equal(2, db.ListPackages().Single(p => p.PackageId == "Team.Lib").TypeCount);
    }

    [Fact]
    public async Task StartWatching_GoesOnAfterAFolderWithQueuedChangesIsDeleted()
    {
        using var temp = new TempFolder();
        temp.WriteProject("Lib", "<PackageId>Team.Lib</PackageId>");
        var sub = Path.GetDirectoryName(temp.Write("Lib/Sub/Gone.cs", "namespace Lib; public class Gone { }"))!;
        var db = new SymbolIndexDb(temp.DatabasePath);
        using var service = new CSharpIndexingService(new ProjectIndexer(db), db, debounceDelay: TimeSpan.FromMilliseconds(300));
        var deleted = new TaskCompletionSource();
        var started = new TaskCompletionSource();
        var release = new ManualResetEventSlim();
        var second = new TaskCompletionSource();
        var completed = 0;
        // The deleted-file event confirms that the watcher saw the folder removal while the first
        // batch was held.
        service.FileChanged += (_, e) => { if (e.ChangeType == WatcherChangeTypes.Deleted) deleted.TrySetResult(); };
        // Holding the first batch keeps the folder's delete event queued until the folder is gone.
        service.IndexingBatchStarted += (_, _) => { started.TrySetResult(); release.Wait(); };
        service.IndexingBatchCompleted += (_, _) => { if (Interlocked.Increment(ref completed) == 2) second.TrySetResult(); };

        service.StartWatching(temp.Root);
        temp.Write("Lib/Added.cs", "namespace Lib; public class Added { }");
        await started.Task.WaitAsync(TimeSpan.FromMinutes(1));
        Directory.Delete(sub, recursive: true);
        await deleted.Task.WaitAsync(TimeSpan.FromMinutes(1));
        // Releasing the first batch lets the queued delete be processed, and the second batch must
        // then complete for the test to pass.
        release.Set();

        await second.Task.WaitAsync(TimeSpan.FromMinutes(1));
        service.StopWatching();
        // With Gone.cs deleted and Added.cs present, Team.Lib again has two types.
        Assert.Equal(2, db.ListPackages().Single(p => p.PackageId == "Team.Lib").TypeCount);
    }
}
