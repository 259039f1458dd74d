/*
 * Builds the sequencer's interface and supplies the channel-adding menus. BuildUi first fills the
 * modal toolbar with transport, view and zoom buttons. It then lays out the timeline: ruler, body,
 * scrollbars and gutter, with one stripe and one gutter row per channel. Last, it hands off to
 * builders for the add-channel row, curves, lane bands, stack and mixer strip. The mixer strip and
 * add-channel row builders kill their previous element before building, so they can be rerun on
 * their own. The template and pack-group menu items produce actions that add channels through
 * editHistory.Do.
 */
using System;
using System.Collections.Generic;
using RalriTor.Data;
using Selbevex.Core;
using Selbevex.Legacy.Packs;
using GustUI.Models;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
{
    /// <summary>
    /// Steps run in order: toolbar, timelinePanel, ruler, body, stripes, then gutter rows. Each
    /// child panel is added to an element that already exists. Stripes read rowStripeFill[r], so
    /// that list needs an entry for every channel.
    /// </summary>
    void BuildUi()
    {
        // Toolbar — a button strip as the modal's toolbar item.
        toolbarButtons = new GustUI.Elements.HorizontalStackElement { Spacing = 4f };
        toolbarButtons.Set<PositionTrait>(new TVVector(10f, 3f));
        modal.AddToolbarItem(toolbarButtons, "toolbar-buttons");

        // The jump buttons discard the returned pair; the play, loop, mini-roll and zoom buttons
        // keep theirs in fields for later updates.
        BuildToolbarButton(GustUI.UIFont.Icon(GustUI.UIFont.Symbol.SkipToStart), "Jump to the start of the selection, or of the song (Home)", JumpToStart, tag: "transport-to-start");
        MetronomeIcon metronomeIcon;
        int peakPair;
        (playButton, playButtonLabel) = BuildToolbarButton(playText.Text, "Play / pause the transport (Space)", TogglePlay, tag: "transport-play");
        BuildToolbarButton(GustUI.UIFont.Icon(GustUI.UIFont.Symbol.SkipToEnd), "Jump to the end of the selection, or of the last pattern (End)", JumpToEnd, tag: "transport-to-end");
        (loopModeButton, loopModeLabel) = BuildToolbarButton(GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Repeat), "Loop", OpenLoopMenu, tag: "transport-loop");
        // Runs only after the line above has assigned loopModeButton and loopModeLabel.
        RefreshLoopModeButton();
        // The metronome button gets a blank text label, which is hidden, and a drawn MetronomeIcon
        // child 16 units in size at offset (5, 3) shows instead.
        var metronome = BuildToolbarButton(" ", "Metronome", ToggleMetronome, tag: "transport-metronome");
        metronomeButton = metronome.Item1;
        metronome.Item2.Visible = false;
        metronomeIcon = new MetronomeIcon(16, MetronomeColor);
        metronomeIcon.Set<PositionTrait>(new TVVector(5f, 3f));
        metronomeButton.AddChild(metronomeIcon, "icon");
        // Called after the icon is attached, so the button starts out showing the current
        // metronome state.
        RefreshMetronomeButton();
        BuildRecordButton();
        // The label colour is a function of KeyboardJamming.On, so it follows the toggle with no
        // refresh call. When off, it sits 45% of the way from SurfacePanel toward BodyText.
        BuildToolbarButton(GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Keyboard), "Keyboard jamming (Ctrl+J). Lit: the letter keys play notes on an open instrument panel, the piano roll or the module builder, and the letter shortcuts (S, M, L) stand aside. Dim: no notes from the letters, and those shortcuts work. MIDI keyboards always play.", ToggleKeyboardJamming, tag: "keyboard-jamming")
            .Item2.ElementTrait<ForegroundColorTrait>().Set(new TVColor(() => KeyboardJamming.On
                ? GustUI.Resources.StaticResources.Theme.AccentSelection
                : Color.Lerp(GustUI.Resources.StaticResources.Theme.SurfacePanel, GustUI.Resources.StaticResources.Theme.BodyText, 0.45f)));

        // These four buttons and the explorer and clip editor panels exist only when there is a
        // Song. Without one, patternExplorer and clipEditor stay unset, which is why the toggle
        // lambdas use ?. on them.
        if (model.Song != null)
        {
            BuildToolbarButton(GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Layers), "Show or hide the stack — the channel's devices, mixer and automation", ToggleStackFromMenu, "toggle-stack");
            patternExplorer = new PatternExplorerPanel(window, model, editHistory, fontMain, fontSmall, ExplorerSelectedChannel)
            {
                DragMoved = HandleExplorerDragMoved,
                DragDropped = HandleExplorerDragDropped,
                PlaceRequested = PlaceOnExplorerChannel,
                SelectedLane = ExplorerSelectedLane,
                SelectedLaneLabel = ExplorerSelectedLaneLabel,
                FileDrop = ExplorerFileDrop(),
            };
            // The explorer is reopened right after construction when preservedExplorerOpen is set.
            if (preservedExplorerOpen) { patternExplorer.Open(); }
            BuildToolbarButton(GustUI.UIFont.Icon(GustUI.UIFont.Symbol.FolderOpen), "Pattern explorer: browse this channel's patterns, the wave bank, and sample packs — drag onto the timeline to place", () => patternExplorer?.Toggle(), "pattern-explorer-toggle");

            clipEditor = new SampleClipEditorPanel(window, model, editHistory, fontSmall, TogglePlay)
            {
                SendCuesToPads = SendCuesToPadsAsync,
                MakeChopKit = CuesToPadsAsync,
            };
            if (preservedClipEditorOpen)
            {
                var im = GustUI.Resources.StaticResources.InputManager;
                // The hook scope is read before Open and passed back to RaiseHookScope afterwards,
                // but only if it was nonzero. A null InputManager gives 0, so no raise is
                // attempted and the ?. guard is not needed on the raise line.
                int before = im?.ActiveHookScope ?? 0;
                clipEditor.Open();
                if (before != 0) { im.RaiseHookScope(before); }
            }
            BuildToolbarButton(GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Heartbeat), "Clip editor: double-click a sample clip to edit its region, pitch, gain and fades", () => clipEditor?.Toggle(), "clip-editor-toggle");

            (miniRollButton, miniRollLabel) = BuildToolbarButton(GustUI.UIFont.Icon(GustUI.UIFont.Symbol.NoteQuarter), "All note pattern blocks: waveform / mini piano-roll note preview (global toggle) — sample patterns always show their waveform", ToggleMiniRoll, tag: "toggle-mini-roll");
            // Runs after miniRollButton and miniRollLabel are assigned on the line above.
            SyncMiniRollButton();
        }
        (horizontalZoomButton, _) = BuildToolbarButton(GustUI.UIFont.Icon(GustUI.UIFont.Symbol.MagnifyingGlass), "Horizontal zoom (or scroll the timeline)", () => ToggleZoomPopover(false), tag: "zoom-horizontal");
        (verticalZoomButton, _) = BuildToolbarButton(GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Minus), "Vertical zoom — row height (or Ctrl+scroll the timeline)", () => ToggleZoomPopover(true), tag: "zoom-vertical");

        // Height covers the ruler, the viewport and, only when a horizontal scrollbar is needed,
        // its thickness (VScrollbarWidth). For example, RulerHeight 24 plus viewportHeight 300
        // gives 324, or 324 + VScrollbarWidth with the scrollbar.
        timelinePanel = new GustUI.Elements.FilledRectangleElement(0, 0, 100, (int)(RulerHeight + viewportHeight + (HorizontalScrollbarNeeded ? VScrollbarWidth : 0f)), new TVFillSolidColor(TimelineBackground));
        modalBody.AddChild(timelinePanel, "sequencer-timeline");

        // Starts at x = GutterWidth so the ruler lines up with the body panel rather than the
        // gutter.
        rulerPanel = new GustUI.Elements.FilledRectangleElement(GutterWidth, 0, 100, RulerHeight, new TVFillSolidColor(() => GustUI.Resources.StaticResources.Theme.SurfaceBackdrop));
        rulerPanel.ClipChildren = true;
        rulerPanel.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(HandleRulerPress));
        rulerPanel.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(HandleRulerHeld));
        rulerPanel.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(HandleRulerRelease));
        rulerPanel.AddTrait<OnPointerCaptureCancelled>().Set(new TVEvent<ClickEventArgs>(HandleRulerCancel));
        // On the ruler a right-drag marquee spans all channels; on the body, bound below, it does
        // not.
        BindRightDragMarquee(rulerPanel, acrossAllChannels: true);
        rulerPanel.AddTrait<CursorTrait>().Set(new TVText("SongPosition"));
        timelinePanel.AddChild(rulerPanel, "ruler");
        BuildMarkerLane();

        // A one-pixel line on the ruler's last row (y = RulerHeight - 1) separates ruler from
        // body.
        rulerLine = new GustUI.Elements.FilledRectangleElement(0, RulerHeight - 1, 100, 1, gridLineFill);
        timelinePanel.AddChild(rulerLine, "ruler-line");

        // Starts with zero width at y = 14, 3 pixels tall, as a child of the ruler, so it is
        // clipped with the ruler's other children.
        bounceProgressIndicator = new GustUI.Elements.FilledRectangleElement(0, 14, 0, 3, new TVFillSolidColor(() => GustUI.Resources.StaticResources.Theme.AccentModPositive));
        rulerPanel.AddChild(bounceProgressIndicator, "bounce-progress");

        // The body: hit plane (panning + marquee), channel stripes, playhead.
        bodyPanel = new GustUI.Elements.FilledRectangleElement(GutterWidth, RulerHeight, 100, (int)viewportHeight, new TVFillSolidColor(TimelineBackground));
        bodyPanel.ClipChildren = true;
        // Hover, press, hold, release, capture-cancel and scroll all go to the timeline handlers.
        // Middle-drag panning and right-drag marquee are bound separately just after.
        bodyPanel.AddTrait<OnHoverTrait>().Set(new TVEvent<ClickEventArgs>(HandleTimelineHover));
        bodyPanel.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(HandleTimelinePress));
        bodyPanel.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(HandleTimelineHeld));
        bodyPanel.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(HandleTimelineRelease));
        bodyPanel.AddTrait<OnPointerCaptureCancelled>().Set(new TVEvent<ClickEventArgs>(HandleTimelineCancel));
        bodyPanel.AddTrait<OnScrollWheelChanged>().Set(new TVEvent<ScrollEventArgs>(HandleScroll));
        BindMiddleDragPan();
        BindRightDragMarquee(bodyPanel, acrossAllChannels: false);
        timelinePanel.AddChild(bodyPanel, "body");

        // Per-channel backgrounds: alternating stripes.
        for (int r = 0; r < model.ChannelCount; r++)
        {
            // Each stripe is placed by RowScreenTop(r) and sized by RowBandHeight(r), at Depth 1.
            // It is appended to rowStripes in channel order, so list index equals channel index.
            var stripe = new GustUI.Elements.FilledRectangleElement(0, (int)RowScreenTop(r), 100, RowBandHeight(r), rowStripeFill[r]);
            stripe.Depth = 1;
            bodyPanel.AddChild(stripe, "stripe" + r);
            rowStripes.Add(stripe);
        }

        playhead = new GustUI.Elements.FilledRectangleElement(0, 0, 2, timelineHeight, new TVFillSolidColor(() => GustUI.Resources.StaticResources.Theme.AccentPlayhead));
        playhead.Depth = DepthPlayhead; // the playhead floats above every pattern block
        bodyPanel.AddChild(playhead, "playhead");

        snapGuide = new GustUI.Elements.FilledRectangleElement(0, 0, 1, timelineHeight, new TVFillSolidColor(() => GustUI.Resources.StaticResources.Theme.AccentSelection * 0.6f));
        // The snap guide sits at depth 999999 and starts hidden; it appears only when something
        // sets Visible.
        snapGuide.Depth = 999999;
        snapGuide.Visible = false;
        bodyPanel.AddChild(snapGuide, "snap-guide");

        scrollbar = new GustUI.Elements.HorizontalScrollbarElement();
        scrollbar.ElementTrait<PositionTrait>().Set(new TVVector(GutterWidth, RulerHeight + viewportHeight));
        scrollbar.ElementTrait<SizeTrait>().Set(new TVVector(100f, VScrollbarWidth));
        // Dragging the horizontal scrollbar clamps the position to [0, MaxPan()] and marks both
        // the view and the curves dirty. The vertical scrollbar below marks only the view dirty.
        scrollbar.OnUserScroll = (pos) => { panPx = Clamp(pos, 0f, MaxPan()); viewDirty = true; curvesDirty = true; };
        timelinePanel.AddChild(scrollbar, "hscroll");

        vScrollbar = new GustUI.Elements.VerticalScrollbarElement();
        // Placed at x = GutterWidth + bodyWidth, just right of the body, spanning the viewport
        // height below the ruler.
        vScrollbar.ElementTrait<PositionTrait>().Set(new TVVector(GutterWidth + bodyWidth, RulerHeight));
        vScrollbar.ElementTrait<SizeTrait>().Set(new TVVector(VScrollbarWidth, viewportHeight));
        vScrollbar.OnUserScroll = (pos) => { panY = Clamp(pos, 0f, MaxPanY()); viewDirty = true; };
        timelinePanel.AddChild(vScrollbar, "vscroll");

        // The gutter: scroll wheel over it scrolls vertically.
        gutterPanel = new GustUI.Elements.FilledRectangleElement(0, RulerHeight, GutterWidth, (int)viewportHeight, new TVFillSolidColor(() => GustUI.Resources.StaticResources.Theme.SurfaceHeader));
        // The splitter is 5 wide and overlaps the gutter's last 5 columns (GutterWidth - 5 to
        // GutterWidth). It is added to timelinePanel after gutterPanel, not inside the clipped
        // gutter.
        gutterSplitter = new GustUI.Elements.FilledRectangleElement(GutterWidth - 5, RulerHeight, 5, (int)viewportHeight, new TVSmartFill
        {
            States = GutterSplitterStates,
        });
        // The header width's resize handle on the column's right edge.
        WireGutterResize(gutterSplitter);
        gutterSplitter.AddTrait<CursorTrait>().Set(new TVText("ResizeHorizontal"));
        GustUI.Elements.TooltipElement.Attach(gutterSplitter, "Drag to resize the channel header column");
        gutterPanel.ClipChildren = true;
        timelinePanel.AddChild(gutterPanel, "gutter");
        timelinePanel.AddChild(gutterSplitter, "gutter-splitter");
        gutterPanel.AddTrait<OnScrollWheelChanged>().Set(new TVEvent<ScrollEventArgs>(HandleGutterScroll));

        // One row of controls per channel in the gutter; peak-meter pairs go to the non-master channels in order,
        // the master row gets the pair after them.
        peakPair = 0;
        for (int i = 0; i < model.ChannelCount; i++)
        {
            var row = BuildGutterRow(i);
            if (model.Song != null && !model.Song.Channels[i].IsMaster)
            {
                row.PeakPair = peakPair++;
            }
            rowControls.Add(row);
        }
        if (model.Song != null)
        {
            for (int i = 0; i < model.ChannelCount; i++)
            {
                if (model.Song.Channels[i].IsMaster)
                {
                    rowControls[i].PeakPair = peakPair; // the master row: the shared-bus pair
                }
            }
        }

        // Runs once every row exists in rowControls, whose index matches the channel index.
        SyncRowControls();
        BuildAddChannelRow();
        BuildOverlayCurves();
        BuildLaneBands();
        BuildStackPanel();
        BuildMixerStrip();
    }

    void BuildAddChannelRow()
    {
        // The old row is killed and the field cleared first, so on early return no stale row
        // remains.
        addChannelRow?.Kill();
        addChannelRow = null;
        if (model.Song == null || gutterPanel == null)
        {
            return;
        }
        int rowHeight = AddChannelRowHeight;
        // Positioned at RowScreenTop(model.ChannelCount), i.e. the slot just past the last
        // channel. It is 2 shorter than AddChannelRowHeight.
        addChannelRow = new GustUI.Elements.FilledRectangleElement(0, (int)RowScreenTop(model.ChannelCount), GutterWidth, rowHeight - 2, new TVFillSolidColor(Color.Transparent));
        gutterPanel.AddChild(addChannelRow, "add-channel-row");
        AddCircle.Attach(addChannelRow,
            () => new Color(140, 200, 255),
            () => GustUI.Resources.StaticResources.Theme.SurfaceHeader,
            "Add a channel to this song",
            args => OpenAddChannelMenu(new Vector2(args.MouseState.X, args.MouseState.Y)));
    }

    /// <summary>The mixer strips under the timeline, while the View menu shows them.</summary>
    void BuildMixerStrip()
    {
        stripPanel?.Kill();
        stripPanel = null;
        // mixerStrip is cleared with its panel, so it is null whenever the strip is hidden or
        // there is no Song.
        mixerStrip = null;
        if (!ShowMixerStrip || model.Song == null)
        {
            return;
        }
        stripPanel = new GustUI.Elements.FilledRectangleElement(0, 0, 100, 100, new TVFillSolidColor(Color.Transparent));
        modalBody.AddChild(stripPanel, "mixer-strip");
        mixerStrip = new MixerStripView(stripPanel, model, editHistory, fontMain, fontSmall, OpenModuleEditorForChannel);
    }

    void ToggleMixerStrip()
    {
        ShowMixerStrip = !ShowMixerStrip;
        BuildMixerStrip();
        // The layout is reapplied after the rebuild, since the strip has just appeared or gone.
        ApplyRowLayoutLive();
    }

    void AddPackTemplateChannel(LoopPackManifest manifest, string group)
    {
        if (model.Song == null || editHistory == null)
        {
            return;
        }
        // The new folder is parented to the master channel's Id, so a song with no master gets
        // nothing added.
        Channel master = ChannelTreeMath.Master(model.Song.Channels);
        if (master == null)
        {
            return;
        }
        // At most one folder per pack id and group: a second request only shows a status message.
        if (LoopPackImport.FindGroupFolder(model.Song, manifest.Id, group) != null)
        {
            StatusBar.ShowTransient("This song already has that pack's " + group + " channel");
            return;
        }
        Channel folder = LoopPackImport.NewGroupFolder(manifest, group, master.Id);
        folder.Position = NextChannelPosition();
        editHistory.Do(new AddChannelEdit(folder, "add a " + group + " channel from " + manifest.Name));
        StatusBar.ShowTransient("Added " + folder.Name + " from " + manifest.Name);
    }

    /// <summary>
    /// Yields one item per distinct type Name (ordinal comparison), keeping the first occurrence
    /// and the template's order. A null template gives an empty list.
    /// </summary>
    List<MenuItemModel> TemplateTypeItems(SongTemplates.Template template)
    {
        var items = new List<MenuItemModel>();
        if (template == null)
        {
            return items;
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (LegacyChannelType type in template.Types)
        {
            if (seen.Add(type.Name))
            {
                // Each item's action adds the type it was built for, held in this per-iteration
                // local.
                LegacyChannelType captured = type;
                items.Add(new MenuItemModel
                {
                    Text = SongTemplates.ShortTypeName(type),
                    Action = _ => AddTemplateChannel(captured),
                });
            }
        }
        return items;
    }

    List<MenuItemModel> PackGroupMenuItems()
    {
        // Names of groups already in the song, compared case-insensitively. They are collected
        // only when the song has a PackSource, otherwise the set stays empty.
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (model.Song?.PackSource != null)
        {
            foreach (Channel groupChannel in LoopPackBuild.GroupsOf(model.Song))
            {
                present.Add(groupChannel.Pack.Group);
            }
        }
        var items = new List<MenuItemModel>();
        foreach (string type in LoopPackGroup.Types)
        {
            string captured = type;
            items.Add(new MenuItemModel
            {
                Text = char.ToUpperInvariant(type[0]) + type.Substring(1),
                Enabled = !present.Contains(type),
                Action = _ => AddPackGroup(captured),
            });
        }
        return items;
    }

    void AddPackGroup(string type)
    {
        if (model.Song == null || editHistory == null)
        {
            return;
        }
        // A null edit means the group could not be added; the out error text is shown and nothing
        // enters the edit history.
        IEdit edit = LoopPackBuild.AddGroupEdit(model.Song, type, out string error);
        if (edit == null)
        {
            StatusBar.ShowTransient(error);
            return;
        }
        editHistory.Do(edit);
        string label = char.ToUpperInvariant(type[0]) + type.Substring(1);
        StatusBar.ShowTransient("Added the " + label + " pack group — drag your channels onto it to fill it");
    }
}
