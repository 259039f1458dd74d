using System;

namespace RalriTor.Data;

/// <summary>
/// When loading a song may block the UI thread, and when it must go to the loading screen.
///
/// Smaller desktop archives keep the synchronous path, with no screen shown up front. In the
/// browser any song is handed to the loading screen, and elsewhere an archive of two megabytes
/// or more is.
///
/// Kept out of the desktop project so the decisions build and test without the MonoGame
/// content pipeline.
///
/// <para>
/// <b>The label ladder.</b> What the status line says for a stage and its figure is
/// <see cref="SongLoadProgress.Describe"/>, and the bar's fraction is
/// <see cref="SongLoadProgress.FractionFor"/>: Downloading names the byte transfer
/// ("8.4 of 58.8 MB"), GettingPacks / GettingModules / PreparingAudio name a counted pass
/// ("Getting packs — 2 of 3", "… — 3 of 12 samples"), and Reading, Importing and Building
/// are named without counting.
/// </para>
/// </summary>
public static class SongLoadPolicy
{
    /// <summary>How long a load may run before the screen appears.</summary>
    public static readonly TimeSpan AsyncShowDelay = TimeSpan.FromMilliseconds(300);
    /// <summary>The archive size from which a blocking load shows its screen first (browser: always).</summary>
    public const long BlockingShowBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Whether a load that has been running this long should show the loading screen now.
    /// </summary>
    public static bool ShowWhileWaiting(TimeSpan waited)
    {
        // At exactly 300 ms the screen shows.
        return waited >= AsyncShowDelay;
    }

    /// <summary>Whether the screen is shown before a blocking load; false means the load runs without it.</summary>
    /// <param name="songBytes">The song archive's length, or <c>-1</c> if unknown (no screen up front).</param>
    public static bool ShowBeforeBlocking(long songBytes, bool browser)
    {
        // In the browser the screen is shown whatever the size. On the desktop, an unknown size
        // (-1) is below the threshold, so no screen is shown first. The threshold is 2,097,152
        // bytes, so an archive one byte smaller loads without it.
        return browser || songBytes >= BlockingShowBytes;
    }

    /// <summary>
    /// A stage that blocks the UI thread: the legacy import and the build pass always, and
    /// in the browser also reading the song and preparing its audio.
    /// </summary>
    public static bool IsBlocking(SongLoadStage stage, bool browser)
    {
        // Stages not listed here report non-blocking in both hosts: None, Downloading, the checks,
        // and getting packs or modules.
        switch (stage)
        {
            case SongLoadStage.Importing:
            case SongLoadStage.Building:
                return true;
            case SongLoadStage.Reading:
            case SongLoadStage.PreparingAudio:
                return browser;
            default:
                return false;
        }
    }

    /// <summary>
    /// Whether the screen may be canceled at this stage: every stage but the build pass,
    /// and not while idle.
    /// </summary>
    public static bool CanCancel(SongLoadStage stage)
    {
        // None and Building are the only stages that refuse cancel.
        return stage != SongLoadStage.Building && stage != SongLoadStage.None;
    }
}
