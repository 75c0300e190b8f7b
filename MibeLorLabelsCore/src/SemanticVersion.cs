using System.Globalization;
using System.Text.RegularExpressions;

namespace MibeLor.Desktop.Services.Updates;

/// <summary>MAJOR.MINOR.PATCH with an optional prerelease; build metadata is read and ignored.</summary>
public readonly record struct SemanticVersion(int Major, int Minor, int Patch, string? Prerelease) : IComparable<SemanticVersion>
{
    const string Number = "0|[1-9][0-9]*", Identifier = "(?:" + Number + "|[0-9]*[A-Za-z-][0-9A-Za-z-]*)";
    static readonly Regex Pattern = new($@"^({Number})\.({Number})\.({Number})(?:-({Identifier}(?:\.{Identifier})*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$", RegexOptions.CultureInvariant);

    public string CoreVersion => $"{Major}.{Minor}.{Patch}";

    public static bool TryParse(string? value, out SemanticVersion version)
    {
        version = default;
        if (value is null || Pattern.Match(value) is not { Success: true } match ||
            !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var major) ||
            !int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var minor) ||
            !int.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var patch))
            return false;
        version = new(major, minor, patch, match.Groups[4].Success ? match.Groups[4].Value : null);
        return true;
    }

    /// <summary>
    /// Semantic-version precedence: a prerelease sorts below its release, and its identifiers
    /// compare numerically when both are numbers, numbers below words, a shorter list first.
    /// </summary>
    public int CompareTo(SemanticVersion other)
    {
        var core = (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));
        if (core != 0 || Prerelease == other.Prerelease) return core;
        if (Prerelease is null || other.Prerelease is null) return Prerelease is null ? 1 : -1;
        string[] mine = Prerelease.Split('.'), theirs = other.Prerelease.Split('.');
        for (var i = 0; i < Math.Min(mine.Length, theirs.Length); i++)
        {
            bool a = mine[i].All(char.IsAsciiDigit), b = theirs[i].All(char.IsAsciiDigit);
            var order = a != b ? (a ? -1 : 1) : a && mine[i].Length != theirs[i].Length ? mine[i].Length.CompareTo(theirs[i].Length) : string.CompareOrdinal(mine[i], theirs[i]);
            if (order != 0) return order;
        }
        return mine.Length.CompareTo(theirs.Length);
    }
}
