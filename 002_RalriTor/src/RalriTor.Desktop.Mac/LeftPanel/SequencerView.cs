/*
 * Builds sample clips and the channel lock menu item, and handles the sequencer gutter's drag
 * interactions: moving channels in the tree, and resizing the gutter width, channel rows and lane
 * rows. Per-row gutter controls live in a SequencerGutterRows instance created on first use, which
 * reads the view's state back through the explicit ISequencerGutterHost members. A row reorder
 * runs in three phases (press, held, release) that share the rowReorder* fields and rowDropTarget.
 * ResolveRowDrop turns the cursor's content Y into a RowDropTarget, and ShowRowDropIndicator draws
 * it. Changes to the song go through editHistory edits, while layout-only changes call
 * ApplyRowLayoutLive and set viewDirty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Selbevex.Core;
using Selbevex.Legacy.Packs;
using RalriTor.Data;

namespace RalriTor;

/// <summary>
/// Left panel: sequencer. Columns = bars. Rows = channels. Each block is a
/// clip instance on a channel. Playhead moves across as playback advances.
/// </summary>
public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
{
    private IEdit BuildSampleClip(Channel channel, int bar, int clipBars, WaveBankEntry entry, long regionStart, long regionEnd, int regionTicks)
    {
        // Uses 192 ticks per bar. Example: clipBars 2 caps the length at 384, so regionTicks 300
        // gives 300 and regionTicks 0 gives 1.
        int lengthTicks = Math.Min(clipBars * 192, Math.Max(1, regionTicks));
        var clip = new LoopClip
        {
            Bar = bar,
            LengthBars = clipBars,
            LengthTicks = lengthTicks == clipBars * 192 ? -1 : lengthTicks,
            Sample = new SampleClipSource
            {
                EntryId = entry.Id,
                RegionStart = regionStart,
                RegionEnd = regionEnd,
                RegionTicks = Math.Max(1, regionTicks)
            }
        };
        return new AddClipEdit(channel.Id, clip);
    }

    /// <summary>
    /// A locked binding yields an unlock item. Otherwise the lock target is the binding's pack, or
    /// else the single pack the channel's clips agree on.
    /// </summary>
    private MenuItemModel LockMenuItem(Channel channel)
    {
        // Despite its name, `locked` holds the channel's PackBinding (possibly null), not a flag.
        var locked = channel.Pack;
        if (locked is { Locked: true })
        {
            return new MenuItemModel
            {
                Text = "Unlock channel",
                Icon = UIFont.Icon(UIFont.Symbol.Unlock),
                Action = _ => Toggle(new SetChannelPackEdit(channel.Id, channel.Pack, Unlocked(locked), "unlock channel"))
            };
        }

        // Example: with no binding and clips tagged only with pack A, the item offers to lock to
        // A. With clips from A and B the id is Guid.Empty, so the item is disabled.
        Guid packId = channel.Pack?.PackId ?? SolePackOf(channel);
        string packName = PackNameOf(packId);
        return new MenuItemModel
        {
            Text = packName.Length > 0 ? "Lock to " + packName : "Lock to this pack",
            Icon = UIFont.Icon(UIFont.Symbol.Lock),
            Enabled = !channel.IsMaster && packId != Guid.Empty,
            Action = _ => Toggle(new SetChannelPackEdit(channel.Id, channel.Pack, LockedTo(channel, packId), "lock channel to pack"))
        };
    }

    /// <summary>
    /// Clears Locked on the result of Copy, not on the binding passed in, which the edit also
    /// receives as the previous value.
    /// </summary>
    private static PackBinding Unlocked(PackBinding binding)
    {
        var copy = binding.Copy();
        copy.Locked = false;
        return copy;
    }

    /// <summary>
    /// Starts from a copy of the existing binding, or a new one when there is none. Group is filled
    /// from SourceChannelType only when it is empty, so an existing group is kept.
    /// </summary>
    private static PackBinding LockedTo(Channel channel, Guid packId)
    {
        var binding = channel.Pack?.Copy() ?? new PackBinding();
        binding.PackId = packId;
        if (binding.Group.Length == 0)
            binding.Group = channel.SourceChannelType;
        binding.Locked = true;
        return binding;
    }

    /// <summary>The one pack every pack-tagged clip on the channel comes from, or
    /// Guid.Empty when there is none or they disagree.</summary>
    private static Guid SolePackOf(Channel channel)
    {
        // Clips with no pack id or an empty id are skipped. The first real id becomes the
        // candidate, and any later different id ends the search with Guid.Empty. Example: A, none,
        // A gives A, while A, B gives Guid.Empty.
        Guid sole = Guid.Empty;
        foreach (var clip in channel.Clips)
        {
            if (clip.PackId is not Guid id || id == Guid.Empty)
                continue;
            if (sole == Guid.Empty)
                sole = id;
            else if (sole != id)
                return Guid.Empty;
        }
        return sole;
    }

    /// <summary>
    /// Returns the first channel type's PackName whose ProductId matches and whose name is
    /// non-empty. Returns "" for Guid.Empty or no match, which callers test by Length to choose a
    /// generic label.
    /// </summary>
    private static string PackNameOf(Guid packId)
    {
        if (packId == Guid.Empty)
            return "";
        foreach (LegacyChannelType type in SongRepository.ChannelTypes)
        {
            if (type.ProductId == packId && type.PackName.Length > 0)
                return type.PackName;
        }
        return "";
    }

    // The per-row gutter controls are owned by SequencerGutterRows; the view
    // answers its layout/hit-testing/drag/reorder/resize/selection questions
    // through ISequencerGutterHost. `rowControls` forwards to SequencerGutterRows.Rows.
    private SequencerGutterRows gutterRows => gutterRowsInstance ??= new SequencerGutterRows(this);
    private List<GutterRowControls> rowControls => gutterRows.Rows;

    private GutterRowControls BuildGutterRow(int r) => gutterRows.BuildGutterRow(r);

    private void PositionGutterRow(int r, GutterRowControls controls) => gutterRows.PositionGutterRow(r, controls);

    private void SyncRowControls() => gutterRows.SyncRowControls();
    private void UpdateOffscreenDots(int firstBar, int lastBar) => gutterRows.UpdateOffscreenDots(firstBar, lastBar);
    private void UpdateRowMeters() => gutterRows.UpdateRowMeters();
    private void UpdateRowCpuBadges() => gutterRows.UpdateRowCpuBadges();
    private void UpdateRowVoiceBadges() => gutterRows.UpdateRowVoiceBadges();

    // ---- ISequencerGutterHost ----

    SequencerModel ISequencerGutterHost.model => model;
    EditHistory ISequencerGutterHost.editHistory => editHistory;
    Channel ISequencerGutterHost.ChannelAt(int row) => ChannelAt(row);
    double ISequencerGutterHost.CurrentPlayheadBars => CurrentPlayheadBars;
    string ISequencerGutterHost.PackNameOf(Guid packId) => PackNameOf(packId);
    HashSet<Guid> ISequencerGutterHost.ExpandedLaneChannelIds => ExpandedLaneChannelIds;
    HashSet<Guid> ISequencerGutterHost.ExpandedTfxChannelIds => ExpandedTfxChannelIds;
    FilledRectangleElement ISequencerGutterHost.gutterPanel => gutterPanel;
    int ISequencerGutterHost.GutterWidth => GutterWidth;
    int ISequencerGutterHost.RowTop(int row) => RowTop(row);
    float ISequencerGutterHost.RowScreenTop(int row) => RowScreenTop(row);
    int ISequencerGutterHost.RowHeightOf(int row) => RowHeightOf(row);
    int ISequencerGutterHost.RowContentLeft(int row) => RowContentLeft(row);
    bool ISequencerGutterHost.RowIsHidden(int row) => RowIsHidden(row);
    /// <summary>
    /// The 5-pixel resize bar height matches the +5f offsets that WireRowResize and WireLaneResize
    /// use to find a row's top from its bar.
    /// </summary>
    int ISequencerGutterHost.RowResizeBarHeight => 5;
    int ISequencerGutterHost.FoldColumnWidth => 14;
    int ISequencerGutterHost.LockGlyphWidth => LockGlyphWidth;
    int ISequencerGutterHost.CostStripExtraHeight => CostStripExtraHeight;
    TVFont ISequencerGutterHost.fontSmall => fontSmall;
    TVFont ISequencerGutterHost.fontIcon => fontIcon;
    TVFillSolidColor[] ISequencerGutterHost.gutterRowFill => gutterRowFill;
    TVFillSolidColor[] ISequencerGutterHost.gutterRowTintA => gutterRowTintA;
    TVFillSolidColor[] ISequencerGutterHost.gutterRowTintB => gutterRowTintB;
    TVFillSolidColor[] ISequencerGutterHost.gutterAccentFill => gutterAccentFill;
    TVFillRoundedColor ISequencerGutterHost.toggleOffFill => toggleOffFill;
    TVFillRoundedColor ISequencerGutterHost.soloOnFill => soloOnFill;
    TVFillSolidColor ISequencerGutterHost.resizeBarFill => resizeBarFill;
    TVColor ISequencerGutterHost.toggleOffText => toggleOffText;
    TVColor ISequencerGutterHost.toggleOnText => toggleOnText;
    TVColor ISequencerGutterHost.onIconText => onIconText;

    TextElement ISequencerGutterHost.MakeText(string text, TVFont font, TVColor color, float width) => MakeText(text, font, color, width);
    string ISequencerGutterHost.TruncateToWidth(string text, TVFont font, float maxWidth) => TruncateToWidth(text, font, maxWidth);
    void ISequencerGutterHost.OpenChannelMenu(int row, ClickEventArgs args) => OpenChannelMenu(row, args);
    void ISequencerGutterHost.CancelPendingPanelOpen() => CancelPendingPanelOpen();

    /// <summary>
    /// Exposed with a setter so the gutter rows can update this view field as well as read it.
    /// </summary>
    int ISequencerGutterHost.headerDoubleClickRow
    {
        get => headerDoubleClickRow;
        set => headerDoubleClickRow = value;
    }

    Stopwatch ISequencerGutterHost.headerDoubleClickClock => headerDoubleClickClock;
    void ISequencerGutterHost.OpenChannelInstrument(int row) => OpenChannelInstrument(row);
    void ISequencerGutterHost.ToggleRowCollapsed(int row) => ToggleRowCollapsed(row);
    void ISequencerGutterHost.HandleChannelClick(int row) => HandleChannelClick(row);
    void ISequencerGutterHost.WireRowReorder(FilledRectangleElement root, int row) => WireRowReorder(root, row);
    void ISequencerGutterHost.WireRowResize(FilledRectangleElement bar, int row) => WireRowResize(bar, row);
    void ISequencerGutterHost.ToggleLaneMode(int row) => ToggleLaneMode(row);
    void ISequencerGutterHost.ToggleTfxLaneMode(int row, Vector2 screenPos) => ToggleTfxLaneMode(row, screenPos);

    /// <summary>
    /// Each read builds a new fill. The colours are lambdas, so the theme border is read again when
    /// the fill is drawn.
    /// </summary>
    private TVFillRoundedColor toggleOffFill =>
        new TVFillRoundedColor(() => new Color(46, 46, 58), 0, () => StaticResources.Theme.SurfaceBorder, 1);

    private TVFillRoundedColor soloOnFill =>
        new TVFillRoundedColor(() => new Color(212, 178, 54), 0, () => StaticResources.Theme.SurfaceBorder, 1);

    /// <summary>
    /// A selected lane overrides row selection. Otherwise the row matches SelectedChannelId,
    /// falling back to OpenStackChannelId when nothing is selected.
    /// </summary>
    private bool IsSelectedRow(int row)
    {
        Guid? id = ChannelAt(row)?.Id;
        if (id.HasValue && !SelectedLaneId.HasValue)
            return (SelectedChannelId ?? OpenStackChannelId) == id;
        return false;
    }

    /// <summary>
    /// Returns null for a null block. A block without a clip is looked up with Guid.Empty plus its
    /// OwnerRow.
    /// </summary>
    private Channel ChannelOwning(SequencerBlockVm block)
    {
        if (block == null)
            return null;
        return ClipOwnership.ChannelOf(model.Song, block.Clip?.Id ?? Guid.Empty, block.OwnerRow);
    }

    private Channel ChannelAt(int row)
    {
        // Guards against a missing song and out-of-range rows, so callers only need a null check.
        if (model.Song is null || row < 0 || row >= model.Song.Channels.Count)
            return null;
        return model.Song.Channels[row];
    }

    private void OpenChannelInstrument(int row)
    {
        var channel = ChannelAt(row);
        if (channel is null)
            return;
        // A channel with an empty chain has no module to open. The Stack panel is scheduled only
        // if none is open yet, and a hint is shown instead.
        if (channel.Chain.Count == 0)
        {
            if (!OpenStackChannelId.HasValue)
                SchedulePanelOpen(channel.Id, true, false, 0d);
            StatusBar.ShowTransient(ChannelNaming.Spoken(channel) + " has no instrument yet — add one with the [+] in its Stack");
            return;
        }
        // Opens the first module in the chain. Nothing happens when studioGame is null.
        studioGame?.OpenModuleUi(channel.Id, channel.Chain[0].Id);
    }

    private void ToggleRowCollapsed(int row)
    {
        if (model.Song is null)
            return;
        var channel = ChannelAt(row);
        if (channel is null)
            return;
        // The edit carries both the old and new collapsed state. The layout is then reapplied at
        // once rather than waiting for the next rebuild.
        editHistory?.Do(new SetChannelCollapsedEdit(channel.Id, channel.IsCollapsed, !channel.IsCollapsed));
        ApplyRowLayoutLive();
        viewDirty = true;
    }

    // ---- Row drag-reorder / drag-resize ----

    private void WireRowReorder(FilledRectangleElement root, int row)
    {
        root.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // Press only arms the drag. The offset from the row's top to the cursor keeps the row
            // under the same grab point while it moves.
            rowReordering = true;
            rowReorderFrom = row;
            rowReorderMoved = false;
            rowReorderGrabDy = args.MouseState.Y - root.GetActualXnaPosition().Y;
            // Capturing the pointer keeps held and release events arriving here even after the
            // cursor leaves the row element.
            root.CapturePointer();
        }));

        root.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // Events for a drag that started on another row are ignored.
            if (!rowReordering || rowReorderFrom != row)
                return;
            float gutterTop = gutterPanel.GetActualXnaPosition().Y;
            // The row's proposed top in gutter-local pixels. Example: a row at 100 grabbed and
            // moved 3 px gives a difference of 3, still under the 4 px threshold, so the row stays
            // put.
            float top = args.MouseState.Y - gutterTop - rowReorderGrabDy;
            // Below the drag threshold it is still a plain click.
            if (!rowReorderMoved && Math.Abs(top - RowScreenTop(row)) < 4f)
                return;
            rowReorderMoved = true;
            root.Depth = DepthBlockWaveBase;
            // Raised depth draws the dragged row over its neighbours. The top is clamped so the
            // whole row stays inside the viewport.
            root.ElementTrait<PositionTrait>().Set(new TVVector(RowContentLeft(row), Clamp(top, 0f, Math.Max(0f, viewportHeight - RowHeightOf(row)))));
            // Adding panY converts the screen Y into content coordinates, the same space as
            // rowTop.
            rowDropTarget = ResolveRowDrop(args.MouseState.Y - gutterTop + panY, row);
            ShowRowDropIndicator(rowDropTarget, row);
        }));

        root.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            if (!rowReordering || rowReorderFrom != row)
                return;
            bool wasClick = !rowReorderMoved;
            var target = rowDropTarget;
            var channel = ChannelAt(row);
            // A move counts only when it was a real drag onto a valid target that changes the
            // parent or the sibling position. Dropping a row where it already sits produces no
            // edit.
            bool changed = rowReorderMoved && target.Valid && channel is not null
                && (target.ParentId != channel.ParentId || target.SiblingIndex != SiblingIndexOf(channel));

            // Drag state and the indicator are reset before either outcome, so a later press
            // starts clean.
            rowReordering = false;
            rowReorderFrom = -1;
            rowReorderMoved = false;
            rowDropTarget = default;
            root.Depth = 0;
            HideRowDropIndicator();

            if (changed && editHistory is not null)
            {
                editHistory.Do(new ReparentChannelEdit(channel.Id, target.ParentId, target.SiblingIndex));
                editHistory.BreakCoalescing();
                var parent = model.Song?.Channels.Find(c => c.Id == target.ParentId);
                StatusBar.ShowTransient(parent is not null && !parent.IsMaster
                    ? "Moved \"" + ChannelNaming.Spoken(channel) + "\" into \"" + ChannelNaming.Spoken(parent) + "\" (Ctrl+Z undoes)"
                    : "Moved \"" + ChannelNaming.Spoken(channel) + "\" (Ctrl+Z undoes)");
                return;
            }
            // A press without movement is handled as an ordinary channel click.
            if (wasClick && channel is not null)
            {
                HandleChannelClick(row);
                return;
            }
            // A drag that changed nothing puts the row back at its laid-out position.
            PositionGutterRow(row, rowControls[row]);
        }));
    }

    /// <summary>
    /// Returns default, which is an invalid target, whenever the drop cannot be placed.
    /// </summary>
    private RowDropTarget ResolveRowDrop(float contentY, int draggedRow)
    {
        if (model.Song is null)
            return default;
        var dragged = ChannelAt(draggedRow);
        if (dragged is null)
            return default;
        var channels = model.Song.Channels;

        // Row under the cursor, and how far down that row the cursor sits (0..1).
        int hoverRow = -1;
        float fraction = 0f;
        int lastVisibleRow = -1;
        // Rows of zero height are hidden and skipped. The last visible row is remembered for drops
        // below the list.
        for (int r = 0; r < model.ChannelCount; r++)
        {
            int height = RowHeightOf(r);
            if (height <= 0)
                continue;
            lastVisibleRow = r;
            if (contentY >= rowTop[r] && contentY < rowTop[r] + height)
            {
                hoverRow = r;
                fraction = (contentY - rowTop[r]) / height;
            }
        }
        if (hoverRow < 0)
        {
            // Past the last row: drop after the last visible one.
            hoverRow = lastVisibleRow;
            // A fraction of 0.9 falls in the bottom quarter, so the channel is placed as a sibling
            // after the last visible row.
            fraction = 0.9f;
        }
        if (hoverRow < 0)
            return default;
        var hover = ChannelAt(hoverRow);
        if (hover is null)
            return default;
        // A channel cannot be dropped onto itself or into its own subtree.
        if (hover.Id == dragged.Id || ChannelTreeMath.IsDescendantOf(channels, hover.Id, dragged.Id))
            return default;

        // The middle half of a row (or a master row) takes the drop as a child;
        // the edges place it as a sibling before/after.
        bool asChild = hover.IsMaster || (fraction >= 0.25f && fraction < 0.75f);
        Guid? parent = asChild ? hover.Id : hover.ParentId;
        // A non-master hover row with no parent offers no parent to drop into, so the target is
        // invalid.
        if (parent is not Guid parentId)
            return default;
        if (parentId == dragged.Id || ChannelTreeMath.IsDescendantOf(channels, parentId, dragged.Id))
            return default;

        var parentChannel = channels.Find(c => c.Id == parentId);
        // Depth of the new position: one below the parent, or 1 if the parent is not found. It
        // sets the indicator's indent.
        int depth = parentChannel is not null ? ChannelTreeMath.DepthOf(channels, parentChannel) + 1 : 1;
        if (asChild)
            return new RowDropTarget(hoverRow, true, parentId, 0, depth);

        // The dragged channel is left out, so the index counts positions after it is removed.
        // Example: for siblings A, B (dragged), C with the cursor at 0.8 down C, the list is A, C
        // and the index is 1 + 1 = 2.
        var siblings = new List<Channel>();
        foreach (var sibling in ChannelTreeMath.ChildrenOf(channels, parentId))
        {
            if (sibling.Id != dragged.Id)
                siblings.Add(sibling);
        }
        int index = siblings.IndexOf(hover);
        if (index < 0)
            index = siblings.Count;
        else if (fraction >= 0.5f)
            index++;
        return new RowDropTarget(hoverRow, false, parentId, index, depth);
    }

    /// <summary>
    /// Returns -1 without a song or for a channel with no parent.
    /// </summary>
    private int SiblingIndexOf(Channel channel)
    {
        if (model.Song is null || channel?.ParentId is not Guid parentId)
            return -1;
        return ChannelTreeMath.ChildrenOf(model.Song.Channels, parentId).IndexOf(channel);
    }

    private void ShowRowDropIndicator(RowDropTarget target, int draggedRow)
    {
        // The indicator line and the parent glow are created once and reused. Hiding them sets
        // their size to zero rather than removing them.
        if (rowDropIndicator is null)
        {
            rowDropIndicator = new FilledRectangleElement(0, 0, GutterWidth, 3,
                new TVFillSolidColor(() => StaticResources.Theme.AccentSelection))
            {
                Depth = 120
            };
            gutterPanel.AddChild(rowDropIndicator, "row-drop-indicator");
            rowDropParentGlow = new FilledRectangleElement(0, 0, 0, 0,
                new TVFillSolidColor(() => StaticResources.Theme.AccentSelection * 0.25f))
            {
                Depth = 119
            };
            gutterPanel.AddChild(rowDropParentGlow, "row-drop-parent");
        }

        if (!target.Valid)
        {
            HideRowDropIndicator();
            return;
        }

        int row = target.HoverRow;
        // Indents 8 px per tree level, keeping the line at least 8 px wide.
        int indent = target.Depth * 8;
        int width = Math.Max(8, GutterWidth - indent);
        int hoverIndex = SiblingRowIndexOf(row);
        var draggedChannel = ChannelAt(draggedRow);
        // target.SiblingIndex counts siblings without the dragged channel. When the dragged
        // channel comes earlier under the same parent, the hover row's index shifts down by one to
        // compare like with like. Example: dragged at 0, hover at 2 becomes 1, and a target index
        // of 2 puts the line below the hover row.
        if (draggedChannel is not null && draggedChannel.ParentId == target.ParentId && SiblingIndexOf(draggedChannel) < hoverIndex)
            hoverIndex--;
        // Child drops and drops after the hover row draw the line at the row's bottom. Drops
        // before it draw the line at the top.
        int lineY = target.AsChild || target.SiblingIndex > hoverIndex
            ? rowTop[row] + RowHeightOf(row)
            : rowTop[row];
        rowDropIndicator.ElementTrait<PositionTrait>().Set(new TVVector(indent, Math.Max(0f, lineY - panY - 1f)));
        rowDropIndicator.ElementTrait<SizeTrait>().Set(new TVVector(width, 3f));

        if (target.AsChild)
        {
            rowDropParentGlow.ElementTrait<PositionTrait>().Set(new TVVector(RowContentLeft(row), rowTop[row] - panY));
            rowDropParentGlow.ElementTrait<SizeTrait>().Set(new TVVector(Math.Max(8, GutterWidth - RowContentLeft(row)), RowHeightOf(row)));
            return;
        }
        // Sibling drops collapse the glow, so only child drops highlight the parent row.
        rowDropParentGlow.ElementTrait<SizeTrait>().Set(new TVVector(0f, 0f));
    }

    private int SiblingRowIndexOf(int row)
    {
        var channel = ChannelAt(row);
        if (channel is null)
            return -1;
        return SiblingIndexOf(channel);
    }

    private void HideRowDropIndicator()
    {
        rowDropIndicator?.ElementTrait<SizeTrait>().Set(new TVVector(0f, 0f));
        rowDropParentGlow?.ElementTrait<SizeTrait>().Set(new TVVector(0f, 0f));
    }

    /// <summary>
    /// Dragging sets a manual gutter width, clamped between MinGutterWidth and MaxGutterWidth and
    /// applied live on every move. Release only marks the view dirty.
    /// </summary>
    private void WireGutterResize(FilledRectangleElement bar)
    {
        bar.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            gutterDragging = true;
            gutterDragGrabDx = args.MouseState.X - bar.GetActualXnaPosition().X;
            bar.CapturePointer();
        }));

        bar.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            if (!gutterDragging)
                return;
            GutterWidthIsManual = true;
            GutterWidthManual = Math.Clamp((int)(args.MouseState.X - gutterDragGrabDx) + 5, MinGutterWidth, MaxGutterWidth);
            viewDirty = true;
            ApplyRowLayoutLive();
        }));

        bar.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            gutterDragging = false;
            viewDirty = true;
        }));
    }

    /// <summary>
    /// The first lambda derives the row's screen top from its 5 px resize bar at the row's bottom.
    /// The desired height is clamped to MinRowHeight..240, so 300 becomes 240.
    /// </summary>
    private void WireRowResize(FilledRectangleElement bar, int row)
    {
        WireResizeBar(bar, bar,
            () => bar.GetActualXnaPosition().Y + 5f - RowHeightOf(row),
            () => RowHeightOf(row),
            desired =>
            {
                Guid channelId = ChannelAt(row)?.Id ?? Guid.Empty;
                if (channelId == Guid.Empty)
                    return;
                int height = StackMath.ClampRowHeight(desired, MinRowHeight, 240);
                if (!ChannelRowHeights.TryGetValue(channelId, out int current) || current != height)
                {
                    // Heights are keyed by channel id rather than row index, so a height stays
                    // with its channel after a reorder. Layout is reapplied only when the stored
                    // value changes.
                    ChannelRowHeights[channelId] = height;
                    ApplyRowLayoutLive();
                }
            },
            FlushWaveTextureHeights);
    }

    /// <summary>
    /// Runs when a row resize finishes. It only marks the view dirty, so the full rebuild happens
    /// once after the drag rather than on each move.
    /// </summary>
    private void FlushWaveTextureHeights()
    {
        viewDirty = true;
    }

    /// <summary>
    /// Same pattern as WireRowResize, with an extra 2 px in the top offset. Heights are clamped by
    /// ClampLaneRowHeight and keyed by lane id, and there is no finish callback.
    /// </summary>
    private void WireLaneResize(FilledRectangleElement bar, Guid laneId, Guid channelId)
    {
        WireResizeBar(bar, bar,
            () => bar.GetActualXnaPosition().Y + 5f + 2f - LaneRowHeightOf(laneId, channelId),
            () => LaneRowHeightOf(laneId, channelId),
            desired =>
            {
                int height = StackMath.ClampLaneRowHeight(desired);
                if (!LaneRowHeights.TryGetValue(laneId, out int current) || current != height)
                {
                    LaneRowHeights[laneId] = height;
                    ApplyRowLayoutLive();
                }
            },
            null);
    }
}
