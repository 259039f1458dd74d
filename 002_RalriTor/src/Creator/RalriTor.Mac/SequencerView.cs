/*
 * Handles mouse and menu work on the sequencer's panels: right-drag selects a time range, a
 * right-click without a drag opens the ruler's, a clip's or the selection's menu, and a
 * middle-drag pans the timeline. The right-mouse press, held-down and release handlers share the
 * marquee fields, so the press must set them before the other two read them. Menu commands select
 * ranges through SelectBlock or act on the shared selection. Their edits go to editHistory, and a
 * delete over an area is built clip by clip into one composite edit. Every change that affects
 * drawing sets viewDirty.
 */
using Microsoft.Xna.Framework;
using GustUI;
using GustUI.Elements;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Data;
using XnaKeys = Microsoft.Xna.Framework.Input.Keys;

namespace RalriTor;

public partial class SequencerView
{
    /// <summary>True when the selection is empty or lies wholly inside the block's own
    /// lane and bars — a right-click there opens the clip's menu.</summary>
    private bool SelectionIsNoWiderThan(SequencerBlockVm block)
    {
        // An empty selection counts as fitting inside any block.
        if (selection.IsEmpty) return true;
        // The selection must cover only the block's lane, so a selection spanning several rows
        // fails even if it includes that lane.
        if (selection.FirstRow != block.OwnerRow || selection.LastRow != block.OwnerRow) return false;
        // Bars become ticks at 192 per bar, so Bar 2 with LengthBars 3 gives 384..960. Math.Max
        // treats a length of zero or less as one bar.
        int start = block.Bar * 192;
        int end = start + Math.Max(1, block.LengthBars) * 192;
        // Both bounds are inclusive, so a selection equal to the block's own range still fits.
        return selection.StartTick >= start && selection.EndTick <= end;
    }

    /// <summary>Makes the block's own bars on its lane the time selection.</summary>
    private void SelectBlock(SequencerBlockVm block)
    {
        // This is the same range SelectionIsNoWiderThan computes, so a block selected here passes
        // that test afterwards.
        int start = block.Bar * 192;
        int end = start + Math.Max(1, block.LengthBars) * 192;
        selection = TimeSelection.FromDrag(start, end, block.OwnerRow, block.OwnerRow);
        // Like every selection change here, the new range is pushed out before the view is marked
        // for redraw.
        PushLoopRange();
        viewDirty = true;
    }

    // ── Right-drag marquee ─────────────────────────────────────────────────

