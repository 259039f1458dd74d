using System.Globalization;
using System.Text.Json;

namespace Selbevex.Core;

/// <summary>One line of the release notes: what changed, in which version.</summary>
public sealed class ChangelogEntry
{
    /// <summary>The version the change shipped in, "2026.3.11" or "2026.3.12-beta.1".</summary>
    public string Version { get; init; } = "";
    /// <summary>The release date as written in the notes (ISO, "2026-03-11").</summary>
    public string Date { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>The longer explanation; empty when the title says it all.</summary>
    public string Details { get; init; } = "";
    /// <summary>The part of the program it touches ("Sequencer", "Modules").</summary>
    public string Area { get; init; } = "";
    /// <summary>What kind of change it is ("New", "Fix", "Change").</summary>
    public string Type { get; init; } = "";
}

/// <summary>Reads the release notes (changelog.json) and compares versions.</summary>
public static class Changelog
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The entries of a changelog.json: an array of entries, or an object holding one under "entries".
    /// Nothing, or text that isn't such JSON, gives no entries.
    /// </summary>
    public static IReadOnlyList<ChangelogEntry> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (!TryGetIgnoringCase(root, "entries", out root)) return [];
            }
            if (root.ValueKind != JsonValueKind.Array) return [];
            var entries = new List<ChangelogEntry>();
            foreach (var item in root.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var entry = item.Deserialize<ChangelogEntry>(Json);
                if (entry is not null && !string.IsNullOrWhiteSpace(entry.Version)) entries.Add(entry);
            }
            return entries;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// The entries after <paramref name="floor"/> up to and including <paramref name="current"/>, newest first.
    /// Without a usable floor (a first run) <paramref name="exact"/> keeps only the current version's own
    /// entries; otherwise everything up to the current version is kept.
    /// </summary>
    public static IReadOnlyList<ChangelogEntry> Since(IEnumerable<ChangelogEntry> entries, string? floor, string? current, bool exact = false)
    {
        bool hasFloor = TryParse(floor, out _);
        bool hasCurrent = TryParse(current, out _);
        var kept = new List<ChangelogEntry>();
        foreach (var entry in entries)
        {
            if (!TryParse(entry.Version, out _)) continue;
            if (hasCurrent && Compare(entry.Version, current) > 0) continue;
            if (hasFloor)
            {
                if (Compare(entry.Version, floor) <= 0) continue;
            }
            else if (exact && (!hasCurrent || Compare(entry.Version, current) != 0))
            {
                continue;
            }
            kept.Add(entry);
        }
        return NewestFirst(kept);
    }

    /// <summary>
    /// The newest version the notes mention: of releases when <paramref name="release"/> is true, of betas
    /// when false, of either when null. Null when there is none.
    /// </summary>
    public static string? Newest(IEnumerable<ChangelogEntry> entries, bool? release = null)
    {
        string? newest = null;
        foreach (var entry in entries)
        {
            if (!TryParse(entry.Version, out var parsed)) continue;
            if (release is { } wantRelease && parsed.IsRelease != wantRelease) continue;
            if (newest is null || Compare(entry.Version, newest) > 0) newest = entry.Version;
        }
        return newest;
    }

    /// <summary>Whether <paramref name="version"/> is a plain release number ("2026.3.11"), and that number.</summary>
    public static bool TryParseVersion(string? version, out Version? parsed)
    {
        parsed = null;
        if (!TryParse(version, out var full) || !full.IsRelease) return false;
        parsed = full.Number;
        return true;
    }

    /// <summary>
    /// Orders two versions: by number, and at the same number a release after its betas. A version that
    /// can't be read sorts before every one that can.
    /// </summary>
    public static int Compare(string? a, string? b)
    {
        bool hasA = TryParse(a, out var left), hasB = TryParse(b, out var right);
        if (!hasA || !hasB) return hasA.CompareTo(hasB);
        int byNumber = left.Number.CompareTo(right.Number);
        if (byNumber != 0) return byNumber;
        if (left.IsRelease != right.IsRelease) return left.IsRelease ? 1 : -1;
        return ComparePrerelease(left.Prerelease, right.Prerelease);
    }

    /// <summary>The entries with the newest version first; the notes' own order within a version.</summary>
    public static IReadOnlyList<ChangelogEntry> NewestFirst(IEnumerable<ChangelogEntry> entries)
        => entries.Select((entry, index) => (entry, index))
            .OrderByDescending(pair => pair.entry.Version, Comparer<string>.Create((x, y) => Compare(x, y)))
            .ThenBy(pair => pair.index)
            .Select(pair => pair.entry)
            .ToList();

    private readonly record struct ParsedVersion(Version Number, string Prerelease)
    {
        public bool IsRelease => Prerelease.Length == 0;
    }

    private static bool TryParse(string? text, out ParsedVersion parsed)
    {
        parsed = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var trimmed = text.Trim().TrimStart('v', 'V');
        int plus = trimmed.IndexOf('+');
        if (plus >= 0) trimmed = trimmed[..plus];
        int dash = trimmed.IndexOf('-');
        string number = dash >= 0 ? trimmed[..dash] : trimmed;
        string prerelease = dash >= 0 ? trimmed[(dash + 1)..] : "";
        if (dash >= 0 && prerelease.Length == 0) return false;
        var parts = number.Split('.');
        if (parts.Length is < 2 or > 4) return false;
        foreach (var part in parts)
            if (part.Length == 0 || !part.All(char.IsAsciiDigit)) return false;
        if (!Version.TryParse(number, out var version)) return false;
        parsed = new ParsedVersion(version, prerelease);
        return true;
    }

    /// <summary>Dot-separated pre-release labels: numbers by value, words by text, numbers before words.</summary>
    private static int ComparePrerelease(string left, string right)
    {
        var a = left.Split('.');
        var b = right.Split('.');
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            bool numA = long.TryParse(a[i], NumberStyles.None, CultureInfo.InvariantCulture, out long na);
            bool numB = long.TryParse(b[i], NumberStyles.None, CultureInfo.InvariantCulture, out long nb);
            int order = numA && numB ? na.CompareTo(nb)
                : numA != numB ? (numA ? -1 : 1)
                : string.CompareOrdinal(a[i], b[i]);
            if (order != 0) return order;
        }
        return a.Length.CompareTo(b.Length);
    }

    private static bool TryGetIgnoringCase(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }
}
