namespace RalriTor;

/// <summary>
/// The editor currently shown in the main content area.
/// </summary>
public enum StudioEditor
{
    /// <summary>The MIDI piano roll (SongEditor) — the default.</summary>
    PianoRoll,
    /// <summary>The unified WaveEditor's picker mode (clip/pack browser, no waveform render).</summary>
    WavePicker,
    /// <summary>The unified WaveEditor's drum-lane mode (one drum pad selected).</summary>
    DrumLanes,
    /// <summary>
    /// PianoRoll, as value 0, is default(StudioEditor). New entries go last to keep earlier values
    /// stable.
    /// </summary>
    ModuleEditor,
    ModulePanel,
    PanelEditor,
}
