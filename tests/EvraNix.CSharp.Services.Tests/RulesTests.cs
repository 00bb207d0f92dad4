/*
 * Checks how package versions are ordered and how identifiers are split into lowercase search
 * words.
 */
namespace EvraNix.CSharp.Services.Tests;

public class PackageVersionComparerTests
{
    [Fact]
    public void Compare_OrdersByNumbersThenReleaseAbovePreRelease()
    {
        var comparer = PackageVersionComparer.Instance;

        // Numbers compare as numbers, so 20 is greater than 2.
        Assert.True(comparer.Compare("2.1.20", "2.1.2") > 0);
        Assert.True(comparer.Compare("1.0.0-beta", "1.0.0") < 0);
        Assert.True(comparer.Compare("1.0.0-alpha", "1.0.0-beta") < 0);
        // The leading "v" and the "+build.5" metadata are ignored, and the missing patch counts as
        // 0.
        Assert.Equal(0, comparer.Compare("v1.2+build.5", "1.2.0"));
        // Null sorts below any version.
        Assert.True(comparer.Compare(null, "0.0.1") < 0);
    }

    [Fact]
    public void Latest_TakesTheGreatestAndRefusesAnEmptySequence()
    {
        // 1.10.0 beats 1.9.0 numerically and beats its own rc as a release.
        Assert.Equal("1.10.0", PackageVersionComparer.Latest(["1.9.0", "1.10.0", "1.10.0-rc.1"]));
        Assert.Throws<ArgumentException>(() => PackageVersionComparer.Latest([]));
    }
}

public class CamelCaseTokenizerTests
{
    [Fact]
    public void Tokenize_SplitsCaseChangesAcronymsAndDigits()
    {
        // The acronym XML splits before "Http", and the digit stays with the word before it.
        Assert.Equal(new[] { "parse", "xml", "http2", "request" }, CamelCaseTokenizer.Tokenize("parseXMLHttp2Request"));
        // Generic arguments are dropped before splitting.
        Assert.Equal(new[] { "dictionary" }, CamelCaseTokenizer.Tokenize("Dictionary<string,int>"));
        // "<Module>" yields no words.
        Assert.Empty(CamelCaseTokenizer.Tokenize("<Module>"));
        Assert.Equal("List", CamelCaseTokenizer.StripGenericArgs("List<T>"));
    }
}
