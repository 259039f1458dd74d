using System.Globalization;
using System.Text;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// How far a bounce cache is valid: bars 0 up to <see cref="ValidThroughBar"/> (exclusive) are on disk and current.
/// A bar is committed only if nothing invalidated the cache since its render began.
/// </summary>
public sealed class BounceWatermark(int validThroughBar)
{
    private readonly object gate = new();
    private int validThrough = Math.Max(0, validThroughBar);
    private long generation;

    /// <summary>What a render saw when it began: the watermark then, and the generation it must still be in.</summary>
    public readonly record struct Ticket(int ValidThroughBar, long Generation);

    public int ValidThroughBar
    {
        get { lock (gate) return validThrough; }
    }

    public Ticket Begin()
    {
        lock (gate) return new Ticket(validThrough, generation);
    }

    /// <summary>Drops the bars from <paramref name="firstBar"/> on; false when none of them was valid.</summary>
    public bool Invalidate(int firstBar)
    {
        lock (gate)
        {
            // The bar in flight is the one at the watermark: an edit there or before it voids its render.
            if (firstBar > validThrough) return false;
            generation++;
            if (firstBar == validThrough) return false;
            validThrough = Math.Max(0, firstBar);
            return true;
        }
    }

    /// <summary>Marks <paramref name="bar"/> valid when it is the next bar and nothing moved since the ticket.</summary>
    public bool TryCommit(int bar, Ticket ticket)
    {
        lock (gate)
        {
            if (ticket.Generation != generation || bar != validThrough) return false;
            validThrough = bar + 1;
            return true;
        }
    }
}

/// <summary>The bounce cache's manifest: what the cached bars were rendered from, and how far they are valid.</summary>
public sealed class BounceCacheManifest
{
    public const int CurrentFormat = 2;

    public int FormatVersion { get; init; } = CurrentFormat;
    public int SampleRate { get; init; }
    public int BarFrames { get; init; }
    public long ContentHash { get; init; }
    public int ValidThroughBar { get; init; }

    /// <summary>A hash of everything in the song that the audio is made from: its saved form.</summary>
    public static long ComputeSongContentHash(Song song)
    {
        using var stream = SongSerializer.Capture(song);
        // FNV-1a over the saved bytes: stable between runs, unlike string hashes.
        var hash = 14695981039346656037UL;
        var buffer = stream.GetBuffer();
        for (var i = 0; i < stream.Length; i++)
        {
            hash ^= buffer[i];
            hash *= 1099511628211UL;
        }
        return unchecked((long)hash);
    }

    /// <summary>One "key=value" line per field.</summary>
    public static string Serialize(BounceCacheManifest m)
    {
        var inv = CultureInfo.InvariantCulture;
        var text = new StringBuilder();
        text.Append("format=").Append(m.FormatVersion.ToString(inv)).Append('\n');
        text.Append("sampleRate=").Append(m.SampleRate.ToString(inv)).Append('\n');
        text.Append("barFrames=").Append(m.BarFrames.ToString(inv)).Append('\n');
        text.Append("contentHash=").Append(m.ContentHash.ToString(inv)).Append('\n');
        text.Append("validThroughBar=").Append(m.ValidThroughBar.ToString(inv)).Append('\n');
        return text.ToString();
    }

    /// <summary>The manifest a text holds; false when a field is missing or unreadable.</summary>
    public static bool TryParse(string text, out BounceCacheManifest manifest)
    {
        manifest = new BounceCacheManifest();
        var fields = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = line.IndexOf('=');
            if (eq <= 0 || !long.TryParse(line[(eq + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) return false;
            fields[line[..eq]] = value;
        }
        if (!fields.TryGetValue("format", out var format) || !fields.TryGetValue("sampleRate", out var rate)
            || !fields.TryGetValue("barFrames", out var bar) || !fields.TryGetValue("contentHash", out var hash)
            || !fields.TryGetValue("validThroughBar", out var valid))
            return false;
        manifest = new BounceCacheManifest
        {
            FormatVersion = (int)format, SampleRate = (int)rate, BarFrames = (int)bar, ContentHash = hash,
            ValidThroughBar = (int)Math.Max(0, valid),
        };
        return true;
    }
}

/// <summary>When a bounce worker lets its renderer go.</summary>
public static class BounceRendererRelease
{
    /// <summary>
    /// True once the cache has been complete for <paramref name="idleMs"/> and the last edit (if any) is at least
    /// <paramref name="holdAfterEditMs"/> old: edits come in runs, and a run keeps the renderer warm.
    /// </summary>
    public static bool ShouldRelease(long nowMs, long completeSinceMs, long? lastEditMs, long idleMs, long holdAfterEditMs) =>
        nowMs - completeSinceMs >= idleMs && (lastEditMs is not { } edit || nowMs - edit >= holdAfterEditMs);
}
