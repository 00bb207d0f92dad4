/*
 * Checks that a DLL under .nuget/packages/name/version/ resolves to that package's name, version
 * and folder, and how its nuspec description and README are read.
 */
namespace EvraNix.CSharp.Services.Tests;

public class NugetCacheLocatorTests
{
    [Fact]
    public void ResolveFromPath_FindsThePackageWhoseReadmeOrDescriptionIsRead()
    {
        using var temp = new TempFolder();
        var dll = temp.Write(".nuget/packages/serilog/3.1.1/lib/net10.0/Serilog.dll", "");
        // The description has spaces around it, and the expected value is trimmed.
        temp.Write(".nuget/packages/serilog/3.1.1/serilog.nuspec", """
            <package xmlns="http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd">
              <metadata><id>Serilog</id><description>  Structured logging.  </description></metadata>
            </package>
            """);

        var package = NugetCacheLocator.ResolveFromPath(dll)!;

        Assert.Equal(new PackageInfo("serilog", "3.1.1", Path.Combine(temp.Root, ".nuget/packages/serilog/3.1.1")), package);
        Assert.Equal("Structured logging.", NugetCacheLocator.ReadNuspecDescription(package));
        Assert.Equal("Structured logging.", NugetCacheLocator.ReadReadme(package));
        // Until a README.md exists, the nuspec description stands in as the readme.
        temp.Write(".nuget/packages/serilog/3.1.1/README.md", "# Serilog");
        Assert.Equal("# Serilog", NugetCacheLocator.ReadReadme(package));
        // A DLL outside the packages layout resolves to nothing.
        Assert.Null(NugetCacheLocator.ResolveFromPath(Path.Combine(temp.Root, "lib/Serilog.dll")));
        // Changing only Name makes the description null, so the lookup depends on the name as well
        // as the folder.
        Assert.Null(NugetCacheLocator.ReadNuspecDescription(package with { Name = "other" }));
    }
}
