/*
 * Answers the control plane's requests about the open song. Most requests go straight to the live
 * sequencer, and each one answers "no song open" when there is no sequencer. The rest look up a
 * channel and a device in the repository's song and open the module builder, a panel or the preset
 * browser for it. A null string means the request succeeded, and any other string is the error
 * text to send back; the async requests carry the same error in their result tuple.
 */
using System.Text.Json;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// What the control plane asks of the open song's screens. Each answers the sequencer's own
/// control surface, or "no song open" when there is none.
/// </summary>
public partial class RalriTorGame
{
    /// <summary>
    /// The error text shared by every request that finds no sequencer or no song.
    /// </summary>
    private const string NoSong = "no song open";

    /// <summary>Where the song's playhead is, in bars from 0; null while no sequencer is showing.</summary>
    public double? SongPlayheadBarsForControl => LiveSequencer?.PlayheadBars;

    public void SeekSongForControl(double bar) => LiveSequencer?.SeekToBars(bar);

    /// <summary>
    /// The sequencer reports success as a bool, which this turns into null on success or "no such
    /// area" when it refuses.
    /// </summary>
    public string SelectAreaForControl(int startBar, int endBar, int firstRow, int lastRow)
        => LiveSequencer == null ? NoSong
            : LiveSequencer.SelectAreaForControl(startBar, endBar, firstRow, lastRow) ? null : "no such area";

    /// <summary>
    /// With no sequencer this answers an empty string, not NoSong.
    /// </summary>
    public string SelectionForControl() => LiveSequencer?.SelectionForControl() ?? "";

    public string RunClipboardOpForControl(string op) => LiveSequencer == null ? NoSong : LiveSequencer.RunClipboardOpForControl(op);

    public string AskMixedGlueForControl(string clips) => LiveSequencer == null ? NoSong : LiveSequencer.AskMixedGlueForControl(clips);

    /// <summary>
    /// With no sequencer, an already finished Task carries the error and a null Json, so callers
    /// await the same way either way.
    /// </summary>
    public Task<(string Error, string Json)> GlueForControl(string op, string clips, bool asSample)
        => LiveSequencer == null ? Task.FromResult<(string, string)>((NoSong, null)) : LiveSequencer.GlueForControlAsync(op, clips, asSample);

    public Task<(string Error, string Json)> CuesToPadsForControl(string clip)
        => LiveSequencer == null ? Task.FromResult<(string, string)>((NoSong, null)) : LiveSequencer.CuesToPadsForControlAsync(clip);

    public string SelectLanePointsForControl(int row, int lane, double fromBeats, double toBeats)
        => LiveSequencer == null ? NoSong : LiveSequencer.SelectLanePointsForControl(row, lane, fromBeats, toBeats);

    public string RunAutomationClipboardOpForControl(string op, int row, int lane, double atBeats)
        => LiveSequencer == null ? NoSong : LiveSequencer.RunAutomationClipboardOpForControl(op, row, lane, atBeats);

    public string AutomationClipboardForControl() => LiveSequencer?.AutomationClipboardForControl() ?? NoSong;

    public string LanePointsForControl(int row, int lane) => LiveSequencer?.LanePointsForControl(row, lane) ?? NoSong;

    /// <summary>
    /// The out error must be set on every path. When a sequencer exists, its own call overwrites
    /// the null set here. With none, the return is null and the error is NoSong.
    /// </summary>
    public string ClipEditorForControl(string op, string clipId, out string error)
    {
        error = LiveSequencer == null ? NoSong : null;
        return LiveSequencer?.ClipEditorForControl(op, clipId, out error);
    }

    public string ClipEditorForControl(string op, string clipId, JsonElement body, out string error)
    {
        error = LiveSequencer == null ? NoSong : null;
        return LiveSequencer?.ClipEditorForControl(op, clipId, body, out error);
    }

    /// <summary>Starts or stops recording the armed channels, as the record button does.</summary>
    public bool ToggleRecordForControl()
    {
        // False means no sequencer was there, so recording was left as it was.
        if (LiveSequencer == null) return false;
        LiveSequencer.ToggleRecordFromOutside();
        return true;
    }

