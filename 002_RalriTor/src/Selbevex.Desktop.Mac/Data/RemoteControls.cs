/*
 * Exposes a fixed table of named settings to the remote path, each entry pairing a getter that
 * wraps the current value as a JsonNode with a setter that reads a JsonElement and then runs that
 * setting's apply or refresh routine. Callers look an entry up by name with Find, read it with
 * GetValue, and change it with SetValue, passing the game instance when one exists. The table is
 * built once, when the class is first touched, and is then shared by every lookup.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selbevex.Audio;
using RalriTor;

namespace RalriTor.Data;

/// <summary>Named access to the settings worth exposing for remote interrogation/change.
/// <para>Get/Set live in each entry so the remote path keeps each setting's side effects
/// (metronome sounds, theme repaint, sequencer refresh) instead of writing the raw static.</para></summary>
public static class ControlSettings
{
    /// <summary>
    /// One remote-visible setting. Type is a free-text tag ("bool", "int", "float" or "string") for
    /// callers. Nothing here checks it against the JSON value kind, so a mismatched value surfaces
    /// as the exception thrown by the JsonElement Get* call inside SetValue.
    /// </summary>
    public sealed class SettingDescriptor
    {
        /// <summary>
        /// Name is compared case-insensitively by Find, so "ThemeMode" and "themeMode" reach the
        /// same entry.
        /// </summary>
        public string Name, Type;
        /// <summary>
        /// Runs on every read, so it always reflects the current static value rather than a
        /// snapshot taken when the table was built. Most entries return the value's own JSON type;
        /// dpiScale instead returns either a number or the string "auto".
        /// </summary>
        public Func<JsonNode> GetValue;
        /// <summary>
        /// The game argument may be null. Entries that refresh UI go through g?., so with null they
        /// still store the value and run the UserPreferences apply step, but skip the button or
        /// sequencer refresh. Entries written as (v, _) ignore the argument entirely.
        /// </summary>
        public Action<JsonElement, RalriTorGame> SetValue;   // applies, with side effects
        /// <summary>
        /// Holds the same array instance as the UserPreferences Known* field it was assigned from,
        /// not a copy. The setters shown store whatever string GetString returns.
        /// </summary>
        public string[] Choices;   // non-null => enumerated
    }

    /// <summary>
    /// Returns null when no entry matches, including for a null name, since string.Equals against
    /// null is false for every entry. If two entries shared a name, Array.Find would return the
    /// earlier one in All.
    /// </summary>
    public static SettingDescriptor Find(string name) =>
        Array.Find(All, d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Entry order here becomes the order of All and so the order callers see when they enumerate
    /// it. The builder only stores lambdas and the Choices arrays; no preference value is read
    /// until a getter runs.
    /// </summary>
    static SettingDescriptor[] BuildDescriptors() =>
        new List<SettingDescriptor>
        {
            new()
            {
                // Each setter follows one pattern: write the static, then call the routine that
                // makes the change take effect. Example: setting keyboardJamming to true stores
                // true and then calls ApplyKeyboardJamming. Entries with no second call, such as
                // compactChannels, only store the value. dpiScale treats any string as "auto" and
                // stores null, while a number such as 1.5 is stored as 1.5f through GetSingle.
                // gpuDspEnabled writes UserPreferences.GpuDspEnabled but reads back
                // GpuDsp.Enabled, so a read after a write reports the engine's state. The
                // gpuDspSupport setter ignores its input. Both controlApi setters pass the current
                // enabled flag and port to ControlServerBridge.SetEnabled, so changing the port
                // alone re-applies it with the existing enabled state. playInTimeLength is tagged
                // "float" but is read with GetDouble.
                Name = "keyboardJamming", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.KeyboardJamming),
                SetValue = (v, _) => { UserPreferences.KeyboardJamming = v.GetBoolean(); UserPreferences.ApplyKeyboardJamming(); },
            },
            new()
            {
                Name = "metronomeEnabled", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.MetronomeEnabled),
                SetValue = (v, g) => { UserPreferences.MetronomeEnabled = v.GetBoolean(); UserPreferences.ApplyMetronomePreferences(); g?.RefreshMetronomeButton(); },
            },
            new()
            {
                Name = "metronomeOnlyWhileRecording", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.MetronomeOnlyWhileRecording),
                SetValue = (v, _) => { UserPreferences.MetronomeOnlyWhileRecording = v.GetBoolean(); UserPreferences.ApplyMetronomePreferences(); },
            },
            new()
            {
                Name = "recordingLatencyMs", Type = "int",
                GetValue = () => JsonValue.Create(UserPreferences.RecordingLatencyMs),
                SetValue = (v, _) => UserPreferences.RecordingLatencyMs = v.GetInt32(),
            },
            new()
            {
                Name = "metronomeVolume", Type = "float",
                GetValue = () => JsonValue.Create(UserPreferences.MetronomeVolume),
                SetValue = (v, _) => { UserPreferences.MetronomeVolume = v.GetSingle(); UserPreferences.ApplyMetronomePreferences(); },
            },
            // Choices (here and on themeMode / chromaKeyPlayback / waveformRenderMode) make the
            // setting enumerated.
            new()
            {
                Name = "metronomeSound", Type = "string", Choices = UserPreferences.KnownMetronomeSounds,
                GetValue = () => JsonValue.Create(UserPreferences.MetronomeSound),
                SetValue = (v, _) => { UserPreferences.MetronomeSound = v.GetString(); UserPreferences.ApplyMetronomePreferences(); },
            },
            new()
            {
                Name = "metronomeCountIn", Type = "int",
                GetValue = () => JsonValue.Create(UserPreferences.MetronomeCountInBars),
                SetValue = (v, _) => { UserPreferences.MetronomeCountInBars = v.GetInt32(); UserPreferences.ApplyMetronomePreferences(); },
            },
            new()
            {
                Name = "dpiScale", Type = "float",     // a string ("auto") clears the override
                GetValue = () => UserPreferences.DpiScaleOverride is { } d ? JsonValue.Create(d) : JsonValue.Create("auto"),
                SetValue = (v, _) => UserPreferences.DpiScaleOverride = v.ValueKind == JsonValueKind.String ? null : v.GetSingle(),
            },
            new()
            {
                Name = "themeMode", Type = "string", Choices = UserPreferences.KnownThemeModes,
                GetValue = () => JsonValue.Create(UserPreferences.ThemeMode),
                SetValue = (v, _) => { UserPreferences.ThemeMode = v.GetString(); UserPreferences.ApplyThemePreferences(); },
            },
            new()
            {
                Name = "chromaKeyPlayback", Type = "string", Choices = UserPreferences.KnownChromaKeys,
                GetValue = () => JsonValue.Create(UserPreferences.ChromaKeyPlayback),
                SetValue = (v, _) => UserPreferences.ChromaKeyPlayback = v.GetString(),
            },
            new()
            {
                Name = "peakBrightWaveform", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.PeakBrightWaveform),
                SetValue = (v, _) => { UserPreferences.PeakBrightWaveform = v.GetBoolean(); UserPreferences.ApplyWaveformPreferences(); },
            },
            new()
            {
                Name = "pronouncedPeaks", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.PronouncedPeaks),
                SetValue = (v, _) => { UserPreferences.PronouncedPeaks = v.GetBoolean(); UserPreferences.ApplyWaveformPreferences(); },
            },
            new()
            {
                Name = "compactChannels", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.CompactChannels),
                SetValue = (v, _) => UserPreferences.CompactChannels = v.GetBoolean(),
            },
            new()
            {
                Name = "playInTime", Type = "bool",
                GetValue = () => JsonValue.Create(PlayInTime.Enabled),
                SetValue = (v, _) => PlayInTime.Enabled = v.GetBoolean(),
            },
            new()
            {
                Name = "playInTimeLength", Type = "float",
                GetValue = () => JsonValue.Create(PlayInTime.Multiplier),
                SetValue = (v, _) => PlayInTime.Multiplier = v.GetDouble(),
            },
            new()
            {
                Name = "showNowPlayingToast", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.ShowNowPlayingToast),
                SetValue = (v, _) => UserPreferences.ShowNowPlayingToast = v.GetBoolean(),
            },
            new()
            {
                Name = "showNowPlayingVis", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.ShowNowPlayingVis),
                SetValue = (v, _) => UserPreferences.ShowNowPlayingVis = v.GetBoolean(),
            },
            new()
            {
                Name = "openStackOnChannelClick", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.OpenStackOnChannelClick),
                SetValue = (v, _) => UserPreferences.OpenStackOnChannelClick = v.GetBoolean(),
            },
            new()
            {
                Name = "openExplorerOnChannelClick", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.OpenExplorerOnChannelClick),
                SetValue = (v, _) => UserPreferences.OpenExplorerOnChannelClick = v.GetBoolean(),
            },
            new()
            {
                Name = "waveformsEnabled", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.WaveformsEnabled),
                SetValue = (v, g) => { UserPreferences.WaveformsEnabled = v.GetBoolean(); g?.RefreshSequencerPreferences(); },
            },
            new()
            {
                Name = "waveformRenderMode", Type = "string", Choices = UserPreferences.KnownWaveformRenderModes,
                GetValue = () => JsonValue.Create(UserPreferences.WaveformRenderMode),
                SetValue = (v, g) => { UserPreferences.WaveformRenderMode = v.GetString(); g?.RefreshSequencerPreferences(); },
            },
            new()
            {
                Name = "gpuDspEnabled", Type = "bool",
                GetValue = () => JsonValue.Create(GpuDsp.Enabled),
                SetValue = (v, _) => { UserPreferences.GpuDspEnabled = v.GetBoolean(); UserPreferences.ApplyGpuDspPreference(); },
            },
            new()
            {
                // Read-only GPU status: the device name when supported, otherwise the reason.
                Name = "gpuDspSupport", Type = "string",
                GetValue = () => JsonValue.Create(GpuDsp.Support.Supported ? GpuDsp.Support.DeviceName ?? ""
                                                                          : GpuDsp.Support.Reason ?? "unsupported"),
                SetValue = (_, _) => { },
            },
            new()
            {
                Name = "showPipelineCost", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.ShowPipelineCost),
                SetValue = (v, _) => { bool on = v.GetBoolean(); UserPreferences.ShowPipelineCost = on; AudioCostProfiler.ApplyPreference(on); },
            },
            new()
            {
                Name = "usageStatistics", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.UsageStatisticsEnabled),
                SetValue = (v, _) => { UserPreferences.UsageStatisticsEnabled = v.GetBoolean(); UsageTelemetry.SetEnabled(UserPreferences.UsageStatisticsEnabled); },
            },
            new()
            {
                Name = "renderAheadEnabled", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.RenderAheadEnabled),
                SetValue = (v, _) => UserPreferences.RenderAheadEnabled = v.GetBoolean(),
            },
            new()
            {
                Name = "controlApiEnabled", Type = "bool",
                GetValue = () => JsonValue.Create(UserPreferences.ControlApiEnabled),
                SetValue = (v, _) => { UserPreferences.ControlApiEnabled = v.GetBoolean(); ControlServerBridge.SetEnabled(UserPreferences.ControlApiEnabled, UserPreferences.ControlApiPort); },
            },
            new()
            {
                Name = "controlApiPort", Type = "int",
                GetValue = () => JsonValue.Create(UserPreferences.ControlApiPort),
                SetValue = (v, _) => { UserPreferences.ControlApiPort = v.GetInt32(); ControlServerBridge.SetEnabled(UserPreferences.ControlApiEnabled, UserPreferences.ControlApiPort); },
            },
        }.ToArray();

    /// <summary>
    /// Built by a static field initializer, so BuildDescriptors runs once before the first use of
    /// All or Find, and the same descriptor instances are returned on every lookup. The array
    /// itself is public and writable, so replacing an element changes what Find returns afterwards.
    /// </summary>
    public static readonly SettingDescriptor[] All = BuildDescriptors();
}
