/*
 * Parses MAJOR.MINOR.PATCH version strings, with an optional prerelease tag, into a record that
 * orders by each number in turn and then by prerelease identifiers; ToString rebuilds the text
 * without any leading "v" or "+build" part.
 */
using System.Text.RegularExpressions;

namespace CalvoNex.Agent;

/// <summary>Enough of semver for manifest comparison: MAJOR.MINOR.PATCH[-prerelease]. No + build, no ranges.</summary>
public sealed record SemVer(int Major, int Minor, int Patch, string? Pre) : IComparable<SemVer>
{
    /// <summary>
    /// Each number is capped at six digits, so int.Parse cannot overflow; the prerelease must start
    /// alphanumeric and runs at most 41 characters.
    /// </summary>
    private static readonly Regex Pattern = new(@"^v?(\d{1,6})\.(\d{1,6})\.(\d{1,6})(?:-([0-9A-Za-z][0-9A-Za-z.-]{0,40}))?(?:\+[0-9A-Za-z.-]*)?$");

    /// <summary>null when s is not Major.Minor.Patch[-pre] (leading "v" and "+build" metadata are accepted and ignored).</summary>
    public static SemVer? Parse(string? s)
    {
        if (s is null) return null;
        var m = Pattern.Match(s.Trim());
        if (!m.Success) return null;
        return new SemVer(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value),
                          m.Groups[4].Success ? m.Groups[4].Value : null);
    }

    public int CompareTo(SemVer? other)
    {
        // Any version sorts above null.
        if (other is null) return 1;
        int c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        if (c == 0) c = Patch.CompareTo(other.Patch);
        if (c != 0) return c;
        // Same numbers and both tags null, or identical tags, compare equal.
        if (Pre == other.Pre) return 0;
        if (Pre is null) return 1;                 // a release outranks its prereleases
        if (other.Pre is null) return -1;
        var a = Pre.Split('.'); var b = other.Pre.Split('.');
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            // For "alpha.2" vs "alpha.10", "alpha" ties ordinally, then 2 < 10 numerically, giving
            // -1.
            bool an = int.TryParse(a[i], out int x), bn = int.TryParse(b[i], out int y);
            c = an && bn ? x.CompareTo(y) : an ? -1 : bn ? 1 : string.CompareOrdinal(a[i], b[i]);  // numeric < alphanumeric (semver §11.4.2)
            if (c != 0) return c;
        }
        // When every shared identifier ties, the longer tag wins: "alpha" < "alpha.1".
        return a.Length.CompareTo(b.Length);
    }

    public static bool operator >(SemVer a, SemVer b) => a.CompareTo(b) > 0;
    public static bool operator <(SemVer a, SemVer b) => a.CompareTo(b) < 0;

    public override string ToString() => Pre is null ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{Pre}";
}
