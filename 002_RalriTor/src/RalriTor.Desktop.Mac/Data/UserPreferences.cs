using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The user's own defaults — the things the Preferences screen owns.
/// Every value is read and written through <see cref="BrowserStore"/>,
/// which goes to <see cref="DesktopStore"/>.
/// </summary>
public static class UserPreferences
{
    /// <summary>
    /// These key strings are what is persisted. Renaming one orphans the value users already have
    /// stored.
    /// </summary>
    private const string DpiScaleKey = "selbevex.prefs.dpiScale";
    /// <summary>
    /// Cursor size, free from <see cref="MinCursorScale"/> to
    /// <see cref="MaxCursorScale"/>, like <see cref="DpiScaleKey"/>.
    /// </summary>
    private const string CursorScaleKey = "selbevex.prefs.cursorScale";
    private const string PreferencesWindowSizeKey = "selbevex.prefs.preferencesWindowSize";
    private const string PeakBrightWaveformKey = "selbevex.prefs.peakBrightWaveform";
    private const string PronouncedPeaksKey = "selbevex.prefs.pronouncedPeaks";
    private const string CompactChannelsKey = "selbevex.prefs.compactChannels";
    private const string StraightModuleWiresKey = "selbevex.prefs.straightModuleWires";
    private const string ModuleCleanUpMethodKey = "selbevex.prefs.moduleCleanUpMethod";
    private const string ShowNowPlayingToastKey = "selbevex.prefs.showNowPlayingToast";
    private const string PlayInTimeKey = "selbevex.prefs.playInTime";
    private const string PlayInTimeLengthKey = "selbevex.prefs.playInTimeLength";
    private const string SamplesTileViewKey = "selbevex.prefs.samplesTileView";
    private const string ShowNowPlayingVisKey = "selbevex.prefs.showNowPlayingVis";
    private const string HideChannelHeadersWhilePlayingKey = "selbevex.prefs.hideChannelHeadersWhilePlaying";
    private const string ReopenLastSongKey = "selbevex.prefs.reopenLastSong";
    private const string FullScreenKey = "selbevex.prefs.fullScreen";
    private const string ChromaKeyPlaybackKey = "selbevex.prefs.chromaKeyPlayback";
    private const string VisEffectKey = "selbevex.prefs.visEffect";
    private const string OpenStackOnChannelClickKey = "selbevex.prefs.openStackOnChannelClick";
    private const string OpenExplorerOnChannelClickKey = "selbevex.prefs.openExplorerOnChannelClick";
    private const string WaveformRenderModeKey = "selbevex.prefs.waveformRenderMode";
    private const string WaveformsEnabledKey = "selbevex.prefs.waveformsEnabled";
    private const string ThemeModeKey = "selbevex.prefs.themeMode";
    private const string ShowPipelineCostKey = "selbevex.prefs.showPipelineCost";
    private const string GpuDspEnabledKey = "selbevex.prefs.gpuDspEnabled";
    private const string CompressAudioInMemoryKey = "selbevex.prefs.compressAudioInMemory";
    /// <summary>The version we last ran.</summary>
    private const string LastRunVersionKey = "selbevex.prefs.lastRunVersion";
    private const string MetronomeEnabledKey = "selbevex.prefs.metronomeEnabled";
    private const string MetronomeVolumeKey = "selbevex.prefs.metronomeVolume";
    private const string MetronomeSoundKey = "selbevex.prefs.metronomeSound";
    private const string MetronomeCountInKey = "selbevex.prefs.metronomeCountIn";
    private const string MetronomeOnlyWhileRecordingKey = "selbevex.prefs.metronomeOnlyWhileRecording";
    private const string KeyboardJammingKey = "selbevex.prefs.keyboardJamming";
    private const string RecordingLatencyKey = "selbevex.prefs.recordingLatencyMs";
    private const string NewSongShowDialogKey = "selbevex.prefs.newSongShowDialog";
    private const string NewSongBpmKey = "selbevex.prefs.newSongBpm";
    private const string NewSongBeatsPerBarKey = "selbevex.prefs.newSongBeatsPerBar";
    private const string NewSongBeatUnitKey = "selbevex.prefs.newSongBeatUnit";
    private const string NewSongTimeStretchKey = "selbevex.prefs.newSongTimeStretch";
    /// <summary>
    /// Whether the client reports usage statistics at all. On by default,
    /// with the off position on the Preferences screen.
    /// </summary>
    private const string UsageStatisticsKey = "selbevex.prefs.usageStatistics";
    /// <summary>
    /// The random UUID a client reports under, minted once and persisted.
    /// </summary>
    private const string UsageInstallIdKey = "selbevex.telemetry.installId";
    /// <summary>
    /// The batch of report entries an acknowledged POST has not yet cleared
    /// — the key/value store's only stand-in for a queue table, persisted
    /// so a restart loses nothing.
    /// </summary>
    private const string UsagePendingKey = "selbevex.telemetry.pending";
    /// <summary>
    /// Whether the desktop studio opens maximised rather than restoring the
    /// window placement it was last closed at. On by default.
    /// </summary>
    private const string OpenMaximisedKey = "selbevex.prefs.openMaximised";
    private const string RenderAheadEnabledKey = "selbevex.prefs.renderAheadEnabled";
    private const string ControlApiEnabledKey = "selbevex.prefs.controlApiEnabled";
    private const string VstHostEnabledKey = "selbevex.prefs.vstHostEnabled";
    private const string ControlApiPortKey = "selbevex.prefs.controlApiPort";
    private const string SignInNudgeDismissedKey = "selbevex.prefs.signInNudgeDismissed";
    /// <summary>
    /// Kept apart from cachedOverride because null is a real cached answer ("match the system").
    /// Without the flag, a user with no override would hit the store on every read.
    /// </summary>
    private static bool cacheLoaded;
    private static float? cachedOverride;
    private static float? cachedCursorScale;