    /// <summary>Right-drag over a panel selects a time range (across every lane when
    /// <paramref name="acrossAllChannels"/>); a right-click without a drag opens the
    /// ruler's, a clip's or the selection's menu. A press on a block's name band
    /// opens nothing.</summary>
    private void BindRightDragMarquee(FilledRectangleElement panel, bool acrossAllChannels)
    {
        panel.AddTrait<OnRightMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // A press alone never starts a drag; only the held-down handler does, once the pointer
            // has moved far enough.
            marqueeDragging = false;
            marqueeAcrossAllChannels = acrossAllChannels;
            marqueePressScreen = args.GlobalMousePosition.AsXna;
            // The raw press tick is clamped at 0 and kept unsnapped for the hit test at release;
            // the drag anchor below is snapped.
            marqueePressTick = Math.Max(0, TickAtBodyX(args.RelativeMousePosition.X));
            // Holding Shift passes false as SnapTick's second argument, the same as in the
            // held-down handler, so the anchor and the moving end snap alike.
            marqueeAnchorTick = TimeSelectionMath.SnapTick(marqueePressTick, !IsShiftDown());
            // The ruler's selection covers every channel, so it anchors at row 0.
            marqueeAnchorRow = acrossAllChannels ? 0 : RowAtY(args.RelativeMousePosition.Y);
            // If the press lies at least one row height below the row's top, it is on the row's
            // band rather than its body. This is only checked on lane panels.
            marqueePressInBand = !acrossAllChannels
                && args.RelativeMousePosition.Y - RowScreenTop(marqueeAnchorRow) >= RowHeightOf(marqueeAnchorRow);
            // Capturing the pointer keeps the held-down and release events coming to this panel
            // after the pointer leaves it.
            panel.CaptureRightPointer();
        }));
        panel.AddTrait<OnRightMouseHeldDown>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // There is a 4-pixel dead zone in screen space: a press that moves less than that
            // stays a click. Once a drag has started, every move updates the selection.
            if (!marqueeDragging && Vector2.Distance(marqueePressScreen, args.GlobalMousePosition.AsXna) < 4f) return;
            // When a drag first starts, the old selection is cleared once.
            if (!marqueeDragging) { marqueeDragging = true; selection = TimeSelection.None; }
            int tick = TimeSelectionMath.SnapTick(TickAtBodyX(args.RelativeMousePosition.X), !IsShiftDown());
            // On the ruler the selection spans all model.ChannelCount channels; on a lane it runs
            // from the anchor row to the row under the pointer.
            TimeSelection next = marqueeAcrossAllChannels
                ? TimeSelection.AcrossAllChannels(marqueeAnchorTick, tick, model.ChannelCount)
                : TimeSelection.FromDrag(marqueeAnchorTick, tick, marqueeAnchorRow, RowAtY(args.RelativeMousePosition.Y));
            // Work is done only when the snapped selection changes, so small moves within one snap
            // step cost nothing.
            if (!next.Equals(selection)) { selection = next; PushLoopRange(); viewDirty = true; }
        }));
        panel.AddTrait<OnRightMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // A finished drag reports the selection and opens no menu.
            if (marqueeDragging)
            {
                ReportSelection();
                viewDirty = true;
            }
            else if (!marqueePressInBand)
            {
                // The ruler menu is told whether the press tick lies inside the current selection,
                // checked at row 0.
                if (acrossAllChannels)
                {
                    OpenRulerMenu(args.RelativeMousePosition.X, args.RelativeMousePosition.Y, args.GlobalMousePosition.AsXna,
                        RightClickTarget.IsInside(selection, marqueePressTick, 0, true));
                }
                else
                {
                    // The block is found at the release position; this is null when the pointer is
                    // over empty space or on a band.
                    SequencerBlockVm? block = BlockAtBody(args.RelativeMousePosition.X, args.RelativeMousePosition.Y);
                    // Decide picks the menu from the selection, press tick, row, whether a block
                    // was hit and whether the selection fits inside it. Any result not handled
                    // below opens nothing.
                    switch (RightClickTarget.Decide(selection, marqueePressTick, marqueeAnchorRow, acrossAllChannels,
                        block != null, block != null && SelectionIsNoWiderThan(block)))
                    {
                        case RightClickMenu.Clip:
                            OpenClipMenu(block!, args.GlobalMousePosition.AsXna);
                            break;
                        case RightClickMenu.Selection:
                            OpenSelectionMenu(args.GlobalMousePosition.AsXna, null);
                            break;
                    }
                }
            }
            // The flag is reset on every path, so the next press starts clean.
            marqueeDragging = false;
        }));
    }

    // ── Middle-drag pan ────────────────────────────────────────────────────

    /// <summary>Middle-drag pans the timeline horizontally.</summary>
    private void BindMiddleDragPan()
    {
        bodyPanel.AddTrait<OnMiddleMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // The pan offset and pointer x are recorded at press time, so each move is measured
            // from them rather than added step by step.
            middlePanStartPx = panPx;
            middlePanPressX = args.GlobalMousePosition.X;
            bodyPanel.CaptureMiddlePointer();
        }));
        bodyPanel.AddTrait<OnMiddleMouseHeldDown>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // Moving the pointer right lowers the pan by the same number of pixels. For example, a
            // start of 300 and a move of 50 pixels right gives 250, then the result is clamped to
            // 0..MaxPan().
            float next = Clamp(middlePanStartPx - (args.GlobalMousePosition.X - middlePanPressX), 0f, MaxPan());
            // Curves are marked dirty as well, since a horizontal pan moves them too.
            if (next != panPx) { panPx = next; viewDirty = true; curvesDirty = true; }
        }));
    }

    // ── Edit menu's selection commands (the right-click menu's, headerless) ───

    /// <summary>
    /// Deletes what overlaps the time selection — every lane, ruler included —
    /// each clip cut per <see cref="TimeSelectionMath.Classify"/>. One undo step.
    /// </summary>
    private bool DeleteTimeSelection()
    {
        // Returns false only when there is no selection, history or song. Otherwise it returns
        // true, even when nothing was deleted.
        if (selection.IsEmpty || editHistory == null || model.Song == null) return false;
        List<IEdit> edits = new List<IEdit>();
        AddAreaCutEdits(edits, selection);
        if (edits.Count == 0) { StatusBar.ShowTransient("Nothing in the selection to delete"); return true; }
        // The per-clip edits for every lane go into one CompositeEdit, so a single undo restores
        // them all.
        editHistory.Do(new CompositeEdit("delete selection", edits));
        StatusBar.ShowTransient("Deleted the selection");
        viewDirty = true;
        return true;
    }

    private void AddAreaCutEdits(List<IEdit> edits, TimeSelection area)
    {
        if (area.IsEmpty || model.Song == null) return;
        // The row range is clamped to existing channels, so a selection reaching past the last
        // channel or below row 0 never indexes out of range.
        int last = Math.Min(area.LastRow, model.Song.Channels.Count - 1);
        for (int row = Math.Max(0, area.FirstRow); row <= last; row++)
        {
            Channel channel = model.Song.Channels[row];
            // Loops over a copy of each channel's clip list; edits are only collected here and
            // applied later by the caller.
            foreach (LoopClip clip in channel.Clips.ToList()) AddCutEdits(edits, channel, clip, area);
        }
    }

    /// <summary>
    /// Per-clip rule: a clip outside the area stays; one wholly inside goes; one
    /// that overlaps an edge is trimmed; one that spans the whole area is split
    /// into the parts before and after it.
    /// </summary>
    private void AddCutEdits(List<IEdit> edits, Channel channel, LoopClip clip, TimeSelection selection)
    {
        // The effective start and end ticks are the bounds that the trim and split steps below
        // measure from.
        int clipStart = ClipPlacementMath.EffectiveStartTick(clip);
        int clipEnd = ClipPlacementMath.EffectiveEndTick(clip);
        switch (TimeSelectionMath.Classify(clip, selection))
        {
            case ClipCut.None:
                break;
            case ClipCut.Whole:
                edits.Add(new DeleteClipEdit(clip.Id, channel.Id));
                break;
            case ClipCut.Left:
                // The clip runs into the selection from the left, so its end is trimmed back to
                // the selection's start.
                edits.Add(TrimEndEdit(channel, clip, clipStart, selection.StartTick));
                break;
            case ClipCut.Right:
                // The clip runs out of the selection to the right, so its start is moved up to the
                // selection's end.
                edits.Add(TrimStartEdit(channel, clip, clipStart, clipEnd, selection.EndTick));
                break;
            // The clip covers the whole area. For example, a clip at 0..1536 with a selection of
            // 384..768 is trimmed to end at 384, and a clone is placed at 768..1536.
            case ClipCut.Both:
            {
                edits.Add(TrimEndEdit(channel, clip, clipStart, selection.StartTick));
                // The clone gets a new id, so the two halves exist as separate clips.
                LoopClip block = LoopClipCopy.CloneWithNewId(clip);
                PlaceCloneAt(block, selection.EndTick, clipEnd);
                // A negative slice is copied unchanged. Otherwise the slice is shifted as if the
                // left edge had been resized from clipStart to the selection's end.
                block.Slice = clip.Slice < 0
                    ? clip.Slice
                    : ClipPlacementMath.ShiftSliceForLeftResize(clip.Slice, clipStart, selection.EndTick);
                // The content offset gets the same left-edge shift, using the clip's tempo ratio.
                block.ContentOffsetTicks = ClipPlacementMath.ShiftContentForLeftResize(
                    clip.ContentOffsetTicks, clipStart, selection.EndTick, ClipPlacementMath.TempoRatio(clip));
                // The trim and the clone's add go into the same list, so the split is undone as
                // one step.
                edits.Add(new AddClipEdit(channel.Id, block));
                break;
            }
        }
    }

    /// <summary>The time selection's menu: Copy, Cut, Paste, Duplicate, Clear and
    /// Insert — every item acting on the whole selection.</summary>
    private List<MenuItemModel> SelectionMenuItems()
    {
        // These lambdas are evaluated whenever the menu asks, so enablement follows the current
        // selection.
        Func<bool> hasSelection = () => !selection.IsEmpty;
        // Paste needs both a selection as its target and something on the clipboard.
        Func<bool> canPaste = () => !selection.IsEmpty && HasClipboard;
        return new List<MenuItemModel>
        {
            new MenuItemModel
            {
                // The same Control shortcuts appear on the clip menu's matching items.
                Text = "Copy", Icon = UIFont.Icon(UIFont.Symbol.SingleCopy), EnabledWhen = hasSelection,
                Shortcut = new InputManager.KeyboardShortcut(XnaKeys.C, InputManager.KeyboardModifiers.Control),
                Action = _ => CopySelection(),
            },
            new MenuItemModel
            {
                Text = "Cut", Icon = UIFont.Icon(UIFont.Symbol.SingleCut), EnabledWhen = hasSelection,
                Shortcut = new InputManager.KeyboardShortcut(XnaKeys.X, InputManager.KeyboardModifiers.Control),
                Action = _ => CutSelection(collapse: false),
            },
            new MenuItemModel
            {
                Text = "Cut and close the gap", Icon = UIFont.Icon(UIFont.Symbol.SingleCut), EnabledWhen = hasSelection,
                Shortcut = new InputManager.KeyboardShortcut(XnaKeys.X, InputManager.KeyboardModifiers.Control, InputManager.KeyboardModifiers.Shift),
                Action = _ => CutSelection(collapse: true),
            },
            new MenuItemModel
            {
                Text = "Paste", Icon = UIFont.Icon(UIFont.Symbol.SinglePaste), EnabledWhen = canPaste,
                Shortcut = new InputManager.KeyboardShortcut(XnaKeys.V, InputManager.KeyboardModifiers.Control),
                Action = _ => PasteAtSelection(insert: false),
            },
            new MenuItemModel
            {
                Text = "Paste, pushing the rest right", Icon = UIFont.Icon(UIFont.Symbol.SinglePaste), EnabledWhen = canPaste,
                Shortcut = new InputManager.KeyboardShortcut(XnaKeys.V, InputManager.KeyboardModifiers.Control, InputManager.KeyboardModifiers.Shift),
                Action = _ => PasteAtSelection(insert: true),
            },
            new MenuItemModel { Text = "" },
            new MenuItemModel
            {
                Text = "Duplicate after itself", Icon = UIFont.Icon(UIFont.Symbol.SingleCopy), EnabledWhen = hasSelection,
                Shortcut = new InputManager.KeyboardShortcut(XnaKeys.D, InputManager.KeyboardModifiers.Control),
                Action = _ => QuickDuplicateSelection(),
            },
            new MenuItemModel { Text = "Clear the area", Icon = UIFont.Icon(UIFont.Symbol.Trash), EnabledWhen = hasSelection, Action = _ => DeleteTimeSelection() },
            new MenuItemModel { Text = "Insert empty bars", Icon = UIFont.Icon(UIFont.Symbol.PlusSign), EnabledWhen = hasSelection, Action = _ => InsertEmptyAtSelection() },
            new MenuItemModel { Text = "Insert empty pattern", Icon = UIFont.Icon(UIFont.Symbol.PlusSign), EnabledWhen = hasSelection, Action = _ => InsertEmptyPatternAtSelection() },
        };
    }

    /// <summary>Edit ▸ Undo/Redo, the time selection's edits with the glue items
    /// after Duplicate, and the keyboard-jamming toggle.</summary>
    private List<MenuItemModel> EditMenuItems()
    {
        // The current history is read each time the menu asks; a null history makes both checks
        // false.
        Func<bool> canUndo = () => RalriTor.Data.SongRepository.CurrentHistory?.CanUndo == true;
        Func<bool> canRedo = () => RalriTor.Data.SongRepository.CurrentHistory?.CanRedo == true;
        List<MenuItemModel> items = new List<MenuItemModel>
        {
            new MenuItemModel { Text = "Undo", Icon = UIFont.Icon(UIFont.Symbol.Undo2), Shortcut = new InputManager.KeyboardShortcut(XnaKeys.Z, InputManager.KeyboardModifiers.Control), EnabledWhen = canUndo, Action = _ => studioGame?.MenuUndo() },
            new MenuItemModel { Text = "Redo", Icon = UIFont.Icon(UIFont.Symbol.Redo2), Shortcut = new InputManager.KeyboardShortcut(XnaKeys.Y, InputManager.KeyboardModifiers.Control), EnabledWhen = canRedo, Action = _ => studioGame?.MenuRedo() },
            new MenuItemModel { Text = "" },
        };
        items.AddRange(SelectionMenuItems());
        // The glue items are placed by matching the exact text of the Duplicate item. If that
        // label stopped matching, FindIndex would return -1 and the items would land at the top.
        int duplicateAt = items.FindIndex(i => i.Text == "Duplicate after itself");
        // Passed as a lambda, so the selected clips are gathered when an item runs, not when the
        // menu is built.
        items.InsertRange(duplicateAt + 1, GlueMenuItems(() => SelectedClipsWithChannels()));
        items.Add(new MenuItemModel { Text = "" });
        items.Add(new MenuItemModel
        {
            Text = "Keyboard jamming",
            TextWhen = () => KeyboardJamming.On ? "Turn keyboard jamming off" : "Turn keyboard jamming on",
            Icon = UIFont.Icon(UIFont.Symbol.Music),
            Shortcut = new InputManager.KeyboardShortcut(XnaKeys.J, InputManager.KeyboardModifiers.Control),
            Action = _ => ToggleKeyboardJamming(),
        });
        return items;
    }

    // ── Clip right-click menu ──────────────────────────────────────────────

    /// <summary>A song block's right-click menu: Copy/Cut/Paste/Duplicate on the
    /// block, the glue and slice items, Make unique, Rename and Delete.</summary>
    private List<MenuItemModel> ClipMenuItems(SequencerBlockVm block)
    {
        Channel? channel = ChannelAt(block.OwnerRow);
        Pattern? pattern = PatternOf(block);
        // songPattern requires a real (non-ghost) clip with a pattern on an existing channel;
        // songSample requires a real sample clip and a loaded song.
        bool songPattern = pattern != null && channel != null && !block.IsGhost;
        bool songSample = block.Clip?.Sample != null && channel != null && !block.IsGhost && model.Song != null;
        // Counts the clips sharing the pattern, or the sample's instances, and is 0 otherwise. A
        // count above 1 enables Make unique and changes the labels.
        int clipsUsing = songPattern ? ClipsUsing(pattern!.Id) : songSample ? SampleClipLinks.InstanceCount(model.Song!, block.Clip!) : 0;
        List<MenuItemModel> items = new List<MenuItemModel>
        {
            new MenuItemModel
            {
                // Each block action first selects the block's own bars on its lane, then runs the
                // same command the selection menu uses.
                Text = "Copy", Icon = UIFont.Icon(UIFont.Symbol.SingleCopy),
                Shortcut = new InputManager.KeyboardShortcut(XnaKeys.C, InputManager.KeyboardModifiers.Control),
                Action = _ => { SelectBlock(block); CopySelection(); },
            },
            new MenuItemModel
            {
                Text = "Cut", Icon = UIFont.Icon(UIFont.Symbol.SingleCut),
                Shortcut = new InputManager.KeyboardShortcut(XnaKeys.X, InputManager.KeyboardModifiers.Control),
                Action = _ => { SelectBlock(block); CutSelection(collapse: false); },
            },
            new MenuItemModel
            {
                Text = "Paste", Icon = UIFont.Icon(UIFont.Symbol.SinglePaste), Enabled = HasClipboard,
                Shortcut = new InputManager.KeyboardShortcut(XnaKeys.V, InputManager.KeyboardModifiers.Control),
                Action = _ => { SelectBlock(block); PasteAtSelection(insert: false); },
            },
            new MenuItemModel
            {
                Text = "Duplicate after itself", Icon = UIFont.Icon(UIFont.Symbol.SingleCopy),
                Shortcut = new InputManager.KeyboardShortcut(XnaKeys.D, InputManager.KeyboardModifiers.Control),
                Action = _ => { SelectBlock(block); QuickDuplicateSelection(); },
            },
            new MenuItemModel { Text = "" },
            new MenuItemModel { Text = clipsUsing > 1 ? "Make unique (" + clipsUsing + " clips share it)" : "Make unique", Icon = UIFont.Icon(UIFont.Symbol.NoLink), Enabled = (songPattern || songSample) && clipsUsing > 1, Action = _ => MakeBlockUnique(block) },
            new MenuItemModel { Text = songPattern && clipsUsing > 1 ? "Rename (all " + clipsUsing + ")" : "Rename…", Icon = UIFont.Icon(UIFont.Symbol.ActionTextItalic), Enabled = songPattern, Action = _ => RenameBlockPattern(block) },
            new MenuItemModel { Text = "" },

            new MenuItemModel { Text = "Delete", Icon = UIFont.Icon(UIFont.Symbol.Trash), Action = _ => { SelectBlock(block); DeleteTimeSelection(); } },
        };
        // The clips are computed once, when the menu is built, and captured by the glue items.
        int duplicateAt = items.FindIndex(i => i.Text == "Duplicate after itself");
        List<(Channel, LoopClip)> clips = ClipsForMenu(block);
        items.InsertRange(duplicateAt + 1, GlueMenuItems(() => clips));
        // The Make unique label varies with the count, so it is found by its prefix. This search
        // runs after the glue items are inserted, so the index already accounts for them.
        int makeUniqueAt = items.FindIndex(i => i.Text != null && i.Text.StartsWith("Make unique", StringComparison.Ordinal));
        items.InsertRange(makeUniqueAt + 1, SliceMenuItems(block));
        return items;
    }

    /// <summary>Opens a song block's clip menu at the given screen position.</summary>
    private void OpenClipMenu(SequencerBlockVm block, Vector2 screenPos)
    {
        // Only one popup is kept, and any earlier one is killed first.
        selectionMenu?.Kill();
        selectionMenu = new FruitPopupMenu(ClipMenuItems(block), 300);
        selectionMenu.ElementTrait<PositionTrait>().Set(new TVVector(screenPos.X, screenPos.Y));
        StaticResources.RootWindow.AddChild(selectionMenu, "selection-menu");
    }

    private SequencerBlockVm? BlockAtBody(float relX, float relY)
    {
        // Returns null with no song or a bar width of zero or less.
        if (model?.Song == null || barWidth <= 0) return null;
        int row = RowAtY(relY);
        // This is the same band test as on press: a position past the row's height hits no block.
        if (relY - RowScreenTop(row) >= RowHeightOf(row)) return null;
        return BlockAtX(row, relX);
    }

    private Pattern? PatternOf(SequencerBlockVm block)
    {
        // A ghost block uses its source clip's pattern.
        LoopClip? clip = block.IsGhost ? block.GhostSourceClip : block.Clip;
        // The pattern match yields null when the clip has no pattern id.
        if (clip?.PatternId is not Guid id) return null;
        return model.Song?.Patterns.Find(p => p.Id == id);
    }

    private int ClipsUsing(Guid patternId)
    {
        int n = 0;
        if (model.Song == null) return 0;
        // Counts every clip in every channel that references the pattern; three clips playing it
        // give 3.
        foreach (Channel channel in model.Song.Channels)
            foreach (LoopClip clip in channel.Clips)
                if (clip.PatternId == patternId) n++;
        return n;
    }

    /// <summary>
    /// Gives this block its own copy: a sample clip gets its own sample link, a
    /// pattern clip a copy of its pattern, so editing it changes no other clip.
    /// One undo step.
    /// </summary>
    private void MakeBlockUnique(SequencerBlockVm block)
    {
        Channel? channel = ChannelAt(block.OwnerRow);
        // A sample clip takes the sample branch and gets a freshly generated id for its own link.
        if (block.Clip?.Sample != null && channel != null && editHistory != null && !block.IsGhost)
        {
            editHistory.Do(new MakeSampleClipUniqueEdit(channel.Id, block.Clip!.Id, Guid.NewGuid()));
            StatusBar.ShowTransient("\"" + block.Name + "\" is this clip's own now — editing it changes nothing else");
            viewDirty = true;
            // The early return keeps a sample clip from also going down the pattern path.
            return;
        }
        Pattern? pattern = PatternOf(block);
        if (channel == null || pattern == null || block.Clip == null || editHistory == null) return;
        // The copy is made before the edit, and the old pattern id travels with it so the edit can
        // relink the clip either way.
        Pattern copy = MakePatternUniqueEdit.CopyOf(pattern);
        editHistory.Do(new MakePatternUniqueEdit(channel.Id, block.Clip.Id, copy, pattern.Id));
        // Runs after the edit has been applied, for the copy on this clip's channel.
        SongRepository.InvalidatePatternFace(copy, channel);
        StatusBar.ShowTransient("\"" + copy.Name + "\" is this clip's own now — editing it changes nothing else");
        viewDirty = true;
    }
    private void RenameBlockPattern(SequencerBlockVm block)
    {
        Pattern? pattern = PatternOf(block);
        if (pattern == null || editHistory == null || window == null) return;
        int sharing = ClipsUsing(pattern.Id);
        // The id and the old name are captured now, because the prompt's callback runs later.
        var id = pattern.Id;
        // A null name is treated as empty, both for the prompt and for the unchanged-name check.
        var was = pattern.Name ?? "";
        PromptModal.AskText(window, "Rename pattern",
            sharing > 1 ? "What this pattern is called, on all " + sharing + " clips that play it." : "What this pattern is called.",
            was, "Rename", typed =>
            {
                // An unchanged name makes no edit.
                if (string.Equals(typed, was, StringComparison.Ordinal)) return;
                // The edit carries both the old and the new name, giving undo what it needs to
                // restore the name.
                editHistory.Do(new RenamePatternEdit(id, was, typed));
                StatusBar.ShowTransient("Renamed to \"" + typed + "\""); viewDirty = true;
            });
    }
}
