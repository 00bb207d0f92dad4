/*
 * Checks SymbolExtractor.Extract, which reads a project into its source types and, for a restored
 * application, each package's types and docs, with no database involved. Packable, unrestored and
 * unreadable projects get no package walk, and the errors name the cause.
 */
using EvraNix.Build.DotNet;

namespace EvraNix.CSharp.Services.Tests;

public class SymbolExtractorTests
{
    [Fact]
    public async Task Extract_ReturnsSourceTypesAndEachPackagesTypesWithoutStoring()
    {
        using var temp = new TempFolder();
        var csproj = temp.WriteProject("App", items: TempFolder.LoggingReference);
        // Restoring first gives the extractor the assets file it walks.
        Assert.True((await new DotNetCli().RestoreAsync(csproj)).Success);

        var result = new SymbolExtractor().Extract(csproj);

        // With no Version set, the reported version is "0.0.0".
        Assert.Equal(("App", "0.0.0", false, null), (result.ProjectName, result.Version, result.IsPackable, result.PackageId));
        Assert.Equal("App.Widget", Assert.Single(result.SourceTypes).FullName);
        Assert.Empty(result.Errors);
        var logging = result.PackageTypes.Single(p => p.Name == TempFolder.Logging);
        // The only other package is the logging package's transitive dependency.
        var dependency = result.PackageTypes.Single(p => p.Name != logging.Name);
        Assert.Equal((true, false), (logging.IsDirect, dependency.IsDirect));
        Assert.False(string.IsNullOrEmpty(logging.Readme));
        // The package's XML doc file, beside its DLL, gives the types and members their docs.
        var logger = logging.Types.Single(t => t.FullName == "Microsoft.Extensions.Logging.ILogger");
        Assert.NotNull(logger.Documentation);
        var log = logger.Members.Single(m => m.Name == "Log");
        // Parameter docs are held as text in the form "name: doc".
        Assert.Contains("logLevel: ", log.ParametersDoc);
        Assert.Equal("interface", logger.Kind);
    }

    [Fact]
    public void Extract_WalksNoPackagesForAPackableUnrestoredOrUnreadableProject()
    {
        using var temp = new TempFolder();
        var library = temp.WriteProject("Lib", "<PackageId>Team.Lib</PackageId>", TempFolder.LoggingReference);
        var app = temp.WriteProject("App");
        var broken = temp.WriteProject("Broken");
        // The assets file exists but cannot be parsed.
        temp.Write("Broken/obj/project.assets.json", "not json");

        var packable = new SymbolExtractor().Extract(library);
        var unrestored = new SymbolExtractor().Extract(app);
        var unreadable = new SymbolExtractor().Extract(broken);

        // The library references the logging package, yet as a packable project its packages are
        // not walked.
        Assert.Equal((true, "Team.Lib", 1), (packable.IsPackable, packable.PackageId, packable.SourceTypes.Count));
        Assert.Empty(packable.PackageTypes);
        Assert.Empty(packable.Errors);
        Assert.Equal(new[] { "project.assets.json not found (project not restored/built)" }, unrestored.Errors);
        Assert.Single(unrestored.SourceTypes);
        // A malformed assets file is reported, and the sources are still compiled without its references.
        Assert.Single(unreadable.SourceTypes);
        // The prefix before the first colon of each error shows that both the source-reference
        // read and the package read failed.
        Assert.Equal(new[] { "Failed to parse assets.json for source references", "Failed to parse assets.json" },
            unreadable.Errors.Select(e => e[..e.IndexOf(':')]));
        // A missing csproj throws rather than returning errors.
        Assert.Throws<FileNotFoundException>(() => new SymbolExtractor().Extract(Path.Combine(temp.Root, "none.csproj")));
    }
}
