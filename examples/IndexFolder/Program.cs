// Indexes a folder as the desktop program would, printing the service's events:
//   dotnet run --project examples/IndexFolder -- <folder> [--watch] [database-file]
using EvraNix.CSharp.Services;

var arguments = args.ToList();
// List.Remove both reports whether "--watch" was given and takes it out, so the flag may appear
// anywhere and the remaining arguments are read by position as folder, then database file.
var watch = arguments.Remove("--watch");
if (arguments.Count == 0)
{
    Console.Error.WriteLine("usage: IndexFolder <folder> [--watch] [database-file]");
    return 1;
}

var folder = Path.GetFullPath(arguments[0]);
var databasePath = arguments.Count > 1 ? arguments[1] : "symbols.db";

var db = new SymbolIndexDb(databasePath);
var indexer = new ProjectIndexer(db);
using var service = new CSharpIndexingService(indexer, db);

// These handlers are attached before IndexFolderAsync so that the first pass is reported as it
// runs.
service.RepositoryDetected += (_, e) => Console.WriteLine($"repository: {e.Name} at {e.DiskPath} ({e.RemoteUrl ?? "no origin"})");
service.ProjectIndexed += (_, e) => Console.WriteLine(e.Error != null
    ? $"project {e.Current}/{e.Total}: {e.CsprojPath}: error: {e.Error}"
    : $"project {e.Current}/{e.Total}: {e.CsprojPath}: {e.Result.NewlyIndexed} newly indexed, {e.Result.Skipped} skipped");

var result = await service.IndexFolderAsync(folder);
Console.WriteLine($"done: {result}");
Console.WriteLine($"database: {Path.GetFullPath(databasePath)}");

if (watch)
{
    // The watch handlers are attached only in watch mode, after the first pass has finished.
    service.FileChanged += (_, e) => Console.WriteLine($"changed: {e.ChangeType} {e.FullPath}");
    service.IndexingBatchStarted += (_, e) => Console.WriteLine($"batch started: {e.Projects.Count} projects");
    service.IndexingBatchCompleted += (_, e) => Console.WriteLine($"batch completed: {e.Indexed} of {e.Total} indexed, {e.Errors} errors");
    service.StartWatching(folder);
    Console.WriteLine("watching; press Enter to stop");
    // Blocks until Enter. StopWatching then runs before the using declaration disposes the service
    // at the end of the program.
    Console.ReadLine();
    service.StopWatching();
}

return 0;
