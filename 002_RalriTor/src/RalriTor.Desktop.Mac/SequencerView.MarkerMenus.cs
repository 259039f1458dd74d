/*
 * Builds the marker menus, registers the marker keyboard hooks, and exposes control-API entry
 * points for the clip editor, area selection and timeline clipboard, along with layout values for
 * rows, gutter and ruler. MarkersMenu fills the reused markersMenuItems list with fixed actions
 * and records how many there are. RefreshMarkersMenu then replaces everything after those fixed
 * actions with one jump entry per marker from JumpItems. RefreshMarkersMenu does nothing until
 * MarkersMenu has set markersMenuFixedCount. The selection and viewDirty setters carry side
 * effects: they record the last selection with its song, and they mark the content dirty.
 */
using System.Text.Json;
using Selbevex.Core;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace RalriTor;

/// <summary>
/// The sequencer view: channels become rows on a bar timeline, with
/// markers, a channel gutter and scrollbars.
/// </summary>
public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
{
    /// <summary>
    /// Builds the context menu for one marker. Sections get loop and select entries, and plain
    /// markers get an entry that turns them into a section. Empty-text items with no action sit
    /// between the groups.
    /// </summary>
    private List<MenuItemModel> MarkerItems(SongMarker marker)
    {
        var items = new List<MenuItemModel>
        {
            new()
            {
                // The menu is closed before the jump, both here and in the jump list.
                Text = "Go to " + marker.Name,
                Icon = UIFont.Icon(UIFont.Symbol.rewind),
                Action = _ => { CloseMarkerMenu(); JumpToMarker(marker); },
            },
        };

        // IsSection alone decides which middle entries appear.
        if (marker.IsSection)
        {
            items.Add(new MenuItemModel
            {
                Text = "Loop this section",
                Icon = UIFont.Icon(UIFont.Symbol.sync_lock),
                Action = _ => LoopSection(marker),
            });
            items.Add(new MenuItemModel
            {
                Text = "Select this section",
                Icon = UIFont.Icon(UIFont.Symbol.code_selection),
                Action = _ => SelectSection(marker),
            });
        }
        else
        {
            items.Add(new MenuItemModel
            {
                Text = "Make a section to the next marker",
                Icon = UIFont.Icon(UIFont.Symbol.table_add),
                Action = _ => MakeSectionToNext(marker),
            });
        }

        items.Add(new MenuItemModel { Text = "" });
        items.Add(new MenuItemModel
        {
            Text = "Rename...",
            Icon = UIFont.Icon(UIFont.Symbol.edit),
            Action = _ => RenameMarker(marker),
        });
        items.Add(new MenuItemModel
        {
            Text = "Colour...",
            Icon = UIFont.Icon(UIFont.Symbol.palette),
            Action = _ =>
            {
                CloseMarkerMenu();
                // Only the id is captured for the picker callback, which SetMarkerColour later
                // uses to find the marker.
                var id = marker.Id;
                // With no song, the picker starts from opaque mid grey 0xFF808080.
                var current = MarkerSong is null
                    ? 0xFF808080u
                    : SongMarkers.ColourFor(MarkerSong, marker);
                // The mask drops the alpha byte before formatting as six upper-case hex digits.
                // For example, 0xFF3366CC becomes "#3366CC". Invariant culture keeps the text
                // independent of the user's locale.
                ColourPicker.Open(window, "#" + (current & 0x00FFFFFFu)
                    .ToString("X6", System.Globalization.CultureInfo.InvariantCulture),
                    hex =>
                    {
                        // A value that fails to parse leaves the colour unchanged. A parsed value
                        // has its alpha forced to 0xFF, so 0x3366CC is stored as 0xFF3366CC.
                        if (TryParseHex(hex, out var argb))
                            SetMarkerColour(id, 0xFF000000u | argb);
                    });
            },
        });
        // Enabled only when the marker has a non-zero ColorArgb. Reset writes 0, the same value
        // this check treats as having no custom colour.
        items.Add(new MenuItemModel
        {
            Text = "Reset colour",
            Icon = UIFont.Icon(UIFont.Symbol.page_reset),
            Enabled = marker.ColorArgb != 0,
            Action = _ => { CloseMarkerMenu(); SetMarkerColour(marker.Id, 0); },
        });
        items.Add(new MenuItemModel { Text = "" });
        // Sections and markers share one delete action, and only the label differs.
        items.Add(new MenuItemModel
        {
            Text = marker.IsSection ? "Delete section" : "Delete marker",
            Icon = UIFont.Icon(UIFont.Symbol.delete),
            Action = _ => DeleteMarker(marker),
        });
        return items;
    }

    /// <summary>The jump-to entries for every marker, in order.</summary>
    private List<MenuItemModel> JumpItems()
    {
        var items = new List<MenuItemModel>();
        var song = MarkerSong;
        // With no song the list is empty, and RefreshMarkersMenu then shows the disabled "No
        // markers yet" entry.
        if (song is null) return items;
        foreach (var marker in SongMarkers.Ordered(song))
        {
            // target is the value the Action lambda captures for its jump.
            var target = marker;
            // Each entry shows the name and its bar from BarLabel. Sections take the loop icon and
            // plain markers the table icon.
            items.Add(new MenuItemModel
            {
                Text = marker.Name + "  (bar " + BarLabel(marker.Tick) + ")",
                Icon = marker.IsSection
                    ? UIFont.Icon(UIFont.Symbol.sync_lock)
                    : UIFont.Icon(UIFont.Symbol.table_add),
                Action = _ => { CloseMarkerMenu(); JumpToMarker(target); },
            });
        }
        return items;
    }

    /// <summary>The Markers menu: the fixed actions, then a jump-to entry
    /// for every marker and section.</summary>
    private List<MenuItemModel> MarkersMenu()
    {
        // The same list instance is cleared and returned, so later RefreshMarkersMenu calls edit
        // the list the menu already holds.
        markersMenuItems.Clear();
        markersMenuItems.Add(new MenuItemModel
        {
            Text = "Add a marker at the playhead",
            Icon = UIFont.Icon(UIFont.Symbol.table_add),
            Shortcut = new GustUI.Managers.InputManager.KeyboardShortcut(Keys.M),
            EnabledWhen = () => MarkerSong is not null,
            Action = _ => AddMarkerAtPlayhead(),
        });
        markersMenuItems.Add(new MenuItemModel
        {
            Text = "Make a section from the selection",
            Icon = UIFont.Icon(UIFont.Symbol.table_add),
            Shortcut = new GustUI.Managers.InputManager.KeyboardShortcut(
                Keys.M, GustUI.Managers.InputManager.KeyboardModifiers.Shift),
            EnabledWhen = () => MarkerSong is not null && !selection.IsEmpty,
            Action = _ => AddSectionFromSelection(),
        });
        markersMenuItems.Add(new MenuItemModel
        {
            Text = "Next marker",
            Icon = UIFont.Icon(UIFont.Symbol.rewind),
            Shortcut = new GustUI.Managers.InputManager.KeyboardShortcut(Keys.OemCloseBrackets),
            EnabledWhen = () => MarkerSong?.Markers?.Count > 0,
            Action = _ => JumpToNextMarker(),
        });
        markersMenuItems.Add(new MenuItemModel
        {
            Text = "Previous marker",
            Icon = UIFont.Icon(UIFont.Symbol.skip_previous),
            Shortcut = new GustUI.Managers.InputManager.KeyboardShortcut(Keys.OemOpenBrackets),
            EnabledWhen = () => MarkerSong?.Markers?.Count > 0,
            Action = _ => JumpToPreviousMarker(),
        });
        markersMenuItems.Add(new MenuItemModel
        {
            Text = "Loop the section at the playhead",
            Icon = UIFont.Icon(UIFont.Symbol.sync_lock),
            Shortcut = new GustUI.Managers.InputManager.KeyboardShortcut(Keys.L),
            EnabledWhen = HasSectionAtPlayhead,
            Action = _ => LoopSectionAtPlayhead(),
        });
        markersMenuItems.Add(new MenuItemModel { Text = "" });
        // The count includes the trailing separator, so jump entries always go after it.
        markersMenuFixedCount = markersMenuItems.Count;
        RefreshMarkersMenu();
        return markersMenuItems;
    }

    /// <summary>Swaps the jump targets after the fixed actions.</summary>
    private void RefreshMarkersMenu()
    {
        // Zero means MarkersMenu has not run yet, so there is no fixed part to keep.
        if (markersMenuFixedCount == 0) return;
        // Drops the previous jump entries. With six fixed items and nine in the list, the last
        // three go.
        markersMenuItems.RemoveRange(markersMenuFixedCount,
            markersMenuItems.Count - markersMenuFixedCount);
        var jumps = JumpItems();
        if (jumps.Count is 0)
            markersMenuItems.Add(new MenuItemModel { Text = "No markers yet", Enabled = false });
        else
            markersMenuItems.AddRange(jumps);
    }

    /// <summary>
    /// The marker keys, hooked into the window's input tree. The Markers
    /// menu lists the same actions.
    /// </summary>
    private void AddMarkerHooks()
    {
        // M, Shift+M and L are wrapped in JammingShortcuts.Guard. The bracket jumps are registered
        // without a guard.
        AddHook(new GustUI.Managers.InputManager.KeyboardShortcut(Keys.M),
            JammingShortcuts.Guard("M", AddMarkerAtPlayhead),
            "Add a marker at the playhead (on the beat while playing); with keyboard jamming off");
        AddHook(new GustUI.Managers.InputManager.KeyboardShortcut(
                Keys.M, GustUI.Managers.InputManager.KeyboardModifiers.Shift),
            JammingShortcuts.Guard("Shift+M", AddSectionFromSelection),
            "Make the selected bars a named section; with keyboard jamming off");
        AddHook(new GustUI.Managers.InputManager.KeyboardShortcut(Keys.OemCloseBrackets),
            JumpToNextMarker,
            "Jump the playhead to the next marker or section");
        AddHook(new GustUI.Managers.InputManager.KeyboardShortcut(Keys.OemOpenBrackets),
            JumpToPreviousMarker,
            "Jump the playhead to the previous marker or section");
        AddHook(new GustUI.Managers.InputManager.KeyboardShortcut(Keys.L),
            JammingShortcuts.Guard("L", LoopSectionAtPlayhead),
            "Loop the section the playhead is in (it becomes the selection); with keyboard jamming off");
    }

    /// <summary>
    /// The height of the modal minus the height of its content viewport.
    /// </summary>
    private int TimelineTop => (int)(modal.GetSize().Y - modal.ContentViewportSize.Y); // the window's chrome above and below the body

    /// <summary>
    /// A scrollbar that does not exist yet counts as needed, and the vertical one below does the
    /// same.
    /// </summary>
    private bool HorizontalScrollbarNeeded => scrollbar is null || scrollbar.IsNeeded;

    private bool VerticalScrollbarNeeded => vScrollbar is null || vScrollbar.IsNeeded;

    /// <summary>The gutter's width: the manual one, clamped, or the default
    /// grown to the measured floor.</summary>
    private int GutterWidth => GutterWidthIsManual
        ? Math.Clamp(GutterWidthManual, MinGutterWidth, MaxGutterWidth)
        : Math.Max(DefaultGutterWidth, gutterWidthFloor);

    /// <summary>
    /// The widest the manual resize may make the gutter: half the panel,
    /// but never below the minimum.
    /// </summary>
    private int MaxGutterWidth => Math.Max(MinGutterWidth + 1, (int)(panelWidth * 0.5f));

    /// <summary>
    /// For example, the non-compact height with the cost strip shown is 64 + 14 = 78.
    /// </summary>
    private static int DefaultRowHeight =>
        (UserPreferences.CompactChannels ? 48 : 64) + CostStripExtraHeight;

    /// <summary>
    /// For example, the compact minimum without the cost strip is 28.
    /// </summary>
    private static int MinRowHeight =>
        (UserPreferences.CompactChannels ? 28 : 40) + CostStripExtraHeight;

    /// <summary>The extra row height the pipeline cost strip takes when shown.</summary>
    private static int CostStripExtraHeight => UserPreferences.ShowPipelineCost ? 14 : 0;

    /// <summary>The smallest ruler step, in ticks, whose labels are far enough apart.</summary>
    private static int RulerStepTicks(float bw, int ticksPerBar)
    {
        // Example: with bw 96 and 192 ticks per bar, each tick is 0.5 px, so steps of 1, 2 and 4
        // ticks span 0.5, 1 and 2 px.
        var pxPerTick = bw / ticksPerBar;
        // The candidates are three sub-bar steps, then whole bars doubling from 1 to 64 bars. The
        // first candidate wide enough wins.
        int[] steps =
        [
            1, 2, 4, ticksPerBar, ticksPerBar * 2, ticksPerBar * 4, ticksPerBar * 8,
            ticksPerBar * 16, ticksPerBar * 32, ticksPerBar * 64,
        ];
        foreach (var step in steps)
        {
            if (step * pxPerTick >= RulerLabelMinSpacingPx) return step;
        }
        // When even 64 bars is too narrow for the label spacing, the largest step is used anyway.
        return steps[^1];
    }

    /// <summary>
    /// With no explorer, this reports false instead of failing.
    /// </summary>
    public bool ShowExplorerTab(string name) => patternExplorer?.ShowTab(name) ?? false;

    /// <summary>
    /// Passes a default JsonElement as the body for ops that take no arguments.
    /// </summary>
    public string ClipEditorForControl(string op, string clipId, out string? error)
        => ClipEditorForControl(op, clipId, default, out error);

    /// <summary>
    /// Open, close, edit or read the sample-clip editor for the control API.
    ///
    /// <paramref name="op"/> is open, close, edit or state; any other op is
    /// handed to the editor's own control ops. Edit takes the id of a sample
    /// clip in the open song. The reply is always the editor's own state as
    /// JSON.
    /// </summary>
    public string ClipEditorForControl(string op, string clipId, JsonElement body,
                                       out string? error)
    {
        error = null;
        // With no editor, the call returns null and sets the error instead of returning state
        // JSON.
        if (clipEditor is null)
        {
            error = "no song is open, so there is no clip editor";
            return null;
        }
        // A null op is read as "state", and matching ignores case.
        var action = (op ?? "state").ToLowerInvariant();
        switch (action)
        {
            case "open": clipEditor.Open(); break;
            case "close": clipEditor.Close(); break;
            case "state": break;
            case "edit":
                // Succeeds only when the id parses as a Guid, a song is open, and a clip with that
                // id on any channel has a non-null Sample. Any other case gets the error below.
                if (!Guid.TryParse(clipId, out var id) ||
                    model.Song is not { } liveSong ||
                    liveSong.Channels.SelectMany(c => c.Clips)
                        .FirstOrDefault(c => c.Id == id) is not { Sample: not null } target)
                {
                    error = "edit needs \"clip\": the id of a SAMPLE clip in the open song (GET /clips)";
                    return null;
                }
                clipEditor.Edit(target);
                break;
            default:
                // Unknown ops go to the editor. A null reply from ControlOp means it failed, and
                // its error is passed through unchanged.
                if (clipEditor.ControlOp(action, body, out error) is null) return null;
                break;
        }
        // The reply JSON is built by hand. Only the channel name goes through JsonSerializer, so
        // its quotes are escaped. The ids are written between plain quotes, and "sample" holds the
        // editor state only while the editor is open.
        var edited = clipEditor.Edited;
        return "{\"ok\":true,\"open\":" + (clipEditor.IsOpen ? "true" : "false")
             + ",\"clip\":" + (SampleClipEditorPanel.EditedClipId is { } cid ? "\"" + cid + "\"" : "null")
             + ",\"found\":" + (edited is not null ? "true" : "false")
             + ",\"channel\":" + (edited is { } f ? JsonSerializer.Serialize(f.channel.Name) : "null")
             + ",\"marked\":" + (markedClipId is { } mid ? "\"" + mid + "\"" : "null")
             + ",\"sample\":" + (clipEditor.IsOpen ? clipEditor.StateJson() : "null") + "}";
    }

    public bool SelectAreaForControl(int startBar, int endBar, int firstRow, int lastRow)
    {
        // Fails with no song or when the bar range is empty or reversed, for example 8..8.
        if (model.Song is null || endBar <= startBar) return false;
        // Bars become ticks at 192 per bar, so bars 4..8 become ticks 768..1536.
        selection = TimeSelection.FromDrag(startBar * 192, endBar * 192,
            firstRow, lastRow);
        // The new selection also becomes the loop range, is reported, and triggers a repaint.
        PushLoopRange();
        ReportSelection();
        viewDirty = true;
        return true;
    }

    /// <summary>The timeline clipboard ops for the control API. Null when the
    /// op worked; otherwise a plain-text reason.</summary>
    public string RunClipboardOpForControl(string op) => (op ?? "").ToLowerInvariant() switch
    {
        "copy" => CopySelection() ? null : "copy did nothing",
        "cut" => CutSelection(false) ? null : "cut did nothing",
        "cut_collapse" => CutSelection(true) ? null : "cut did nothing",
        "paste" => PasteAtSelection(false) ? null : "paste did nothing",
        "paste_insert" => PasteAtSelection(true) ? null : "paste did nothing",
        "duplicate" => QuickDuplicateSelection() ? null : "duplicate did nothing",
        "clear" => DeleteTimeSelection() ? null : "clear did nothing",
        "insert_bars" => InsertEmptyAtSelection() ? null : "insert did nothing",
        "insert_pattern" => InsertEmptyPatternAtSelection() ? null : "insert did nothing",
        _ => "unknown op; try copy, cut, cut_collapse, paste, paste_insert, duplicate, clear, insert_bars or insert_pattern",
    };

    /// <summary>"startBar..endBar rows firstRow..lastRow", or "none".</summary>
    public string SelectionForControl() => selection.IsEmpty
        ? "none"
        : (selection.StartTick / 192) + ".." + (selection.EndTick / 192)
          + " rows " + selection.FirstRow + ".." + selection.LastRow;

    /// <summary>The tile explorer's tab names, in order (automation reads).</summary>
    public IReadOnlyList<string> ExplorerTabNames => patternExplorer?.TabNames ?? [];

    /// <summary>The wave tint for the current theme.</summary>
    private Color[] waveTint => StaticResources.Theme.Mode == ThemeMode.Light ? waveTintLight! : waveTintDark!;

    /// <summary>
    /// Whether the timeline needs repainting; setting it also marks the
    /// content dirty.
    /// </summary>
    private bool viewDirty
    {
        // Clearing the flag leaves contentDirty as it was.
        get => viewDirtyFlag;
        set { viewDirtyFlag = value; if (value) contentDirty = true; }
    }

    private TimeSelection selection
    {
        get => selectionValue;
        set
        {
            // Each assignment also records the selection and the song that was open at the time,
            // which is null when there is no model or song.
            selectionValue = value;
            LastSelection = value;
            LastSelectionSong = model?.Song;
        }
    }
}
