/*
 * Indexes C# projects and keeps the index current as files change, and splits identifiers into
 * lowercase word tokens. A folder run finds .csproj files outside obj and bin, sorts them,
 * registers each project's git repository through GitRepoDetector, then runs ProjectIndexer one
 * project at a time while raising progress events. Watching uses two FileSystemWatchers that push
 * changes into one bounded channel. A single consumer loop maps each change to its owning .csproj,
 * waits for a quiet period, and re-indexes that set. IsIndexing and ProgressStatus raise
 * PropertyChanged so a UI can bind to them.
 */
namespace EvraNix.CSharp.Services;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

/// <summary>Split an identifier into its lowercased camelCase components. Handles PascalCase from types.</summary>
public static class CamelCaseTokenizer
{
    /// <summary>
    /// Strips generic arguments, then scans adjacent character pairs and cuts where a rule fires,
    /// lowercasing each piece. For example, "XMLParser2Go" splits before 'P' (an upper run followed
    /// by lower), giving "xml", then before 'G' (digit then letter), giving "parser2" and "go".
    /// Characters that are neither upper nor lower, such as '_', never start a split, so "my_value"
    /// stays one token.
    /// </summary>
    public static string[] Tokenize(string name)
    {
        if (string.IsNullOrEmpty(name))
            return Array.Empty<string>();

        // Strip generic args: Dictionary<string,int> → Dictionary
        name = StripGenericArgs(name);
        // A name that begins with '<' strips to empty and yields no tokens.
        if (string.IsNullOrEmpty(name))
            return Array.Empty<string>();

        var tokens = new List<string>();
        int start = 0;

        // The loop starts at 1 because every rule looks at the previous character, so a
        // one-character name yields one token from the tail step.
        for (int i = 1; i < name.Length; i++)
        {
            char prev = name[i - 1];
            char curr = name[i];

            bool split = false;
            // Three split points: lower→upper ("fooBar"), the last capital of an acronym before a
            // lowercase letter ("HTTPServer" → "http", "server"), and digit→letter. Letter→digit
            // does not split.
            if (char.IsLower(prev) && char.IsUpper(curr))
                split = true;
            else if (char.IsUpper(prev) && char.IsUpper(curr) && i + 1 < name.Length && char.IsLower(name[i + 1]))
                split = true;
            else if (char.IsDigit(prev) && char.IsLetter(curr))
                split = true;

            if (split)
            {
                string tok = name[start..i].ToLowerInvariant();
                if (tok.Length > 0) tokens.Add(tok);
                start = i;
            }
        }

        // The remainder after the last split is always added, so a name with no split points
        // becomes a single token.
        string last = name[start..].ToLowerInvariant();
        if (last.Length > 0) tokens.Add(last);
        return tokens.ToArray();
    }

    /// <summary>
    /// Cuts at the first '&lt;', so nested arguments go too:
    /// "Dictionary&lt;string,List&lt;int&gt;&gt;" becomes "Dictionary". The name must not be null;
    /// Tokenize checks before calling.
    /// </summary>
    public static string StripGenericArgs(string name)
    {
        int lt = name.IndexOf('<');
        return lt < 0 ? name : name[..lt];
    }
}

/// <summary>Raised when a .git repo is detected and registered during indexing.</summary>
public class RepositoryDetectedEventArgs : EventArgs
{
    public RepositoryDetectedEventArgs(string name, string? remoteUrl, string diskPath)
    {
        Name = name;
        RemoteUrl = remoteUrl;
        DiskPath = diskPath;
    }

    public string Name { get; }
    public string? RemoteUrl { get; }
    public string DiskPath { get; }
}

/// <summary>Raised after indexing each project (folder or single project scan).</summary>
public class ProjectIndexedEventArgs : EventArgs
{
    /// <summary>
    /// In a folder run, a project that failed is reported with a null Result and the exception
    /// message in Error. Current is 1-based.
    /// </summary>
    public ProjectIndexedEventArgs(string csprojPath, int current, int total, ProjectIndexer.IndexResult result, string? error)
    {
        CsprojPath = csprojPath;
        Current = current;
        Total = total;
        Result = result;
        Error = error;
    }

    public string CsprojPath { get; }
    public int Current { get; }
    public int Total { get; }
    public ProjectIndexer.IndexResult Result { get; }
    public string? Error { get; }
}

