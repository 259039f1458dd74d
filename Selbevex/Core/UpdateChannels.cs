using System.Text.Json;

namespace Selbevex.Core;

/// <summary>A newer build on offer: its version, and whether it came off the beta channel.</summary>
public readonly record struct UpdateOffer(string Version, bool IsBeta)
{
    /// <summary>The version as shown to people: "2026.3.12 beta 1" for "2026.3.12-beta.1".</summary>
    public string Label
    {
        get
        {
            int dash = Version.IndexOf('-');
            return dash < 0 ? Version : Version[..dash] + " " + Version[(dash + 1)..].Replace('.', ' ');
        }
    }
}

/// <summary>Picks what to offer from the release and beta package feeds.</summary>
public static class UpdateChannels
{
    /// <summary>
    /// The newest version listed in a package feed (releases.&lt;channel&gt;.json: an "Assets" array of
    /// packages with a "Version" each). Null when the feed is missing, unreadable or empty.
    /// </summary>
    public static string? NewestInPackageFeed(string? feedJson)
    {
        if (string.IsNullOrWhiteSpace(feedJson)) return null;
        try
        {
            using var document = JsonDocument.Parse(feedJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            string? newest = null;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!string.Equals(property.Name, "Assets", StringComparison.OrdinalIgnoreCase)
                    || property.Value.ValueKind != JsonValueKind.Array) continue;
                foreach (var asset in property.Value.EnumerateArray())
                {
                    if (asset.ValueKind != JsonValueKind.Object) continue;
                    foreach (var field in asset.EnumerateObject())
                    {
                        if (!string.Equals(field.Name, "Version", StringComparison.OrdinalIgnoreCase)
                            || field.Value.ValueKind != JsonValueKind.String) continue;
                        var version = field.Value.GetString();
                        if (Changelog.Compare(version, null) > 0 && (newest is null || Changelog.Compare(version, newest) > 0))
                            newest = version;
                    }
                }
            }
            return newest;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The build to offer: the beta when betas are included and it is newer than the release, else the
    /// release. Null when neither feed named one.
    /// </summary>
    public static UpdateOffer? Choose(string? release, string? beta, bool includeBetas)
    {
        if (includeBetas && !string.IsNullOrEmpty(beta)
            && (string.IsNullOrEmpty(release) || Changelog.Compare(beta, release) > 0))
            return new UpdateOffer(beta, IsBeta: true);
        return string.IsNullOrEmpty(release) ? null : new UpdateOffer(release, IsBeta: false);
    }

    /// <summary>Whether the offer is newer than the running version.</summary>
    public static bool IsUpdate(UpdateOffer? offer, string? current)
        => offer is { } on && Changelog.Compare(on.Version, current) > 0;

    /// <summary>The notes of every version after <paramref name="current"/> up to the offer's.</summary>
    public static IReadOnlyList<ChangelogEntry> WhatYouWouldGet(IEnumerable<ChangelogEntry> entries, string? current,
        UpdateOffer? offer, bool newestFirst)
    {
        if (offer is not { } on) return [];
        var kept = entries.Where(entry => Changelog.Compare(entry.Version, current) > 0
                                          && Changelog.Compare(entry.Version, on.Version) <= 0).ToList();
        return newestFirst ? Changelog.NewestFirst(kept) : kept;
    }
}