    /// <summary>Smallest cursor shown — half the authored size.</summary>
    public const float MinCursorScale = 0.5f;
    /// <summary>Largest cursor shown — double the authored size.</summary>
    public const float MaxCursorScale = 2f;

    /// <summary>
    /// The stored DPI-scale override, or null for "match the system".
    /// Cached on first read.
    /// </summary>
    public static float? DpiScaleOverride
    {
        get
        {
            if (!cacheLoaded)
            {
                string? raw = BrowserStore.Get(DpiScaleKey);
                // Empty, unparsable, zero and negative values all read as null. Invariant culture
                // makes "1.5" parse the same under comma-decimal locales.
                cachedOverride = !string.IsNullOrEmpty(raw)
                                 && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                                 && parsed > 0f
                                    ? parsed
                                    : null;
                cacheLoaded = true;
            }
            return cachedOverride;
        }
        set
        {
            // Null is written as the empty string, which the getter above reads back as null, so
            // clearing the override round-trips.
            BrowserStore.Set(DpiScaleKey, value.HasValue
                                            ? value.Value.ToString(CultureInfo.InvariantCulture)
                                            : "");
            cachedOverride = value;
            cacheLoaded = true;
        }
    }

    /// <summary>
    /// How big the cursor is drawn, between <see cref="MinCursorScale"/> and
    /// <see cref="MaxCursorScale"/>, as a multiplier on the cursors'
    /// authored size.
    /// </summary>
    public static float CursorScale
    {
        get
        {
            // Null means "not loaded yet" here. A loaded scale is never null, so no separate flag
            // is needed, unlike the DPI override.
            if (cachedCursorScale is null)
            {
                string? raw = BrowserStore.Get(CursorScaleKey);
                // An out-of-range value is clamped rather than discarded. A stored "3" reads as 2
                // and "0.1" as 0.5; anything unparsable reads as 1.
                cachedCursorScale = !string.IsNullOrEmpty(raw)
                                    && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                                       ? Math.Clamp(parsed, MinCursorScale, MaxCursorScale)
                                       : 1f;
            }
            return cachedCursorScale.Value;
        }
        set
        {
            float clamped = Math.Clamp(value, MinCursorScale, MaxCursorScale);
            BrowserStore.Set(CursorScaleKey, clamped.ToString(CultureInfo.InvariantCulture));
            cachedCursorScale = clamped;
            // The setter applies the new size at once, so callers need not call ApplyCursorScale
            // themselves.
            ApplyCursorScale();
        }
    }

    /// <summary>
    /// Where the Preferences window was last left, stored as its geometry
    /// string. Empty until it has been opened once.
    /// </summary>
    public static string PreferencesWindowSize
    {
        get => BrowserStore.Get(PreferencesWindowSizeKey);
        set => BrowserStore.Set(PreferencesWindowSizeKey, value ?? "");
    }

    /// <summary>
    /// Push the chosen size into the renderer's cursor manager, as a
    /// multiplier on the authored scale.
    /// </summary>
    public static void ApplyCursorScale()
    {
        // The multiplier stacks on the authored scale. An authored 1.5 with a cursor scale of 2
        // gives 3.
        GustUI.Managers.CursorManager.Scale = GustUI.Managers.CursorManager.AuthoredScale * CursorScale;
    }

    /// <summary>
    /// Push the saved cursor size into the renderer's cursor manager once
    /// the renderer exists.
    /// </summary>
    public static void ApplyStartupOverride()
    {
        ApplyCursorScale();
    }