/// <summary>Raised after scanning discovers .csproj files.</summary>
public class ScanCompletedEventArgs : EventArgs
{
    public ScanCompletedEventArgs(IReadOnlyList<string> csprojFiles)
    {
        CsprojFiles = csprojFiles;
    }

    public IReadOnlyList<string> CsprojFiles { get; }
}

/// <summary>Raised when a file change is detected by the watcher.</summary>
public class FileChangedEventArgs : EventArgs
{
    public FileChangedEventArgs(DateTime timestamp, WatcherChangeTypes changeType, string fullPath, string? oldFullPath)
    {
        Timestamp = timestamp;
        ChangeType = changeType;
        FullPath = fullPath;
        OldFullPath = oldFullPath;
    }

    public DateTime Timestamp { get; }
    public WatcherChangeTypes ChangeType { get; }
    public string FullPath { get; }
    public string? OldFullPath { get; }
}

/// <summary>Raised when a debounced batch of changed projects is about to be re-indexed.</summary>
public class IndexingBatchEventArgs : EventArgs
{
    public IndexingBatchEventArgs(IReadOnlySet<string> projects)
    {
        Projects = projects;
    }

    public IReadOnlySet<string> Projects { get; }
}

/// <summary>Raised after a debounced batch of project re-indexes finishes.</summary>
public class IndexingBatchCompletedEventArgs : EventArgs
{
    /// <summary>
    /// Total is the batch size, Indexed the number that succeeded and Errors the number that threw,
    /// so Indexed plus Errors equals Total when the batch runs to the end.
    /// </summary>
    public IndexingBatchCompletedEventArgs(int total, int indexed, int errors)
    {
        Total = total;
        Indexed = indexed;
        Errors = errors;
    }

    public int Total { get; }
    public int Indexed { get; }
    public int Errors { get; }
}

/// <summary>Aggregate result from indexing a folder of projects.</summary>
public record FolderIndexResult(int TotalProjects, int NewlyIndexed, int Skipped, int Errors);

