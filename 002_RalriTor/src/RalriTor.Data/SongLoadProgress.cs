using System;

namespace RalriTor.Data;

/// <summary>
/// Live load-stage progress for a song load: what the loading screen's progress bar and
/// status line read. It is also the one place the stage wording lives.
///
/// Every access takes a brief lock, so a reader always sees one complete (stage, done, total)
/// triple. <see cref="Snapshot"/> is the consistent read.
/// </summary>
public sealed class SongLoadProgress
{
    private readonly object gate = new object();
    private SongLoadStage stage;
    private long done, total;
    /// <summary>
    /// -1 means there is no percent figure. Only GettingPacks reads percent.
    /// </summary>
    private int percent = -1;

    /// <summary>The current stage with its fraction, as one consistent read.</summary>
    public SongLoadSnapshot Snapshot()
    {
        lock (gate)
            return new SongLoadSnapshot(stage, done, total, percent);
    }

    /// <summary>Move to a new stage, with no figure.</summary>
    public void Report(SongLoadStage newStage)
    {
        // Report leaves done and total at 0 and percent at -1.
        Report(newStage, 0, 0);
    }

    /// <summary>Move to a new stage with its fraction.</summary>
    public void Report(SongLoadStage newStage, long newDone, long newTotal, int newPercent = -1)
    {
        lock (gate)
        {
            // Unlike Advance, Report overwrites even when the figure moves backwards.
            stage = newStage;
            done = newDone;
            total = newTotal;
            percent = newPercent;
        }
    }

    /// <summary>
    /// Report forward progress within a stage. Within one stage, a report whose total is
    /// unchanged and whose done moved backwards is dropped, so a stage's fraction only grows.
    /// </summary>
    public void Advance(SongLoadStage inStage, long newDone, long newTotal)
    {
        lock (gate)
        {
            // A report is dropped only when both the stage and the total are unchanged. With
            // Downloading at 50 of 100, a report of 40 of 100 is ignored, but 40 of 120 is taken.
            if (stage == inStage && newTotal == total && newDone < done)
                return;
            stage = inStage;
            done = newDone;
            total = newTotal;
            // Advance clears percent, so a GettingPacks stage reported this way has no fraction.
            percent = -1;
        }
    }

    /// <summary>
    /// The bar's fraction for one stage. Only stages with a real figure have one: a pack
    /// transfer, the download, the module pass and the audio preparation. The other stages
    /// return no fraction, so the screen names them rather than drawing a bar.
    /// </summary>
    internal static float? FractionFor(SongLoadStage stage, long done, long total, int percent)
    {
        switch (stage)
        {
            case SongLoadStage.GettingPacks:
                // Percent is clamped: 150 gives 1.0. A negative percent gives no bar.
                return percent < 0 ? null : Math.Clamp(percent / 100f, 0f, 1f);
            case SongLoadStage.Downloading:
            case SongLoadStage.GettingModules:
            case SongLoadStage.PreparingAudio:
                // An unknown total, or done past total, gives no bar rather than one beyond full.
                // For example, 30 of 120 gives 0.25.
                return total <= 0 || done > total ? null : (done / (float)total);
            default:
                return null;
        }
    }

    /// <summary>The status line's words for a stage and its figure.</summary>
    public static string Describe(SongLoadStage stage, long done, long total)
    {
        switch (stage)
        {
            case SongLoadStage.Downloading:
                // Until bytes arrive, name the transfer rather than showing "0 MB".
                if (done <= 0)
                    return "Downloading…";
                // Without a usable total, only the amount received so far is named.
                return total <= 0 || done > total
                    ? "Downloading — " + Megabytes(done) + " MB"
                    : "Downloading — " + Megabytes(done) + " of " + Megabytes(total) + " MB";
            case SongLoadStage.CheckingLicences:
                return "Checking your pack licences…";
            case SongLoadStage.CheckingModules:
                return "Checking its modules…";
            case SongLoadStage.GettingPacks:
                // A total of 0 or 1 reads as a single pack, with no count.
                return total <= 1 ? "Getting its pack…" : "Getting packs — " + done + " of " + total;
            case SongLoadStage.GettingModules:
                return total <= 1 ? "Getting its module…" : "Getting modules — " + done + " of " + total;
            case SongLoadStage.Reading:
                return "Reading the song…";
            case SongLoadStage.Importing:
                return "Converting the legacy song…";
            case SongLoadStage.PreparingAudio:
                return total <= 0 ? "Preparing audio…" : "Preparing audio — " + done + " of " + total + " samples";
            case SongLoadStage.Building:
                return "Building the timeline…";
            default:
                // None, and any stage not listed, give an empty status line.
                return "";
        }
    }

    internal static string Megabytes(long bytes)
    {
        // Megabytes here are decimal (10^6 bytes) and always use '.' as the separator. For
        // example, 8,400,000 bytes gives "8.4".
        return (bytes / 1_000_000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }
}