    /// <summary>
    /// Probed on every access rather than cached — the scale can change at
    /// runtime when the studio moves between displays.
    /// </summary>
    public static float SystemDisplayScale => SystemDpi.GetScale();

    /// <summary>
    /// Whether the waveform's peak buckets are drawn bright. Off by default.
    /// </summary>
    public static bool PeakBrightWaveform
    {
        // Bools that default off compare with "1", so a missing or unknown value reads as off.
        // Bools that default on compare with "0" instead, so anything other than an explicit "0"
        // reads as on.
        get => BrowserStore.Get(PeakBrightWaveformKey) == "1";
        set => BrowserStore.Set(PeakBrightWaveformKey, value ? "1" : "0");
    }

    /// <summary>
    /// Whether peaks are pronounced in the waveform. On by default; a
    /// stored off survives an update.
    /// </summary>
    public static bool PronouncedPeaks
    {
        get
        {
            string? raw = BrowserStore.Get(PronouncedPeaksKey);
            // A missing value reads as on, but a stored value other than "1" reads as off. This is
            // stricter than the != "0" checks used elsewhere.
            return string.IsNullOrEmpty(raw) || raw == "1";
        }
        set => BrowserStore.Set(PronouncedPeaksKey, value ? "1" : "0");
    }

    /// <summary>
    /// On → channels collapse to their name bar. Off by default.
    /// </summary>
    public static bool CompactChannels
    {
        get => BrowserStore.Get(CompactChannelsKey) == "1";
        set => BrowserStore.Set(CompactChannelsKey, value ? "1" : "0");
    }

    /// <summary>
    /// Off → module cables keep their curves; on → they are drawn straight.
    /// </summary>
    public static bool StraightModuleWires
    {
        get => BrowserStore.Get(StraightModuleWiresKey) == "1";
        set => BrowserStore.Set(StraightModuleWiresKey, value ? "1" : "0");
    }

