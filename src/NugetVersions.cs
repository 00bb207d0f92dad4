using System.Globalization;

namespace EvraNix.CSharp.Services;

/// <summary>
/// Comparer that orders NuGet version strings by their SemVer numeric precedence
/// (so "2.1.20" beats "2.1.2" even though it's lexicographically smaller).
/// Pre-release suffixes sort below the bare version per SemVer.
/// </summary>
public sealed class PackageVersionComparer : IComparer<string>
{
    public static readonly PackageVersionComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        // Null sorts below any string, and two nulls are equal.
        if (x is null) return -1;
        if (y is null) return 1;

        var (xParts, xPre) = Split(x);
        var (yParts, yPre) = Split(y);

        int n = Math.Max(xParts.Length, yParts.Length);
        for (int i = 0; i < n; i++)
        {
            // Long segments avoid overflow on large numbers, and missing segments count as 0.
            long xv = i < xParts.Length ? xParts[i] : 0;
            long yv = i < yParts.Length ? yParts[i] : 0;
            if (xv != yv) return xv.CompareTo(yv);
        }

        // Core versions equal. SemVer: no-pre-release > with-pre-release.
        bool xHasPre = !string.IsNullOrEmpty(xPre);
        bool yHasPre = !string.IsNullOrEmpty(yPre);
        if (xHasPre && !yHasPre) return -1;
        if (!xHasPre && yHasPre) return 1;
        if (!xHasPre && !yHasPre) return 0;
        return string.Compare(xPre, yPre, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Return the greatest version in the sequence; throws if the sequence is empty.</summary>
    public static string? Latest(IEnumerable<string> versions)
    {
        string? best = null;
        foreach (var v in versions)
            if (best is null || Instance.Compare(v, best) > 0) best = v;
        return best ?? throw new ArgumentException("Sequence contains no versions.", nameof(versions));
    }

    private static (long[] Parts, string? Pre) Split(string version)
    {
        var s = version.Trim();
        var plusIdx = s.IndexOf('+');
        if (plusIdx >= 0) s = s[..plusIdx]; // build metadata is ignored for precedence
        // The prefix is removed after metadata stripping, so "v1.2.3+abc" yields 1.2.3.
        if (s.StartsWith('v') || s.StartsWith('V')) s = s[1..];

        string? pre = null;
        // The pre-release part starts at the first hyphen, so "1.0.0-rc-2" has the suffix "rc-2".
        var dashIdx = s.IndexOf('-');
        if (dashIdx >= 0)
        {
            pre = s[(dashIdx + 1)..];
            s = s[..dashIdx];
        }

        // Empty segments are dropped and non-numeric ones become 0, so "1..2" reads as 1.2.
        var segs = s.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var parts = new long[segs.Length];
        for (int i = 0; i < segs.Length; i++)
        {
            parts[i] = long.TryParse(segs[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        }
        return (parts, pre);
    }
}

public record PackageInfo(string Name, string Version, string? CachePath);
