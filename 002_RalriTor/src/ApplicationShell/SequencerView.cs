/*
 * Builds the Sequencer window's menu bar and works out its row geometry: tree depth and hidden
 * flags per row, row heights fitted to the viewport, and row tops that include expanded TFX and
 * automation lanes. RebuildRowTreeCache fills the depth and hidden arrays that RowHeightOf,
 * RowIsHidden and the lane indent read. BuildRowLayout therefore calls it before summing heights
 * into rowTop, which RowScreenTop, RowBandHeight and RowAtY then index. Selection and
 * hoist-overlap bands are pooled rectangles on the body panel, placed from the same row tops and
 * bar geometry. Pool entries that are not needed are shrunk to zero size rather than removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GustUI;
using GustUI.Elements;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Services;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace RalriTor;

/// The Sequencer window - the studio's home screen. Columns are bars, rows are channels.
public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
{
    /// T1 tree: per-row depth (children nest under their parent, child names prefixed).
    private int RowDepthOf(int row) => rowDepth != null && row >= 0 && row < rowDepth.Length ? rowDepth[row] : 0;
    /// Left inset inside a row that holds a channel band: eight pixels per nesting level.
    private int RowContentLeft(int row) => RowDepthOf(row) * 8;

    /// Left inset of a channel's lanes: its row's content inset, kept inside the gutter.
    private int LaneIndentOf(Guid channelId)
    {
        // A negative row means the channel has no row, so its lanes get no indent.
        int row = RowOfChannel(channelId);
        if (row < 0) return 0;
        // The inset is capped so that at least 48 pixels of the gutter stay free. For example,
        // depth 3 asks for 24 pixels, but with GutterWidth 60 the cap is 12, so 12 is used. A
        // gutter narrower than 48 caps the inset at 0.
        return System.Math.Clamp(RowContentLeft(row), 0, System.Math.Max(0, GutterWidth - 48));
    }

    /// The menu bar: File, Edit, Markers, View and Help.
    public List<MenuItemModel> MenuSections()
    {
        // Save and Save as share the S key: Control alone passes false to MenuSaveProject, and
        // Control+Shift passes true. EnabledWhen lambdas are held by the item rather than run
        // here, so they can follow whichever song is loaded. The entries with empty text and no
        // icon sit between groups of items.
        var fileItems = new List<MenuItemModel>
        {
            new MenuItemModel { Text = "New project...", Icon = UIFont.Icon(UIFont.Symbol.NewWindow), SubItems = NewProjectMenu.Items(studioGame, false) },
            new MenuItemModel { Text = "Open", Icon = UIFont.Icon(UIFont.Symbol.OpenFile), Action = _ => studioGame?.MenuOpenProject() },
            new MenuItemModel { Text = "Import", Icon = UIFont.Icon(UIFont.Symbol.Import), SubItems = ImportMenuItems() },
            new MenuItemModel
            {
                Text = "Save",
                Icon = UIFont.Icon(UIFont.Symbol.Save),
                Shortcut = new InputManager.KeyboardShortcut(Keys.S, new[] { InputManager.KeyboardModifiers.Control }),
                Action = _ => studioGame?.MenuSaveProject(false)
            },
            new MenuItemModel
            {
                Text = "Save as",
                Icon = UIFont.Icon(UIFont.Symbol.SaveLocal),
                Shortcut = new InputManager.KeyboardShortcut(Keys.S, new[] { InputManager.KeyboardModifiers.Control, InputManager.KeyboardModifiers.Shift }),
                Action = _ => studioGame?.MenuSaveProject(true)
            },
            new MenuItemModel { Text = "Song settings...", Icon = UIFont.Icon(UIFont.Symbol.MusicInfo), Action = _ => SongSettingsModal.Show(window, studioGame) },
            new MenuItemModel
            {
                Text = "Content packs",
                Icon = UIFont.Icon(UIFont.Symbol.Library),
                SubItems = new List<MenuItemModel>
                {
                    new MenuItemModel { Text = "Manage content packs...", Icon = UIFont.Icon(UIFont.Symbol.Library), Action = _ => ContentPackManagerModal.Show(window, model?.Song) },
                    new MenuItemModel { Text = "", Icon = null },
                    new MenuItemModel { Text = "Import content pack...", Icon = UIFont.Icon(UIFont.Symbol.Download), Action = _ => BeginContentPackPick() },
                    new MenuItemModel { Text = "Publish content pack...", Icon = UIFont.Icon(UIFont.Symbol.Upload), Action = _ => BeginContentPackPublishPick() }
                }
            },
            new MenuItemModel
            {
                Text = "Loop pack...",
                Icon = UIFont.Icon(UIFont.Symbol.Upload),
                EnabledWhen = () => model?.Song?.PackSource != null,
                Action = _ => ShowLoopPackWizard()
            },
            new MenuItemModel { Text = "Store...", Icon = UIFont.Icon(UIFont.Symbol.Shop), Action = _ => PackStoreView.Show(window) },
            new MenuItemModel { Text = "Licences...", Icon = UIFont.Icon(UIFont.Symbol.MusicInfo), Action = _ => SongLicencesModal.Show(window) },
            new MenuItemModel { Text = "Share...", Icon = UIFont.Icon(UIFont.Symbol.Save), Action = _ => SharePicker.Show(window) },
            new MenuItemModel
            {
                Text = "Export",
                Icon = UIFont.Icon(UIFont.Symbol.Upload),
                SubItems = new List<MenuItemModel>
                {
                    new MenuItemModel { Text = "Song as MIDI file...", Icon = UIFont.Icon(UIFont.Symbol.Keyboard), Action = _ => MidiExportCommand.ExportSong(model?.Song) },
                    new MenuItemModel { Text = "Song as audio (MP3, FLAC, Ogg, WAV)...", Icon = UIFont.Icon(UIFont.Symbol.Audio), Action = _ => SharePicker.Show(window) },
                    new MenuItemModel
                    {
                        Text = "Song as selbevex project (.ezproj)...",
                        Icon = UIFont.Icon(UIFont.Symbol.Save),
                        EnabledWhen = () => model?.Song != null,
                        Action = _ => studioGame?.MenuExportProjectCopy()
                    }
                }
            },
            new MenuItemModel
            {
                Text = "Measure loudness...",
                Icon = UIFont.Icon(UIFont.Symbol.Volume),
                EnabledWhen = () => model?.Song != null,
                Action = _ => LoudnessReportModal.Show(window, model?.Song)
            },
            BuddiesModal.MenuItem(window),
            new MenuItemModel { Text = "", Icon = null },
            PreferencesModal.MenuItem(window, studioGame)
        };

        // Toggle stack goes through ToggleStackFromMenu, so it opens or closes regardless of which
        // blocks are selected. The F11 shortcut uses an empty modifier array, meaning no modifier
        // keys.
        var viewItems = new List<MenuItemModel>
        {
            new MenuItemModel { Text = "Toggle stack", Icon = UIFont.Icon(UIFont.Symbol.DockBottom), Action = _ => ToggleStackFromMenu() },
            new MenuItemModel { Text = "Toggle mixer strips", Icon = UIFont.Icon(UIFont.Symbol.Volume), Action = _ => ToggleMixerStrip() },
            new MenuItemModel { Text = "Show wave bank", Icon = UIFont.Icon(UIFont.Symbol.MusicInfo), Action = _ => ShowWaveBank() },
            new MenuItemModel { Text = "Toggle pattern explorer", Icon = UIFont.Icon(UIFont.Symbol.ViewAll), Action = _ => patternExplorer?.Toggle() },
            new MenuItemModel { Text = "Toggle clip editor", Icon = UIFont.Icon(UIFont.Symbol.Edit), Action = _ => clipEditor?.Toggle() },
            new MenuItemModel
            {
                Text = "Full screen",
                Icon = UIFont.Icon(UIFont.Symbol.FullScreen),
                Shortcut = new InputManager.KeyboardShortcut(Keys.F11, System.Array.Empty<InputManager.KeyboardModifiers>()),
                Action = _ => studioGame?.ToggleFullScreen()
            },
            new MenuItemModel { Text = "", Icon = null },
            RalriTorGame.PerfLogItem(),
            RalriTorGame.CpuTelemetryItem()
        };

        // Send feedback is disabled and has no Action. The crash-test entry throws from inside its
        // action so that the crash handling path can be exercised on demand.
        var helpItems = new List<MenuItemModel>
        {
            new MenuItemModel { Text = "About", Icon = UIFont.Icon(UIFont.Symbol.Globe), Action = _ => studioGame?.ShowAbout() },
            new MenuItemModel { Text = "Credits", Icon = UIFont.Icon(UIFont.Symbol.Favorite), Action = _ => CreditsModal.Show(window) },
            new MenuItemModel { Text = "Help", Icon = UIFont.Icon(UIFont.Symbol.Help), Action = _ => HelpModal.Show(window) },
            new MenuItemModel { Text = "Check for updates", Icon = UIFont.Icon(UIFont.Symbol.Download), Action = _ => UpdateCheckModal.Show(window) },
            new MenuItemModel { Text = "Module updates", Icon = UIFont.Icon(UIFont.Symbol.Sync), Action = _ => RalriTor.Data.ModuleUpdateCheck.ShowList(window) },
            new MenuItemModel { Text = "Report a bug", Icon = UIFont.Icon(UIFont.Symbol.Phone), Action = _ => RalriTor.Data.BugReporter.OpenForm("bug") },
            new MenuItemModel { Text = "Request a feature", Icon = UIFont.Icon(UIFont.Symbol.Send), Action = _ => RalriTor.Data.BugReporter.OpenForm("feature") },
            new MenuItemModel { Enabled = false, Text = "Send feedback", Icon = UIFont.Icon(UIFont.Symbol.Send) },
            new MenuItemModel
            {
                Text = "Test crash handler",
                Icon = UIFont.Icon(UIFont.Symbol.Warning),
                Action = _ => throw new InvalidOperationException("Intentional test crash from Help › Test crash handler. This is not a real fault.")
            }
        };

        // The Edit and Markers lists come from their own builders, so they are rebuilt on every
        // call to MenuSections.
        return new List<MenuItemModel>
        {
            new MenuItemModel { Text = "File", Icon = UIFont.Icon(UIFont.Symbol.Save), SubItems = fileItems },
            new MenuItemModel { Text = "Edit", Icon = UIFont.Icon(UIFont.Symbol.Edit), SubItems = EditMenuItems() },
            new MenuItemModel { Text = "Markers", Icon = UIFont.Icon(UIFont.Symbol.Flag), SubItems = MarkersMenu() },
            new MenuItemModel { Text = "View", Icon = UIFont.Icon(UIFont.Symbol.ViewAll), SubItems = viewItems },
            new MenuItemModel { Text = "Help", Icon = UIFont.Icon(UIFont.Symbol.Help), SubItems = helpItems }
        };
    }

    /// Debug relaunch-harness scenarios.
    public void ApplyDebugScenario(string scenario)
    {
        // A scenario name that matches no case has no effect.
        switch (scenario)
        {
            case "stack":
                ToggleStackFromMenu();
                break;
            case "deepzoom":
                // Sets the bar width to 1200 so the view opens heavily zoomed in.
                SetBarWidth(1200f, 0f, 0f);
                break;
            case "play":
                // The check matters because TogglePlay would stop playback that is already
                // running.
                if (!playing)
                    TogglePlay();
                break;
        }
    }

    /// View menu Toggle stack: single deliberate open/close independent of block selection.
    /// Prefers a channel with a non-empty chain, falls back to the first channel if none has one.
    private void ToggleStackFromMenu()
    {
        // Any pending panel open is cancelled before either branch, so it cannot act after this
        // explicit toggle.
        CancelPendingPanelOpen();

        // An open stack is closed whichever channel it belongs to.
        if (OpenStackChannelId.HasValue)
        {
            OpenStackChannelId = null;
            CloseStackPanel();
            return;
        }

        // Takes the first channel whose chain has entries, else the first channel. The result is
        // null when there is no song or no channels.
        var target = model.Song?.Channels.Find(c => c.Chain.Count > 0) ?? model.Song?.Channels.FirstOrDefault();
        if (target == null) { StatusBar.ShowTransient("No channels to show a Stack for"); return; }

        // Storing the id makes the next call take the close branch.
        OpenStackChannelId = target.Id;
        ShowStackFor(target);
    }

    /// Opens the pattern editor for the first selected pattern clip.
    private void OpenPianoRollForSelection()
    {
        // Blocks are scanned in list order, so "first" means first in model.Blocks. The break
        // ensures only one editor opens.
        foreach (var block in model.Blocks)
        {
            if (block.Selected && block.Clip?.PatternId != null)
            {
                OpenPianoRollFor(block);
                break;
            }
        }
    }

    /// Opens the pattern editor for a pattern clip on the channel that owns it.
    private void OpenPianoRollFor(SequencerBlockVm block)
    {
        // Needs the game, a song and a pattern clip. If no channel owns the block, nothing
        // happens.
        if (studioGame == null || model.Song == null || block.Clip?.PatternId == null) return;
        var channel = ChannelOwning(block);
        if (channel == null) return;
        studioGame.OpenPatternEditor(block.Clip.PatternId.Value, channel.Id);
    }

    /// Fit rows to the viewport.
    private int ComputeRowHeight(Vector2 winSize)
    {
        // A non-positive window height skips fitting: viewportHeight and the result are both the
        // default row height.
        if (winSize.Y <= 0) { viewportHeight = DefaultRowHeight; return DefaultRowHeight; }
        // Chrome is the space used by everything other than rows: TimelineTop plus 34, plus one
        // scrollbar thickness when a horizontal scrollbar is needed, plus the mixer strip's
        // laid-out height and 6 when the strip exists. The strip is laid out at least GutterWidth
        // + 200 wide.
        float chrome = TimelineTop + 34 + (HorizontalScrollbarNeeded ? VScrollbarWidth : 0)
            + (mixerStrip != null ? mixerStrip.Layout(System.Math.Max(winSize.X, GutterWidth + 200)).Y + 6 : 0);
        // Clamped at zero so a very short window cannot produce negative space.
        viewportHeight = System.Math.Max(0, winSize.Y - chrome);
        float space = Selbevex.Core.SequencerListMath.RowFitSpace(viewportHeight);

        // Distribute the space across non-custom rows. Custom-height rows keep their pixel value;
        // their space is subtracted from the pool before dividing. countOfType tracks how many rows draw
        // from the pool; customTotal is their combined pixel count.
        int countOfType = 0;
        float customTotal = 0f;
        // Hidden flags are refreshed first so that rows under a collapsed parent do not take a
        // share of the space.
        RebuildRowTreeCache();
        for (int i = 0; i < model.ChannelCount; i++)
        {
            if (RowIsHidden(i)) continue;
            var c = ChannelAt(i);
            System.Guid id = c?.Id ?? System.Guid.Empty;
            // Rows with no channel (empty id) always draw from the shared pool.
            if (id != System.Guid.Empty && ChannelRowHeights.TryGetValue(id, out int custom))
                customTotal += custom;
            else
                countOfType++;
        }

        // When every visible row has a custom height, or no row is visible, there is nothing to
        // divide, so the default is returned.
        if (countOfType == 0) return DefaultRowHeight;
        // The default and minimum row heights are handed to the helper along with the pool, the
        // row count and the custom total.
        return Selbevex.Core.StackMath.ComputeFlexRowHeight(space, countOfType, customTotal, DefaultRowHeight, MinRowHeight);
    }

    /// Effective height for this row - custom override, or the zoomed row height.
    private int RowHeightOf(int row)
    {
        // Hidden rows get zero height, so they take no space in rowTop.
        if (RowIsHidden(row)) return 0; // a child of a collapsed channel band is hidden
        Guid id = ChannelAt(row)?.Id ?? Guid.Empty;
        // Custom heights ignore rowZoom, while other rows scale with it. For example, rowHeight 40
        // at zoom 1.5 gives 60.
        return id != Guid.Empty && ChannelRowHeights.TryGetValue(id, out int h)
            ? h : (int)(rowHeight * rowZoom);
    }

    /// T5: effective height for this automation lane - per-lane override, else the owning channel's.
    private int LaneRowHeightOf(Guid laneId, Guid channelId) =>
        LaneRowHeights.TryGetValue(laneId, out int h) ? h : Selbevex.Core.StackMath.ClampLaneRowHeight(ChannelRowHeightOf(channelId));

    /// Channel height helper - custom override or the zoomed row height.
    private int ChannelRowHeightOf(Guid channelId) =>
        channelId != Guid.Empty && ChannelRowHeights.TryGetValue(channelId, out int h)
            ? h : (int)(rowHeight * rowZoom);

    // Tree cache (rebuild from the tree whenever the layout is rebuilt; depth floors at 0).
    private void RebuildRowTreeCache()
    {
        int n = model.ChannelCount;
        // The arrays are reallocated only when the channel count changes; otherwise the loop
        // overwrites every entry.
        if (rowDepth == null || rowDepth.Length != n) { rowDepth = new int[n]; rowHidden = new bool[n]; }
        int maxDepth = 0;
        for (int i = 0; i < n; i++)
        {
            var ch = ChannelAt(i);
            // A missing channel or song yields depth 0 and a visible row.
            if (ch == null || model.Song == null) { rowDepth[i] = 0; rowHidden[i] = false; continue; }
            rowDepth[i] = Selbevex.Core.ChannelTreeMath.DepthOf(model.Song.Channels, ch);
            bool hidden = false;
            // Only ancestors are checked, so a collapsed channel stays visible itself and only its
            // descendants are hidden.
            foreach (var a in Selbevex.Core.ChannelTreeMath.AncestorsOf(model.Song.Channels, ch))
                if (a.IsCollapsed) { hidden = true; break; }
            rowHidden[i] = hidden;
            // Only visible rows count toward the deepest level that widens the gutter.
            if (!hidden && rowDepth[i] > maxDepth) maxDepth = rowDepth[i];
        }

        // For example, a deepest visible depth of 2 sets the floor to DefaultGutterWidth + 16.
        // This matches the 8 pixels per level used by RowContentLeft.
        gutterWidthFloor = DefaultGutterWidth + maxDepth * 8;
    }

    /// Hidden = the row's channel has a collapsed ancestor (O(depth)).
    private bool RowIsHidden(int row) =>
        rowHidden != null && row >= 0 && row < rowHidden.Length && rowHidden[row];

    /// Row tops in content pixels, including expanded TFX and automation lanes; the last entry is the total height.
    private void BuildRowLayout()
    {
        // The cache is refreshed first because RowHeightOf and RowIsHidden read it.
        RebuildRowTreeCache();
        // The extra entry holds the total content height, which lets RowBandHeight read rowTop[row
        // + 1] even for the last row.
        rowTop = new int[model.ChannelCount + 1];
        int y = 0;
        for (int row = 0; row < model.ChannelCount; row++)
        {
            // A hidden row still gets a top. It equals the next row's top, because its height is
            // zero and its lanes are skipped.
            rowTop[row] = y;
            y += RowHeightOf(row);
            var ch = ChannelAt(row);
            if (ch == null || RowIsHidden(row)) continue;
            if (ExpandedTfxChannelIds.Contains(ch.Id))
            {
                // Each TFX lane is 26 pixels, plus one more 26-pixel row when ShowsAddTfxRow is
                // true. For example, 3 lanes with the add row adds 104.
                y += ch.TfxLanes.Count * 26;
                if (ShowsAddTfxRow(ch)) y += 26;
            }
            if (ExpandedLaneChannelIds.Contains(ch.Id))
            {
                // Automation lanes use per-lane heights, followed by a fixed 26-pixel row.
                foreach (var lane in ch.AutomationLanes)
                    y += LaneRowHeightOf(lane.Id, ch.Id);
                y += 26;
            }
        }
        // The final entry is the full content height, including every expanded lane.
        rowTop[model.ChannelCount] = y;
    }

    /// <summary>
    /// These read rowTop without bounds checks, so BuildRowLayout must have run for the current
    /// channel count.
    /// </summary>
    private int RowTop(int row) => rowTop[row];
    /// <summary>
    /// Subtracting panY turns a content-space top into a viewport-relative top.
    /// </summary>
    private float RowScreenTop(int row) => RowTop(row) - panY;
    /// <summary>
    /// The band height includes expanded lanes under the row, unlike RowHeightOf, which covers the
    /// channel row alone.
    /// </summary>
    private int RowBandHeight(int row) => rowTop[row + 1] - rowTop[row];
    /// Row under a viewport-relative Y (only meaningful while row tops exist).
    private int RowAtY(float relY)
    {
        // Adds the pan back to get a content Y, then returns the first row whose bottom lies below
        // it.
        float abs = relY + panY;
        for (int i = 0; i < model.ChannelCount; i++)
            if (abs < rowTop[i + 1]) return i;
        // A Y below all rows maps to the last row. With no channels the result is 0.
        return System.Math.Max(0, model.ChannelCount - 1);
    }

    /// Tells the user which bars and how many channels the selection covers.
    private void ReportSelection()
    {
        if (selection.IsEmpty) return;
        // A bar is 192 ticks. For example, StartTick 384 and EndTick 600 give startBar 2, endBar
        // ceil(3.125) = 4 and last 3, which reads "Selected bars 2-3".
        int startBar = selection.StartTick / 192;
        int endBar = (int)System.Math.Ceiling(selection.EndTick / 192d);
        int rows = selection.RowCount;
        // The end is exclusive: EndTick 576 gives endBar 3 and last 2, so "Selected bar 2". Max
        // keeps last from falling below startBar.
        int last = System.Math.Max(startBar, endBar - 1);
        StatusBar.ShowTransient((last == startBar ? "Selected bar " + startBar : "Selected bars " + startBar + "-" + last)
            + " on " + rows + " channel" + (rows == 1 ? "" : "s") + " - Delete removes it");
    }

    private void ClearSelection()
    {
        // Returning early skips the loop-range push and redraw when there is nothing to clear.
        if (selection.IsEmpty) return;
        selection = Selbevex.Core.TimeSelection.None;
        // Pushed after the reset so the loop range is rebuilt from the now-empty selection.
        PushLoopRange();
        viewDirty = true;
    }

    /// S2 selection bands: one band per selected row, the blocks around them stay put.
    /// Stable elements with size-zero unused cells keep the tree untouched.
    private void RebindSelectionBands()
    {
        // used counts the bands placed in this pass; the pool entries after it are shrunk below.
        int used = 0;
        // With no selection or a zero bar width, no band is placed and the whole pool is shrunk.
        if (!selection.IsEmpty && barWidth > 0)
        {
            float x0 = BodyXAtTick(selection.StartTick);
            float x1 = BodyXAtTick(selection.EndTick);
            // LastRow is capped at the final row, so rows beyond the channel count are never
            // placed.
            int last = System.Math.Min(selection.LastRow, model.ChannelCount - 1);
            for (int row = selection.FirstRow; row <= last; row++)
            {
                var band = SelectionBand(used++);
                band.ElementTrait<PositionTrait>().Set(new TVVector(x0, RowScreenTop(row)));
                // Width is at least one pixel. Height is the channel row alone, without expanded
                // lanes, and is zero for hidden rows.
                band.ElementTrait<SizeTrait>().Set(new TVVector(System.Math.Max(1, x1 - x0), RowHeightOf(row)));
            }
        }
        // Spare bands are shrunk to zero rather than removed, so the element tree keeps the same
        // children.
        for (int i = used; i < selectionBands.Count; i++)
            selectionBands[i].ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
        // Overlap bands are rebound every time the selection bands are.
        RebindOverlapBands();
    }

    /// S5 hoisting overlap bands: per collapsed hoist row, the per-row overlap span of its
    /// descendant clip stacks (hatched accent-warning).
    private void RebindOverlapBands()
    {
        int used = 0;
        if (model?.Song != null && barWidth > 0)
        {
            for (int i = 0; i < model.ChannelCount; i++)
            {
                // Stops if ChannelCount runs past the song's channel list, so the index stays
                // valid.
                if (i >= model.Song.Channels.Count) break;
                var ch = model.Song.Channels[i];
                // Only collapsed channels that hoist descendant clips get overlap bands.
                if (!ch.HoistsDescendantClips || !ch.IsCollapsed) continue;
                foreach (var span in Selbevex.Core.HoistMath.OverlapsIn(model.Song.Channels, ch))
                {
                    float x0 = BodyXAtTick(span.StartTick), x1 = BodyXAtTick(span.EndTick);
                    // Spans entirely left or right of the visible body are skipped and use no pool
                    // entry.
                    if (x1 <= 0 || x0 >= bodyWidth) continue;
                    var band = OverlapBand(used++);
                    band.ElementTrait<PositionTrait>().Set(new TVVector(x0, RowScreenTop(i)));
                    // Uses RowBandHeight, so the band also covers the row's expanded lanes, unlike
                    // selection bands.
                    band.ElementTrait<SizeTrait>().Set(new TVVector(System.Math.Max(1, x1 - x0), RowBandHeight(i)));
                }
            }
        }
        // As with selection bands, unused overlap bands are zero-sized instead of detached.
        for (int i = used; i < overlapBands.Count; i++)
            overlapBands[i].ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
    }

    private FilledRectangleElement OverlapBand(int index)
    {
        // Callers pass indices in sequence (used++), so this loop adds at most one band per call.
        while (overlapBands.Count <= index)
        {
            var band = new FilledRectangleElement(0, 0, 0, 0,
                (TVFill)new TVFillHatch(() => StaticResources.Theme.AccentWarning * 0.38f, 9f, 3f), 0, null);
            // Placed at depth 999997, one below the selection bands' 999998.
            band.Depth = 999997;
            bodyPanel.AddChild(band, "overlap-band-" + index);
            overlapBands.Add(band);
        }
        return overlapBands[index];
    }

    /// Slow cross-fade of the in-place selection fill.
    private static float SelectionAlpha()
    {
        // Elapsed time divided by the period, times 2π, gives one full sine cycle every
        // SelectionBreatheSeconds.
        double p = selectionBreatheClock.Elapsed.TotalSeconds / SelectionBreatheSeconds * System.Math.PI * 2.0;
        // Alpha swings between SelectionAlphaBase minus SelectionAlphaSwing and base plus swing.
        // The static clock keeps all bands in phase.
        return SelectionAlphaBase + SelectionAlphaSwing * (float)System.Math.Sin(p);
    }

    private FilledRectangleElement SelectionBand(int index)
    {
        while (selectionBands.Count <= index)
        {
            var band = new FilledRectangleElement(0, 0, 0, 0,
                (TVFill)new TVFillSolidColor(() => StaticResources.Theme.AccentSelection * SelectionAlpha()), 0, null);
            band.Depth = 999998;
            bodyPanel.AddChild(band, "selection-band-" + index);
            // The index in the child name keeps each pooled band's name distinct.
            selectionBands.Add(band);
        }
        return selectionBands[index];
    }

}