    /// <summary>
    /// What the editor's clean-up button does to a chain.
    /// </summary>
    /// <remarks>
    /// Stored as the enum's ordinal as text; an unrecognised value falls
    /// back to the default rather than guessing.
    /// </remarks>
    public static CleanUpMethod ModuleCleanUpMethod
    {
        get
        {
            string? raw = BrowserStore.Get(ModuleCleanUpMethodKey);
            // Enum.IsDefined rejects ordinals the enum does not declare, so a stray number falls
            // back to RemoveAdders instead of casting to an undefined value.
            return int.TryParse(raw, out int value) && Enum.IsDefined(typeof(CleanUpMethod), value)
                       ? (CleanUpMethod)value
                       : CleanUpMethod.RemoveAdders;
        }
        set => BrowserStore.Set(ModuleCleanUpMethodKey,
                                ((int)value).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Whether previews play in time. Off by default.
    /// </summary>
    public static bool PlayInTime
    {
        get => BrowserStore.Get(PlayInTimeKey) == "1";
        set => BrowserStore.Set(PlayInTimeKey, value ? "1" : "0");
    }

    /// <summary>
    /// On → the Samples browser opens on its tile view rather than the
    /// list. Off by default.
    /// </summary>
    public static bool SamplesTileView
    {
        get => BrowserStore.Get(SamplesTileViewKey) == "1";
        set => BrowserStore.Set(SamplesTileViewKey, value ? "1" : "0");
    }

    /// <summary>
    /// The factor the preview clocks run at when <see cref="PlayInTime"/>
    /// is on, normalised by <see cref="Selbevex.Core.PreviewTiming"/>; 1 when
    /// nothing valid is stored.
    /// </summary>
    public static double PlayInTimeLength
    {
        get
        {
            string? raw = BrowserStore.Get(PlayInTimeLengthKey);
            // An unparsable or missing value becomes 1 before normalising. The setter normalises
            // too, so the store only ever holds a normalised factor.
            return Selbevex.Core.PreviewTiming.NormaliseMultiplier(double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                                                                     ? value
                                                                     : 1d);
        }
        set => BrowserStore.Set(PlayInTimeLengthKey,
                                Selbevex.Core.PreviewTiming.NormaliseMultiplier(value).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Whether the now-playing toast is shown. On by default.
    /// </summary>
    public static bool ShowNowPlayingToast
    {
        get => BrowserStore.Get(ShowNowPlayingToastKey) != "0";
        set => BrowserStore.Set(ShowNowPlayingToastKey, value ? "1" : "0");
    }

    /// <summary>
    /// Whether the now-playing visualisation is shown. On by default.
    /// </summary>
    public static bool ShowNowPlayingVis
    {
        get => BrowserStore.Get(ShowNowPlayingVisKey) != "0";
        set => BrowserStore.Set(ShowNowPlayingVisKey, value ? "1" : "0");
    }

    /// <summary>
    /// Whether the channel headers are hidden while playing. Off by default.
    /// </summary>
    public static bool HideChannelHeadersWhilePlaying
    {
        get => BrowserStore.Get(HideChannelHeadersWhilePlayingKey) == "1";
        set => BrowserStore.Set(HideChannelHeadersWhilePlayingKey, value ? "1" : "0");
    }

    /// <summary>
    /// On → launching reopens the song that was open at the last quit.
    /// Off by default.
    /// </summary>
    public static bool ReopenLastSong
    {
        get => BrowserStore.Get(ReopenLastSongKey) == "1";
        set => BrowserStore.Set(ReopenLastSongKey, value ? "1" : "0");
    }

    /// <summary>
    /// Whether the studio comes up full screen. Off by default.
    /// </summary>
    public static bool FullScreen
    {
        get => BrowserStore.Get(FullScreenKey) == "1";
        set => BrowserStore.Set(FullScreenKey, value ? "1" : "0");
    }

    /// <summary>
    /// The name of the chosen visualisation effect, or empty.
    /// </summary>
    public static string VisEffect
    {
        get => BrowserStore.Get(VisEffectKey) ?? "";
        set => BrowserStore.Set(VisEffectKey, value ?? "");
    }

    /// <summary>
    /// What playback paints when chroma key is on — <c>green</c>,
    /// <c>magenta</c> or <c>viz</c>; anything else is <c>off</c>, the default.
    /// </summary>
    public static string ChromaKeyPlayback
    {
        get
        {
            string? raw = BrowserStore.Get(ChromaKeyPlaybackKey);
            // Only the three paint modes pass. A null, empty or unknown value reads as "off".
            return raw == "green" || raw == "magenta" || raw == "viz"
                       ? raw
                       : "off";
        }
        // The setter applies the same filter, so nothing outside the list is ever written.
        set => BrowserStore.Set(ChromaKeyPlaybackKey,
                                value == "green" || value == "magenta" || value == "viz"
                                    ? value
                                    : "off");
    }

    /// <summary>
    /// Whether a click on a channel opens its module stack. On by default.
    /// </summary>
    public static bool OpenStackOnChannelClick
    {
        get => BrowserStore.Get(OpenStackOnChannelClickKey) != "0";
        set => BrowserStore.Set(OpenStackOnChannelClickKey, value ? "1" : "0");
    }

    /// <summary>
    /// Whether a click on a channel opens the explorer. Off by default.
    /// </summary>
    public static bool OpenExplorerOnChannelClick
    {
        get => BrowserStore.Get(OpenExplorerOnChannelClickKey) == "1";
        set => BrowserStore.Set(OpenExplorerOnChannelClickKey, value ? "1" : "0");
    }

    public static readonly string[] KnownWaveformRenderModes = ["geometrybaked", "geometry"];

    /// <summary>
    /// How the waveform is painted: <c>geometrybaked</c> (the default) or
    /// <c>geometry</c>. A stored value outside that list reads back as the
    /// default.
    /// </summary>
    public static string WaveformRenderMode
    {
        get
        {
            string? raw = BrowserStore.Get(WaveformRenderModeKey);
            // The setter stores any non-null string as given, and this check is what keeps an
            // unknown mode from reaching the renderer.
            return !string.IsNullOrEmpty(raw) && Array.IndexOf(KnownWaveformRenderModes, raw) >= 0
                       ? raw
                       : "geometrybaked";
        }
        set => BrowserStore.Set(WaveformRenderModeKey, value ?? "geometrybaked");
    }

    /// <summary>
    /// Whether channel waveforms draw at all, independent of the render
    /// mode. On by default.
    /// </summary>
    public static bool WaveformsEnabled
    {
        get
        {
            string? raw = BrowserStore.Get(WaveformsEnabledKey);
            return string.IsNullOrEmpty(raw) || raw == "1";
        }
        set => BrowserStore.Set(WaveformsEnabledKey, value ? "1" : "0");
    }

    /// <summary>Whether the pipeline-cost strip is drawn (developer aid).</summary>
    public static bool ShowPipelineCost
    {
        get => BrowserStore.Get(ShowPipelineCostKey) == "1";
        set => BrowserStore.Set(ShowPipelineCostKey, value ? "1" : "0");
    }

    /// <summary>
    /// Whether the transport metronome is on when the studio starts. Off
    /// until chosen.
    /// </summary>
    public static bool MetronomeEnabled
    {
        get => BrowserStore.Get(MetronomeEnabledKey) == "1";
        set => BrowserStore.Set(MetronomeEnabledKey, value ? "1" : "0");
    }

    /// <summary>How loud the metronome is against the song, 0–1.</summary>
    public static float MetronomeVolume
    {
        get
        {
            string? raw = BrowserStore.Get(MetronomeVolumeKey);
            // IsFinite rejects NaN and infinities, which Math.Clamp would pass through unchanged.
            // A missing or bad value reads as 0.7.
            return !string.IsNullOrEmpty(raw)
                   && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                   && float.IsFinite(parsed)
                       ? Math.Clamp(parsed, 0f, 1f)
                       : 0.7f;
        }
        set => BrowserStore.Set(MetronomeVolumeKey, Math.Clamp(value, 0f, 1f).ToString(CultureInfo.InvariantCulture));
    }

    public static readonly string[] KnownMetronomeSounds = ["click", "beep", "wood"];

    /// <summary>Which click the metronome ticks — one of click, beep, wood.</summary>
    public static string MetronomeSound
    {
        get
        {
            string? raw = BrowserStore.Get(MetronomeSoundKey);
            // The first entry, "click", doubles as the default.
            return raw is not null && Array.IndexOf(KnownMetronomeSounds, raw) >= 0
                       ? raw
                       : KnownMetronomeSounds[0];
        }
        // A null or unknown sound makes IndexOf return -1, so the first entry is stored instead.
        set => BrowserStore.Set(MetronomeSoundKey,
                                Array.IndexOf(KnownMetronomeSounds, value) >= 0
                                    ? value
                                    : KnownMetronomeSounds[0]);
    }

    /// <summary>
    /// Bars of click ahead of play or record, 0–2 — 0 counts nothing in.
    /// </summary>
    public static int MetronomeCountInBars
    {
        // A stored "5" reads as 2; an unparsable or missing value reads as 0.
        get => int.TryParse(BrowserStore.Get(MetronomeCountInKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                   ? Math.Clamp(parsed, 0, 2)
                   : 0;
        set => BrowserStore.Set(MetronomeCountInKey, Math.Clamp(value, 0, 2).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Whether keyboard jamming runs at all. On by default.
    /// </summary>
    public static bool KeyboardJamming
    {
        get => BrowserStore.Get(KeyboardJammingKey) != "0";
        set => BrowserStore.Set(KeyboardJammingKey, value ? "1" : "0");
    }

    /// <summary>
    /// Push the jamming toggle into the core's static.
    /// </summary>
    public static void ApplyKeyboardJamming()
    {
        Selbevex.Core.KeyboardJamming.On = KeyboardJamming;
    }

    /// <summary>Whether the metronome plays only while a recording rolls.</summary>
    public static bool MetronomeOnlyWhileRecording
    {
        get => BrowserStore.Get(MetronomeOnlyWhileRecordingKey) == "1";
        set => BrowserStore.Set(MetronomeOnlyWhileRecordingKey, value ? "1" : "0");
    }

    /// <summary>How far either way the latency trim reaches, in milliseconds.</summary>
    public const int MinRecordingLatencyMs = -200;
    public const int MaxRecordingLatencyMs = 500;

    /// <summary>
    /// The cache is filled on first read and then updated only by the setter. A value written to
    /// the store by other means is not seen until restart.
    /// </summary>
    private static int? cachedRecordingLatency;

    /// <summary>
    /// The studio's recording-side latency trim, in milliseconds, clamped
    /// to <see cref="MinRecordingLatencyMs"/>–<see cref="MaxRecordingLatencyMs"/>.
    /// Read back once and cached.
    /// </summary>
    public static int RecordingLatencyMs
    {
        get
        {
            // Zero is a valid cached trim, so the cache is tested for presence rather than for a
            // non-zero value.
            if (cachedRecordingLatency is int latency) return latency;
            var value = int.TryParse(BrowserStore.Get(RecordingLatencyKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                            ? Math.Clamp(parsed, MinRecordingLatencyMs, MaxRecordingLatencyMs)
                            : 0;
            // The assignment both fills the cache and yields the value to return.
            return (cachedRecordingLatency = value).Value;
        }
        set
        {
            var clamped = Math.Clamp(value, MinRecordingLatencyMs, MaxRecordingLatencyMs);
            BrowserStore.Set(RecordingLatencyKey, clamped.ToString(CultureInfo.InvariantCulture));
            cachedRecordingLatency = clamped;
        }
    }

    /// <summary>Push the metronome's saved settings into the live clock.</summary>
    public static void ApplyMetronomePreferences()
    {
        Selbevex.Audio.MetronomeSettings.Enabled = MetronomeEnabled;
        Selbevex.Audio.MetronomeSettings.Volume = MetronomeVolume;
        // An array position is cast to the enum, so reordering KnownMetronomeSounds changes which
        // sound plays. Math.Max turns a -1 miss into the first sound.
        Selbevex.Audio.MetronomeSettings.Sound = (Selbevex.Audio.MetronomeSound)Math.Max(0, Array.IndexOf(KnownMetronomeSounds, MetronomeSound));
        Selbevex.Audio.MetronomeSettings.CountInBars = MetronomeCountInBars;
        Selbevex.Audio.MetronomeSettings.OnlyWhileRecording = MetronomeOnlyWhileRecording;
    }

    /// <summary>
    /// Whether the effect chain may run on the GPU compute path. Off by
    /// default.
    /// </summary>
    public static bool GpuDspEnabled
    {
        get => BrowserStore.Get(GpuDspEnabledKey) == "1";
        set => BrowserStore.Set(GpuDspEnabledKey, value ? "1" : "0");
    }

    /// <summary>
    /// Install the GPU probe, then push the toggle into the audio library's
    /// static.
    /// </summary>
    public static void ApplyGpuDspPreference()
    {
        // The probe is installed before the flag is pushed, and is installed again on every call.
        GpuDspProbe.Install();
        Selbevex.Audio.GpuDsp.PreferenceEnabled = GpuDspEnabled;
    }

    /// <summary>
    /// Whether session audio is held in memory compressed rather than as
    /// raw <c>float</c>s (<see cref="Selbevex.Audio.ChannelAudio"/>). On by
    /// default; off keeps raw floats the whole time.
    /// </summary>
    public static bool CompressAudioInMemory
    {
        get
        {
            string? raw = BrowserStore.Get(CompressAudioInMemoryKey);
            return string.IsNullOrEmpty(raw) || raw == "1";
        }
        set => BrowserStore.Set(CompressAudioInMemoryKey, value ? "1" : "0");
    }

    /// <summary>
    /// Push the toggle into the audio library's static.
    /// </summary>
    public static void ApplyAudioMemoryCompressionPreference()
    {
        Selbevex.Audio.AudioMemoryCompression.PreferenceEnabled = CompressAudioInMemory;
    }

    /// <summary>Whether a New Song dialog asks before a fresh song is made. On by default.</summary>
    public static bool NewSongShowDialog
    {
        get => BrowserStore.Get(NewSongShowDialogKey) != "0";
        set => BrowserStore.Set(NewSongShowDialogKey, value ? "1" : "0");
    }

    /// <summary>The BPM / meter / stretch a new song opens at, and the dialog shows.</summary>
    public static NewSongSettings NewSongDefaults
    {
        get
        {
            var settings = new NewSongSettings();
            // Beats per bar and beat unit are taken only as a pair. If either is missing or
            // unparsable, both keep the NewSongSettings defaults, so a half-stored meter is never
            // mixed with a default.
            if (int.TryParse(BrowserStore.Get(NewSongBpmKey), out int bpm)) settings.Bpm = bpm;
            if (int.TryParse(BrowserStore.Get(NewSongBeatsPerBarKey), out int beats) &&
                int.TryParse(BrowserStore.Get(NewSongBeatUnitKey), out int unit))
            {
                settings.BeatsPerBar = beats;
                settings.BeatUnit = unit;
            }
            string? stretch = BrowserStore.Get(NewSongTimeStretchKey);
            // A missing stretch value keeps the default. Any stored value other than "0" means on.
            if (!string.IsNullOrEmpty(stretch)) settings.TimeStretch = stretch != "0";
            // Every read goes through Sanitised, so out-of-range stored numbers never reach the
            // caller raw.
            return settings.Sanitised();
        }
        set
        {
            // A null value writes the sanitised defaults. All four keys are rewritten together, so
            // the meter pair stays consistent.
            NewSongSettings settings = (value ?? new NewSongSettings()).Sanitised();
            BrowserStore.Set(NewSongBpmKey, settings.Bpm.ToString(CultureInfo.InvariantCulture));
            BrowserStore.Set(NewSongBeatsPerBarKey, settings.BeatsPerBar.ToString(CultureInfo.InvariantCulture));
            BrowserStore.Set(NewSongBeatUnitKey, settings.BeatUnit.ToString(CultureInfo.InvariantCulture));
            BrowserStore.Set(NewSongTimeStretchKey, settings.TimeStretch ? "1" : "0");
        }
    }

    /// <summary>
    /// The version this install last ran, or empty.
    /// </summary>
    public static string LastRunVersion
    {
        get => BrowserStore.Get(LastRunVersionKey) ?? "";
        set => BrowserStore.Set(LastRunVersionKey, value ?? "");
    }

    /// <summary>
    /// Whether the user dismissed the welcome form's sign-in block — see
    /// <see cref="WelcomeSignIn.ParseDismissed"/>.
    /// </summary>
    public static bool SignInNudgeDismissed
    {
        get => WelcomeSignIn.ParseDismissed(BrowserStore.Get(SignInNudgeDismissedKey));
        set => BrowserStore.Set(SignInNudgeDismissedKey, WelcomeSignIn.FormatDismissed(value));
    }

    private const string ModuleUpdateLedgerKey = "selbevex.prefs.moduleUpdateLedger";

    /// <summary>
    /// The stored module-update ledger text. An empty value reads as an
    /// empty ledger.
    /// </summary>
    public static string ModuleUpdateLedger
    {
        get => BrowserStore.Get(ModuleUpdateLedgerKey) ?? "";
        set => BrowserStore.Set(ModuleUpdateLedgerKey, value ?? "");
    }

    /// <summary>Whether the render-ahead pass runs. On by default.</summary>
    public static bool RenderAheadEnabled
    {
        get
        {
            string? raw = BrowserStore.Get(RenderAheadEnabledKey);
            return string.IsNullOrEmpty(raw) || raw == "1";
        }
        set => BrowserStore.Set(RenderAheadEnabledKey, value ? "1" : "0");
    }

    /// <summary>
    /// Whether the studio's localhost control surface runs. Off until
    /// chosen.
    /// </summary>
    public static bool ControlApiEnabled
    {
        get => BrowserStore.Get(ControlApiEnabledKey) == "1";
        set => BrowserStore.Set(ControlApiEnabledKey, value ? "1" : "0");
    }

    /// <summary>
    /// Whether the in-process VST3 host runs. Off until chosen.
    /// </summary>
    public static bool VstHostEnabled
    {
        get => BrowserStore.Get(VstHostEnabledKey) == "1";
        set => BrowserStore.Set(VstHostEnabledKey, value ? "1" : "0");
    }

    /// <summary>
    /// Whether the desktop studio opens maximised or restores the window
    /// placement the last run was closed at. On by default.
    /// </summary>
    public static bool OpenMaximised
    {
        get => BrowserStore.Get(OpenMaximisedKey) != "0";
        set => BrowserStore.Set(OpenMaximisedKey, value ? "1" : "0");
    }

    /// <summary>
    /// Whether this install reports usage statistics. On by default; only
    /// an explicit off position declines.
    /// </summary>
    public static bool UsageStatisticsEnabled
    {
        get => BrowserStore.Get(UsageStatisticsKey) != "0";
        set => BrowserStore.Set(UsageStatisticsKey, value ? "1" : "0");
    }

    /// <summary>
    /// The random UUID this install reports under — minted once
    /// (Guid.NewGuid) and persisted.
    /// </summary>
    public static string UsageInstallId
    {
        get
        {
            // A stored id in any format Guid accepts is returned in "D" form. A missing or
            // unparsable id mints a new one and overwrites the store, so the id changes only when
            // the stored one is unusable.
            if (Guid.TryParse(BrowserStore.Get(UsageInstallIdKey), out Guid existing))
            {
                return existing.ToString("D");
            }
            string minted = Guid.NewGuid().ToString("D");
            BrowserStore.Set(UsageInstallIdKey, minted);
            return minted;
        }
    }

    /// <summary>
    /// The batch of report entries an acknowledged POST has not yet cleared
    /// — a stand-in for a persisted queue table.
    /// </summary>
    public static string UsagePending
    {
        get => BrowserStore.Get(UsagePendingKey) ?? "";
        set => BrowserStore.Set(UsagePendingKey, value ?? "");
    }

    /// <summary>The port the control surface listens on unless another is stored.</summary>
    public const int DefaultControlApiPort = 4599;

    /// <summary>
    /// The local port the control surface listens on; a stored value
    /// outside 1–65535 reads back as <see cref="DefaultControlApiPort"/>.
    /// </summary>
    public static int ControlApiPort
    {
        get
        {
            // The setter stores any integer, and this range check filters it on read. A stored
            // 70000 or 0 reads back as 4599.
            return int.TryParse(BrowserStore.Get(ControlApiPortKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) && parsed is > 0 and <= 65535
                   ? parsed
                   : DefaultControlApiPort;
        }
        set => BrowserStore.Set(ControlApiPortKey, value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Push the two waveform render switches into
    /// <see cref="GustUI.WaveformData"/>.
    /// </summary>
    public static void ApplyWaveformPreferences()
    {
        GustUI.WaveformData.PeakBrightWaveform = PeakBrightWaveform;
        GustUI.WaveformData.PronouncedPeaks = PronouncedPeaks;
    }

    public static readonly string[] KnownThemeModes = ["auto", "dark", "light"];
    public static readonly string[] KnownChromaKeys = ["off", "green", "magenta", "viz"];

    /// <summary>
    /// How the studio picks its theme — <c>auto</c> (the default: follow
    /// the system), <c>dark</c> or <c>light</c>. An unrecognised stored
    /// value reads back as <c>auto</c>.
    /// </summary>
    public static string ThemeMode
    {
        get
        {
            string? raw = BrowserStore.Get(ThemeModeKey);
            // The setter stores any non-null string, so an unknown mode is filtered here and reads
            // as "auto".
            return !string.IsNullOrEmpty(raw) && Array.IndexOf(KnownThemeModes, raw) >= 0
                ? raw
                : "auto";
        }
        set => BrowserStore.Set(ThemeModeKey, value ?? "auto");
    }

    /// <summary>
    /// Whether the macOS appearance is dark, read from the global
    /// <c>AppleInterfaceStyle</c> setting through <c>defaults</c>. The key
    /// exists only in dark mode; if the read itself fails, dark is assumed.
    /// </summary>
    private static bool SystemPrefersDark()
    {
        try
        {
            using System.Diagnostics.Process process = new();
            process.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "defaults",
                Arguments = "read -g AppleInterfaceStyle",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            process.Start();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(1000);
            // When the key is absent (light mode), defaults prints nothing to stdout, so this
            // returns false. Only an exception falls through to the dark default below.
            return output.Contains("dark", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[prefs] could not read the macOS theme: {ex.Message}");
        }
        // Reached only when starting or reading the process threw.
        return true;
    }

    /// <summary>
    /// Push the saved theme mode into the UI theme, resolving <c>auto</c>
    /// from the system appearance.
    /// </summary>
    public static void ApplyThemePreferences()
    {
        string stored = ThemeMode;
        // Anything but "dark" or "light" spawns a defaults process on every call, so each apply
        // re-reads the system appearance.
        bool dark = stored switch
        {
            "dark" => true,
            "light" => false,
            _ => SystemPrefersDark(),
        };
        GustUI.Resources.StaticResources.Theme.SetMode(dark
            ? GustUI.ThemeMode.Dark
            : GustUI.ThemeMode.Light);
    }

    // MIDI prefs: Midi On, disabled devices, bend range and learn map,
    // stored key/value. Midi On defaults to on for native builds and off
    // on the browser build.
    private const string MidiEnabledKey = "selbevex.prefs.midiEnabled";
    private const string MidiDisabledDevicesKey = "selbevex.prefs.midiDisabledDevices";
    private const string MidiBendRangeKey = "selbevex.prefs.midiBendRange";
    private const string MidiLearnKey = "selbevex.prefs.midiLearn";

    public static bool MidiEnabled
    {
        get
        {
            string? raw = BrowserStore.Get(MidiEnabledKey);
            // With nothing stored, MIDI is on everywhere but the browser build. Once a value is
            // stored, only "1" means on.
            return !string.IsNullOrEmpty(raw) ? raw == "1" : !OperatingSystem.IsBrowser();
        }
        set => BrowserStore.Set(MidiEnabledKey, value ? "1" : "0");
    }

    /// <summary>
    /// Devices whose port opening is declined — one device name per line.
    /// </summary>
    public static IReadOnlyCollection<string> MidiDisabledDevices
    {
        get
        {
            string? raw = BrowserStore.Get(MidiDisabledDevicesKey);
            // Blank lines are dropped, so an empty store or a trailing newline yields no empty
            // device name.
            return !string.IsNullOrEmpty(raw)
                       ? raw.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                       : Array.Empty<string>();
        }
        // Duplicates are removed before joining, and a null collection is stored as the empty
        // string, which reads back as an empty list.
        set => BrowserStore.Set(MidiDisabledDevicesKey, string.Join('\n', (value ?? Array.Empty<string>()).Distinct()));
    }

    /// <summary>
    /// Semitones a full pitch bend swings, 1–24 — 2 by default.
    /// </summary>
    public static int MidiBendRange
    {
        // A stored value outside 1–24 reads as 2 rather than being clamped. The setter clamps, so
        // setting 30 stores 24.
        get => int.TryParse(BrowserStore.Get(MidiBendRangeKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                   && parsed is >= 1 and <= 24
               ? parsed
               : 2;
        set => BrowserStore.Set(MidiBendRangeKey, Math.Clamp(value, 1, 24).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The stored CC→destination map.
    /// </summary>
    public static string MidiLearn
    {
        get => BrowserStore.Get(MidiLearnKey) ?? string.Empty;
        set => BrowserStore.Set(MidiLearnKey, value ?? string.Empty);
    }

    /// <summary>
    /// One seam for the preference storage; every value goes through
    /// <see cref="DesktopStore"/>.
    /// </summary>
    private static class BrowserStore
    {
        /// <summary>
        /// Get may return null for a missing key. Most callers above fold that into a default or an
        /// empty string.
        /// </summary>
        public static string? Get(string key) => DesktopStore.Get(key);

        public static void Set(string key, string value) => DesktopStore.Set(key, value);
    }
}