    /// <summary>Shows one tab of the pattern explorer.</summary>
    public string ShowExplorerTabForControl(string tab)
    {
        if (LiveSequencer == null) return NoSong;
        // An unknown tab name gets an error that lists the sequencer's tab names, joined with ",
        // ".
        return LiveSequencer.ShowExplorerTab(tab) ? null
            : "no explorer tab called \"" + tab + "\" (tabs: " + string.Join(", ", LiveSequencer.ExplorerTabNames) + ")";
    }

    /// <summary>Finds a channel by name or id and a device on it by module name; the error when there is none.</summary>
    private string FindDevice(string module, string channelName, out Channel channel, out ChainDevice device)
    {
        // The outs start as null, so a caller that gets an error never holds a stale channel or
        // device.
        channel = null;
        device = null;
        var song = SongRepository.Song;
        if (song == null) return NoSong;
        // With no channel name, this takes the first channel whose chain holds a device matching
        // the module. Otherwise the name must equal the channel's id as a string, or its Name or
        // CustomName ignoring case. For example, "bass" matches a channel named "Bass".
        channel = string.IsNullOrEmpty(channelName)
            ? song.Channels.FirstOrDefault(c => c.Chain.Any(d => Matches(d, module, song)))
            : song.Channels.FirstOrDefault(c => c.Id.ToString() == channelName
                || string.Equals(c.Name, channelName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.CustomName, channelName, StringComparison.OrdinalIgnoreCase));
        if (channel == null) return "no channel \"" + channelName + "\" in the open song";
        // An empty module name takes the first device in the chain, or null if the chain is empty.
        var found = string.IsNullOrEmpty(module) ? channel.Chain.FirstOrDefault()
            : channel.Chain.FirstOrDefault(d => Matches(d, module, song));
        device = found;
        return device == null ? "no device \"" + module + "\" on \"" + channel.Name + "\"" : null;
    }

    /// <summary>
    /// A device matches on its own Name or on the registry's display name for it, both compared
    /// ignoring case.
    /// </summary>
    private static bool Matches(ChainDevice device, string module, Song song)
        => string.Equals(device.Name, module, StringComparison.OrdinalIgnoreCase)
            || string.Equals(ModuleRegistry.DeviceDisplayName(device, song.ModuleDefinitions), module, StringComparison.OrdinalIgnoreCase);

    public string OpenModuleEditorForControl(string module, string channel)
    {
        string error = FindDevice(module, channel, out var ch, out var device);
        if (error != null) return error;
        OpenModuleEditor(ch.Id, device.Id);
        return null;
    }

    /// <summary>The panel of the first device in the song that has one.</summary>
    public string OpenFirstModuleUiForControl()
    {
        // Channels are walked in song order and devices in chain order. The first device with a
        // shown layout gets its panel opened, and the search stops there.
        var song = SongRepository.Song;
        if (song == null) return NoSong;
        foreach (var channel in song.Channels)
            foreach (var device in channel.Chain)
                if (ModuleUiLibrary.ShownLayoutFor(device) != null)
                {
                    OpenModuleUi(channel.Id, device.Id);
                    return null;
                }
        return "no device in the open song has a panel";
    }

    /// <summary>The panel of a factory module, on the named channel or the first channel that has it.</summary>
    public string OpenFactoryModuleUiForControl(string module, string channel)
    {
        string error = FindDevice(module, channel, out var ch, out var device);
        if (error != null) return error;
        // The device exists but has no shown layout, so no panel opens.
        if (ModuleUiLibrary.ShownLayoutFor(device) == null) return "\"" + module + "\" has no panel";
        OpenModuleUi(ch.Id, device.Id);
        return null;
    }

    /// <summary>The preset browser for a device.</summary>
    public string OpenPresetBrowserForControl(string module, string channel)
    {
        string error = FindDevice(module, channel, out var ch, out var device);
        if (error != null) return error;
        // The modal gets the repository's song and current history along with the found channel
        // and device.
        PresetBrowserModal.Open(window, SongRepository.Song, ch, device, SongRepository.CurrentHistory);
        return null;
    }
}