/// <summary>
/// Observable C# indexing lifecycle service. Wraps ProjectIndexer with <see cref="INotifyPropertyChanged"/>
/// state and <see cref="IDisposable"/> including file-based .cs watching.
/// </summary>
public class CSharpIndexingService : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Compared case-insensitively against whole path segments, so any folder or file named "bin"
    /// or "OBJ" at any depth is excluded.
    /// </summary>
    private static readonly HashSet<string> IgnoredSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".vs", "obj", "bin", "node_modules", ".idea"
    };

    private readonly ProjectIndexer _indexer;
    private readonly GitRepoDetector _repoDetector;
    private readonly ILogger<CSharpIndexingService> _logger;
    private readonly TimeSpan _debounceDelay;

    private bool _isIndexing;
    private string? _progressStatus;

    private CancellationTokenSource? _indexCts;
    private FileSystemWatcher? _csWatcher;
    private FileSystemWatcher? _csprojWatcher;
    private string? _watchPath;
    private CancellationTokenSource? _watchCts;
    private Task? _consumerTask;

    /// <summary>
    /// Holds up to 1000 unread changes; during a larger burst the oldest are discarded, so TryWrite
    /// from the watcher threads never blocks. SingleReader matches the one ConsumeLoop. The channel
    /// lives as long as the service and is never completed, so items left unread when watching
    /// stops are seen by the next session's consumer.
    /// </summary>
    private readonly System.Threading.Channels.Channel<FileChangedEventArgs> _channel =
        System.Threading.Channels.Channel.CreateBounded<FileChangedEventArgs>(
            new System.Threading.Channels.BoundedChannelOptions(1000)
            {
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest,
                SingleReader = true
            });

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<RepositoryDetectedEventArgs>? RepositoryDetected;
    public event EventHandler<ProjectIndexedEventArgs>? ProjectIndexed;
    public event EventHandler<ScanCompletedEventArgs>? ScanCompleted;
    public event EventHandler<FileChangedEventArgs>? FileChanged;
    public event EventHandler<IndexingBatchEventArgs>? IndexingBatchStarted;
    public event EventHandler<IndexingBatchCompletedEventArgs>? IndexingBatchCompleted;

    public bool IsIndexing
    {
        get => _isIndexing;
        private set => SetField(ref _isIndexing, value);
    }

    public string? ProgressStatus
    {
        get => _progressStatus;
        private set => SetField(ref _progressStatus, value);
    }

    /// <summary>
    /// These two do not raise PropertyChanged.
    /// </summary>
    public bool IsWatching => _csWatcher != null;
    public string? WatchPath => _watchPath;

    /// <summary>
    /// Builds its own GitRepoDetector over the database and re-raises its RepositoryDetected with
    /// this service as sender. Defaults: a 5-second debounce and a no-op logger.
    /// </summary>
    public CSharpIndexingService(
        ProjectIndexer indexer,
        SymbolIndexDb db,
        ILogger<CSharpIndexingService>? logger = null,
        TimeSpan? debounceDelay = null)
    {
        _indexer = indexer;
        _repoDetector = new GitRepoDetector(db);
        _repoDetector.RepositoryDetected += (_, e) => RepositoryDetected?.Invoke(this, e);
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<CSharpIndexingService>.Instance;
        _debounceDelay = debounceDelay ?? TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Cancel any in-progress indexing (scan, folder, or watch batch).
    /// </summary>
    public void CancelIndexing()
    {
        // _indexCts exists only while IndexFolderAsync runs, so at other times this does nothing.
        _indexCts?.Cancel();
    }

    /// <summary>
    /// Index all .csproj projects under the given folder.
    /// </summary>
    public async Task<FolderIndexResult> IndexFolderAsync(string folderPath, CancellationToken ct = default)
    {
        // Only one folder run at a time; a second call during a run throws.
        if (IsIndexing)
            throw new InvalidOperationException("Indexing is already in progress.");

        IsIndexing = true;
        ProgressStatus = "Scanning for projects...";

        // Linked so that both the caller's token and CancelIndexing stop the run.
        _indexCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            return await IndexFolderCoreAsync(folderPath, _indexCts.Token);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the flags always reset.
            IsIndexing = false;
            ProgressStatus = null;
            _indexCts.Dispose();
            _indexCts = null;
        }
    }

    private async Task<FolderIndexResult> IndexFolderCoreAsync(string folderPath, CancellationToken ct)
    {
        if (!Directory.Exists(folderPath))
            throw new DirectoryNotFoundException("Folder not found: " + folderPath);

        // Separators are normalized so the obj and bin filter works on Windows and Unix paths.
        // Sorting gives a stable order for the Current/Total numbers in ProjectIndexed.
        var csprojFiles = Directory.GetFiles(folderPath, "*.csproj", SearchOption.AllDirectories)
            .Where(f => !f.Replace('\\', '/').Contains("/obj/") && !f.Replace('\\', '/').Contains("/bin/"))
            .OrderBy(f => f)
            .ToList();

        // Raised even when nothing was found, with an empty list.
        ScanCompleted?.Invoke(this, new ScanCompletedEventArgs(csprojFiles));

        if (csprojFiles.Count == 0)
        {
            _logger.LogInformation("No .csproj files found under {Path}", folderPath);
            return new FolderIndexResult(0, 0, 0, 0);
        }

        _logger.LogInformation("Found {Count} .csproj files under {Path}", csprojFiles.Count, folderPath);

        int totalNew = 0, totalSkipped = 0, errors = 0;

        for (int i = 0; i < csprojFiles.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var csproj = csprojFiles[i];

            // Detect .git repo for this project
            var repoName = _repoDetector.DetectAndRegister(csproj);

            try
            {
                // Task.Run moves indexing onto the thread pool so the caller's context is not held
                // during the work.
                var result = await Task.Run(() => _indexer.IndexAsync(csproj, ct, repoName));
                totalNew += result.NewlyIndexed;
                // A non-null SourceResult counts as one more new item: NewlyIndexed 3 with a
                // SourceResult adds 4 to totalNew.
                if (result.SourceResult != null) totalNew++;
                totalSkipped += result.Skipped;
                errors += result.Errors.Count;

                ProgressStatus = $"Indexing... {i + 1}/{csprojFiles.Count} projects";
                ProjectIndexed?.Invoke(this, new ProjectIndexedEventArgs(csproj, i + 1, csprojFiles.Count, result, null));
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation ends the run instead of being counted as a project
                // error.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure counts as one error; progress still advances and listeners get
                // the event with a null Result.
                errors++;
                _logger.LogWarning(ex, "Failed to index {Csproj}", csproj);
                ProgressStatus = $"Indexing... {i + 1}/{csprojFiles.Count} projects";
                ProjectIndexed?.Invoke(this, new ProjectIndexedEventArgs(csproj, i + 1, csprojFiles.Count, null!, ex.Message));
            }
        }

        _logger.LogInformation(
            "Folder indexing complete: {New} new, {Skipped} skipped, {Errors} errors of {Total} projects",
            totalNew, totalSkipped, errors, csprojFiles.Count);

        return new FolderIndexResult(csprojFiles.Count, totalNew, totalSkipped, errors);
    }

    /// <summary>
    /// Start watching the given folder for .cs and .csproj file changes.
    /// Changes are debounced and only affected projects are re-indexed.
    /// </summary>
    public void StartWatching(string path)
    {
        // Calling this again replaces the previous session instead of adding watchers.
        if (_csWatcher != null)
            StopWatching();

        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException("Watch path not found: " + path);

        _watchPath = path;
        _watchCts = new CancellationTokenSource();

        _csWatcher = CreateWatcher(path, "*.cs");
        _csprojWatcher = CreateWatcher(path, "*.csproj");

        // The consumer runs on the thread pool and stops when this session's token is cancelled.
        _consumerTask = Task.Run(() => ConsumeLoop(_watchCts.Token));

        _logger.LogInformation("Started watching {Path} for .cs and .csproj changes", path);
    }

    /// <summary>
    /// Stop watching. Pending debounce timer is cancelled.
    /// </summary>
    public void StopWatching()
    {
        // Cancel first so the consumer leaves its wait, then stop events, then give the consumer
        // up to 3 seconds. A batch still being collected at that point is dropped without
        // indexing.
        _watchCts?.Cancel();
        DisposeWatchers();
        if (_consumerTask != null)
        {
            try { _consumerTask.Wait(TimeSpan.FromSeconds(3)); } catch { }
            _consumerTask = null;
        }
        _watchCts?.Dispose();
        _watchCts = null;
        _watchPath = null;

        _logger.LogInformation("Stopped watching");
    }

    private FileSystemWatcher CreateWatcher(string path, string filter)
    {
        // Watches the whole subtree. The NotifyFilter covers create, delete, rename and content
        // writes.
        var watcher = new FileSystemWatcher(path, filter)
        {
            IncludeSubdirectories = true,
            EnableRaisingEvents = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime
        };

        watcher.Created += OnFileEvent;
        watcher.Changed += OnFileEvent;
        watcher.Deleted += OnFileEvent;
        watcher.Renamed += OnRenamedEvent;

        return watcher;
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        // Runs on a watcher thread, so FileChanged listeners are invoked on that thread, not on
        // the UI thread.
        if (ShouldIgnore(e.FullPath)) return;

        var args = new FileChangedEventArgs(DateTime.Now, e.ChangeType, e.FullPath, null);
        _channel.Writer.TryWrite(args);
        FileChanged?.Invoke(this, args);
    }

    private void OnRenamedEvent(object sender, RenamedEventArgs e)
    {
        // Only the new path is checked, so a file moved out of an ignored folder into a watched
        // one is still picked up.
        if (ShouldIgnore(e.FullPath)) return;

        var args = new FileChangedEventArgs(DateTime.Now, e.ChangeType, e.FullPath, e.OldFullPath);
        _channel.Writer.TryWrite(args);
        FileChanged?.Invoke(this, args);
    }

    /// <summary>
    /// Waits for a first change and drains everything queued. It then keeps waiting with a fresh
    /// timeout of _debounceDelay, and each arrival restarts the timer. When a wait times out, the
    /// collected projects are indexed. With the 5-second default, edits at 0 s, 2 s and 4 s produce
    /// one batch at about 9 s.
    /// </summary>
    private async Task ConsumeLoop(CancellationToken ct)
    {
        var reader = _channel.Reader;
        try
        {
            while (await reader.WaitToReadAsync(ct))
            {
                var batch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Drain to first event, then restart a debounce timer on each new event
                while (reader.TryRead(out var change))
                    CollectAffectedProjects(change, batch);

                while (true)
                {
                    using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    delayCts.CancelAfter(_debounceDelay);
                    try
                    {
                        await reader.WaitToReadAsync(delayCts.Token);
                        while (reader.TryRead(out var more))
                            CollectAffectedProjects(more, batch);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        break; // debounce expired
                    }
                }

                // The set can be empty, for example when every change was a deleted .csproj or a
                // .cs file with no project above it.
                if (batch.Count > 0)
                    await IndexBatchAsync(batch, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // shutdown
        }
        catch (Exception ex)
        {
            // Any other exception ends the loop, and changes keep queuing in the channel until
            // StartWatching starts a new consumer.
            _logger.LogError(ex, "Consumer loop crashed");
        }
    }

    /// <summary>
    /// Maps one change to the project to re-index: a .csproj maps to itself unless it was deleted
    /// or is gone by now, and a .cs file maps to its nearest .csproj. Deleted or renamed .cs files
    /// still map by the folders they were in. The HashSet removes duplicates, so many edits in one
    /// project give one re-index.
    /// </summary>
    private static void CollectAffectedProjects(FileChangedEventArgs change, HashSet<string> batch)
    {
        var path = change.FullPath;
        if (path.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
        {
            // .csproj change → re-index
            if (change.ChangeType != WatcherChangeTypes.Deleted && File.Exists(path))
                batch.Add(path);
        }
        else if (path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
        {
            // .cs change → find nearest .csproj
            var csproj = FindNearestCsproj(path);
            if (csproj != null)
                batch.Add(csproj);
        }
    }

    /// <summary>
    /// Walks upward from the file's folder to the root, and the first folder with any .csproj wins.
    /// If that folder has several, GetFiles order decides. Folders deleted since the change are
    /// passed over. Returns null if no folder up to the root has one.
    /// </summary>
    private static string? FindNearestCsproj(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        while (dir != null)
        {
            // Checked at each level because the folder may have been deleted since the event.
            var csprojFiles = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.csproj") : [];
            if (csprojFiles.Length > 0)
                return csprojFiles[0];
            dir = Path.GetDirectoryName(dir);
        }
        return null;
    }

    private async Task IndexBatchAsync(HashSet<string> batch, CancellationToken ct)
    {
        _logger.LogInformation("Indexing batch of {Count} projects after debounce", batch.Count);
        // The copy is what listeners receive and what the loop iterates.
        var frozenBatch = batch.ToHashSet(StringComparer.OrdinalIgnoreCase);
        IndexingBatchStarted?.Invoke(this, new IndexingBatchEventArgs(frozenBatch));

        int indexed = 0, errors = 0;
        // Projects run one after another on the consumer thread. ProjectIndexed's Current is the
        // success count, so failed projects raise no ProjectIndexed.
        foreach (var csproj in frozenBatch)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var repoName = _repoDetector.DetectAndRegister(csproj);
                var result = await _indexer.IndexAsync(csproj, ct, repoName);
                indexed++;
                ProjectIndexed?.Invoke(this, new ProjectIndexedEventArgs(csproj, indexed, frozenBatch.Count, result, null));
                _logger.LogDebug("Indexed {Project}: {New} new, {Skipped} skipped",
                    Path.GetFileName(csproj), result.NewlyIndexed, result.Skipped);
            }
            catch (Exception ex)
            {
                errors++;
                _logger.LogWarning(ex, "Failed to index {Project}", csproj);
            }
        }

        _logger.LogInformation("Batch complete: {Indexed} indexed, {Errors} errors", indexed, errors);
        IndexingBatchCompleted?.Invoke(this, new IndexingBatchCompletedEventArgs(frozenBatch.Count, indexed, errors));
    }

    private static bool ShouldIgnore(string fullPath)
    {
        // Splits on both separators: "C:\repo\bin\Debug\x.cs" contains the segment "bin" and is
        // ignored.
        var segments = fullPath.Replace('\\', '/').Split('/');
        return segments.Any(s => IgnoredSegments.Contains(s));
    }

    private void DisposeWatchers()
    {
        if (_csWatcher != null)
        {
            // Events are turned off before disposal so no handler fires on a watcher being torn
            // down.
            _csWatcher.EnableRaisingEvents = false;
            _csWatcher.Dispose();
            _csWatcher = null;
        }
        if (_csprojWatcher != null)
        {
            _csprojWatcher.EnableRaisingEvents = false;
            _csprojWatcher.Dispose();
            _csprojWatcher = null;
        }
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Skips equal values so listeners are only told about real changes. Returns whether the field
    /// changed.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    public void Dispose()
    {
        // Stops watching, then cancels any folder run in progress.
        StopWatching();
        _indexCts?.Cancel();
        _indexCts?.Dispose();
    }
}
