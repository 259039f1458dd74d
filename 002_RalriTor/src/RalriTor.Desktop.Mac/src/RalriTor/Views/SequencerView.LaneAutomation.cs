using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI;
using GustUI.Elements;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ButtonState = Microsoft.Xna.Framework.Input.ButtonState;
using Keyboard = Microsoft.Xna.Framework.Input.Keyboard;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using Mouse = Microsoft.Xna.Framework.Input.Mouse;
using MouseState = Microsoft.Xna.Framework.Input.MouseState;
using RalriTor.Channels;
using RalriTor.Data;
using RalriTor.Helpers;
using RalriTor.Panels;
using RalriTor.Services;
using StatusBar = RalriTor.Controls.StatusBar;
using RalriTor.Controls;

namespace RalriTor;

public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
{
    /// <summary>
    /// Returns null on success, otherwise a message. The range is inclusive at both ends, and the
    /// band's previous point selection is replaced, not added to.
    /// </summary>
    public string SelectLanePointsForControl(int row, int laneIndex,
        double startBeats, double endBeats)
    {
        Channel? channel = ChannelAt(row);
        if (channel == null)
            return $"no channel at row {row}";
        if (laneIndex < 0 || laneIndex >= channel.AutomationLanes.Count)
            return $"channel {channel.Name} has {channel.AutomationLanes.Count} lane(s)";
        Guid laneId = channel.AutomationLanes[laneIndex].Id;
        LaneBandView? band = laneBands.Find(b => b.LaneId == laneId);
        // Point selection lives on the band, so a collapsed lane cannot be selected into.
        if (band == null)
            return "that lane is not expanded — expand the channel's lanes first";
        var lane = channel.AutomationLanes[laneIndex];
        band.SelectedPointIndices.Clear();
        for (int i = 0; i < lane.Points.Count; i++)
            if (lane.Points[i].Beats >= startBeats && lane.Points[i].Beats <= endBeats)
                band.SelectedPointIndices.Add(i);
        NoteLanePointedAt(band, startBeats);
        RebindLaneBands(barWidth, panPx);
        return null;
    }

    // One shortcut verb over a lane's selected points — what the keyboard does,
    // without the window's keyboard focus. Lanes work on their own selection,
    // which is empty until something is selected in the lane: the same contract
    // the shortcuts have. "paste" is the exception: it is aimed at one lane
    // and pastes there at atBeats.
    public string? RunAutomationClipboardOpForControl(string op, int row, int laneIndex,
        double atBeats)
    {
        // A null op is treated as empty and gets the usage message. Ops are matched
        // case-insensitively.
        switch ((op ?? "").ToLowerInvariant())
        {
            case "copy":
                return CopyLaneSelection() ? null : "nothing selected in a lane";
            case "cut":
                return CutLaneSelection() ? null : "nothing selected in a lane";
            case "delete":
                return DeleteSelectedAutomationPoints() ? null : "nothing selected in a lane";
            case "lock":
                return ToggleActiveSnippetLock() ? null : "no copy to keep";
            case "clear_unlocked":
                return ClearUnlockedSnippets() ? null : "nothing unkept to clear";
            case "paste":
                Channel? channel = ChannelAt(row);
                if (channel == null || laneIndex < 0
                    || laneIndex >= channel.AutomationLanes.Count)
                    return "no such lane";
                Guid laneId = channel.AutomationLanes[laneIndex].Id;
                LaneBandView? band = laneBands.Find(b => b.LaneId == laneId);
                // PasteIntoLane runs only when the band exists.
                return band != null && PasteIntoLane(band, atBeats)
                    ? null : "nothing on the clipboard, or that lane is not expanded";
            default:
                return "unknown op; try copy, cut, paste, delete, lock or clear_unlocked";
        }
    }

    // The automation clipboard's slots — which are held, which is current.
    public string AutomationClipboardForControl()
    {
        // The clipboard is loaded before its slots are read.
        EnsureAutomationClipboardLoaded();
        var parts = new List<string>();
        for (int i = 0; i < automationClipboard.Slots.Count; i++)
        {
            AutomationSnippet s = automationClipboard.Slots[i];
            // "*" marks the active slot.
            parts.Add(($"{(i == automationClipboard.ActiveIndex ? "*" : "")}{s.Name}"
                + $"{(s.Locked ? " [kept]" : "")} ({s.Points.Count}pt)"));
        }
        return parts.Count > 0 ? string.Join(", ", parts) : "empty";
    }

    // A lane's points as "beats@value" with a shape suffix: "~hold", "~s", or
    // "~curve" for a bowed segment.
    public string LanePointsForControl(int row, int laneIndex)
    {
        Channel? channel = ChannelAt(row);
        if (channel == null || laneIndex < 0 || laneIndex >= channel.AutomationLanes.Count)
            return "no such lane";
        AutomationLane lane = channel.AutomationLanes[laneIndex];
        var parts = new List<string>();
        foreach (AutomationPoint p in lane.Points)
        {
            string shape = p.Shape switch
            {
                AutomationShape.Hold => "~hold",
                AutomationShape.SCurve => "~s",
                _ => p.Curve == 0f
                    ? ""
                    : "~" + Math.Round((double)p.Curve, 3).ToString(CultureInfo.InvariantCulture)
            };
            parts.Add($"{Math.Round(p.Beats, 3)}@{Math.Round((double)p.Value, 4)}{shape}");
        }
        return parts.Count > 0 ? string.Join(" ", parts) : "empty";
    }

    /// The shortcut verb the keyboard uses: drop the lane's selected points.
    /// Undoable through the edit history, so ctrl+z puts them back.
    private bool DeleteSelectedAutomationPoints()
    {
        // Without an edit history nothing is deleted, and false lets HandleDeleteKey fall through
        // to the next kind.
        if (editHistory == null) return false;

        bool any = false;
        foreach (LaneBandView band in laneBands)
        {
            if (band.SelectedPointIndices.Count == 0) continue;

            Channel? channel = model.Song?.Channels.Find(c => c.Id == band.ChannelId);
            AutomationLane? lane = channel?.AutomationLanes.Find(l => l.Id == band.LaneId);
            // A band whose channel or lane is gone drops its stale selection and is skipped.
            if (channel == null || lane == null) { band.SelectedPointIndices.Clear(); continue; }

            // Two separate clones: the edit needs the untouched before state, and only the after
            // copy is changed. lane.Points itself is rewritten by the edit, not here.
            var before = ClonePoints(lane.Points);
            var after = ClonePoints(lane.Points);
            var doomed = new List<int>(band.SelectedPointIndices);
            // Removing from the highest index down keeps the lower indices still to remove
            // pointing at the same points. With {1, 3} selected in five points, taking 3 first and
            // then 1 is correct; taking 1 first would shift the old point 4 into index 3 and
            // remove that one instead.
            doomed.Sort((a, b) => b.CompareTo(a)); // highest first, indices stable
            foreach (int i in doomed)
            {
                // Indices that no longer fit the lane are skipped, not treated as errors.
                if (i < 0 || i >= after.Count) continue;
                // Since removal runs highest first, deleting every point of a lane leaves its
                // lowest-index point.
                if (after.Count <= 1) break; // a lane keeps at least one point
                after.RemoveAt(i);
            }
            band.SelectedPointIndices.Clear();
            // If nothing was removed (stale indices, or a lane down to one point), no edit is
            // recorded, but the selection is still cleared.
            if (after.Count == before.Count) continue;

            editHistory.Do(new SetAutomationLanePointsEdit(band.ChannelId, band.LaneId, before, after));
            // Breaking coalescing keeps the next edit from merging into this delete's undo step.
            editHistory.BreakCoalescing();
            any = true;
        }
        if (any) StatusBar.ShowTransient("Deleted selected automation point(s)");
        return any;
    }

    /// Escape's one job in the sequencer: clear the time selection.
    private void HandleEscapeKey()
    {
        if (!selection.IsEmpty) ClearSelection();
    }

    // Delete removes what's selected — order: TFX region first, then pattern
    // tricks, the last automation-lane selection, the time selection, and
    // finally the selected clips — all undoable.
    private void HandleDeleteKey()
    {
        // Each step returns true only when it removed something, so one press deletes one kind
        // only.
        if (DeleteSelectedTfxRegion()) return;
        if (DeleteSelectedTrick()) return;
        if (DeleteSelectedAutomationPoints()) return;
        if (DeleteTimeSelection()) return;
        DeleteSelectedClips();
    }

    /// Select a lane as a whole — its channel too, so the edit applies to it. A lane
    /// that is already selected stays as it is.
    private void SelectLane(LaneBandView band)
    {
        // Skipping the already-selected lane keeps SelectChannel from running again.
        if (SelectedLaneId == band.LaneId && SelectedChannelId == band.ChannelId) return;

        Channel? channel = model.Song?.Channels.Find(c => c.Id == band.ChannelId);
        if (channel != null) SelectChannel(channel, band.LaneId, fromHeader: false);
        else
        {
            // No Channel to select through; set directly.
            SelectedChannelId = band.ChannelId;
            SelectedLaneId = band.LaneId;
            // SelectChannel is not called on this path, so the explorer is refreshed by hand.
            patternExplorer?.RefreshForChannelChange();
        }
    }

    // Tricks are per lane: toggling one band leaves the channel's other lanes exactly as
    // they were.
    private void ToggleTrickMode(LaneBandView band)
    {
        // Remove returns false when the lane was not in trick mode, which turns this into a
        // toggle.
        if (!TrickModeLaneIds.Remove(band.LaneId)) TrickModeLaneIds.Add(band.LaneId);

        // Point selection does not carry across a mode switch.
        band.SelectedPointIndices.Clear();
        if (selectedTrickLaneId == band.LaneId) ClearTrickSelection();

        // Both flags force a redraw of the curves and the view after the switch.
        curvesDirty = true;
        viewDirty = true;
        RebindLaneBands(barWidth, panPx);
    }

    /// <summary>
    /// The automation lane the explorer's pattern works on — the shown channel + lane,
    /// if that lane is actually expanded. Null when nothing is shown.
    /// </summary>
    private AutomationLane? ExplorerSelectedLane()
    {
        // A selected lane whose channel is collapsed counts as nothing shown.
        if (SelectedLaneId is not { } laneId
            || SelectedChannelId is not { } channelId
            || !ExpandedLaneChannelIds.Contains(channelId))
            return null;
        Channel? channel = model.Song?.Channels.Find(c => c.Id == channelId);
        return channel?.AutomationLanes.Find(l => l.Id == laneId);
    }

    /// <summary>
    /// The selected automation lane's plain label: the sample pitch lane's own label,
    /// otherwise the target device and parameter.
    /// </summary>
    private string ExplorerSelectedLaneLabel()
    {
        AutomationLane? lane = ExplorerSelectedLane();
        if (lane == null) return "";
        Channel? channel = model.Song?.Channels.Find(c => c.Id == SelectedChannelId);
        return channel != null ? LaneLabel(channel, lane) : "";
    }

    private string LaneLabel(Channel channel, AutomationLane lane)
    {
        if (SampleClipPitchLane.Is(lane)) return "Sample pitch (cents)";

        var target = ResolveLaneTarget(channel, lane);
        // With no resolvable target the raw ParamId is shown. Otherwise the instance name is
        // preferred over the descriptor name.
        return target == null
            ? lane.ParamId
            : $"{ModuleRegistry.DeviceDisplayName(target.Value.Device, model.Song?.ModuleDefinitions)} "
              + $"{(!string.IsNullOrEmpty(target.Value.Instance.Name) ? target.Value.Instance.Name : target.Value.Desc.Name)}";
    }

    // The lane strip's own height: the row minus the channel-to-lane line.
    private int LaneStripHeight(LaneBandView band) => LaneRowHeightOf(band.LaneId, band.ChannelId) - 2;

    // handle mid-way along segment i: the point BETWEEN the two endpoints, at the
    // middle of the segment's pixel span, displayed at the curve's value there (a
    // straight line's middle = the segment's own midpoint). Non-null only while that
    // span is wide enough to grab on screen; y returned in strip-local coordinates.
    private Vector2? SegmentHandlePosition(AutomationLane lane, int i, PortDescriptor desc, float h)
    {
        // A segment needs both of its endpoints.
        if (i < 0 || i + 1 >= lane.Points.Count) return null;

        AutomationPoint a = lane.Points[i], b = lane.Points[i + 1];
        float x1 = BeatsToPixel(a.Beats, barWidth, panPx);
        float x2 = BeatsToPixel(b.Beats, barWidth, panPx);
        if (x2 - x1 < MinHandleSegmentPixels) return null;

        float mid = AutomationCurve.Between(a, b, 0.5f);
        // The +2 px offset here pairs with the localY - 2f in TryStartCurveDrag and
        // ContinueCurveDrag. Change them together or the handle and the dragged value drift apart.
        return new Vector2((x1 + x2) / 2f, ValueToLocalY(ShownLaneValue(lane, mid), desc, h) + 2f);
    }

    // Index of the segment handle nearest the cursor within grab range, or -1.
    private int NearestHandleIndex(AutomationLane lane, float localX, float localY,
        PortDescriptor desc, float h)
    {
        int best = -1;
        // Grab range is an 8 px square (the larger of the x and y gaps). Because of <=, a later
        // handle wins a tie.
        float bestDistance = 8f;
        for (int i = 0; i + 1 < lane.Points.Count; i++)
        {
            Vector2? handle = SegmentHandlePosition(lane, i, desc, h);
            if (handle == null) continue;
            float dist = MathF.Max(MathF.Abs(handle.Value.X - localX), MathF.Abs(handle.Value.Y - localY));
            if (dist <= bestDistance) { bestDistance = dist; best = i; }
        }
        return best;
    }

    // Place the band's segment handles, creating more elements only when the lane
    // grows (shrinks just hide). Normal mode shows one per segment — bow or
    // straighten any of them; Trick mode shows none. A bowed segment's handle is
    // lit so one glance shows where the shapes are.
    private void PositionSegmentHandles(LaneBandView band, AutomationLane lane, float h, bool trickMode)
    {
        // n points make n - 1 segments. Max keeps an empty lane at zero.
        int needed = trickMode ? 0 : Math.Max(0, lane.Points.Count - 1);
        // Handle elements are only ever added here and reused; surplus ones are hidden, never
        // removed.
        while (band.Handles.Count < needed)
        {
            var handle = new FilledRectangleElement(0, 0, 7, 7,
                new TVFillSolidColor(Color.Transparent), 1, band.Color);
            handle.Depth = 5;
            // Naming by count gives each new handle a distinct child name.
            band.Strip.AddChild(handle, "handle" + band.Handles.Count);
            band.Handles.Add(handle);
        }

        for (int i = 0; i < band.Handles.Count; i++)
        {
            FilledRectangleElement handle = band.Handles[i];
            // A segment too narrow for a handle hides its handle even though it is counted in
            // needed.
            if (i >= needed || SegmentHandlePosition(lane, i, band.Desc, h) is not { } pos)
            {
                DeactivateLaneDot(handle);
                continue;
            }

            bool bowed = !AutomationCurve.IsStraight(lane.Points[i]);
            bool held = curveDragBand == band && curveDragIndex == i;
            // The -3.5 offset centres the 7×7 square on the handle position.
            handle.ElementTrait<PositionTrait>().Set(new TVVector(pos.X - 3.5f, pos.Y - 3.5f));
            handle.ElementTrait<SizeTrait>().Set(new TVVector(7f, 7f));
            handle.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(
                held ? new Color(255, 210, 120) : bowed ? band.Color : Color.Transparent));
        }
    }

    // Claim a pointer-down on a curve handle: double-press straightens the segment,
    // a single press then drags the curve.
    private bool TryStartCurveDrag(LaneBandView band, AutomationLane lane, float localX,
        float localY, float h)
    {
        int index = NearestHandleIndex(lane, localX, localY, band.Desc, h);
        bool onHandle = index >= 0;

        // With Alt, the segment under the cursor is grabbed by its beat, with no handle needed.
        // Such presses are never recorded for double-press.
        if (!onHandle && IsAltDown())
            index = AutomationCurve.SegmentAt(lane.Points, PixelToBeats(localX, barWidth, panPx));
        // Returning false leaves the pointer-down unclaimed for other handlers.
        if (index < 0 || editHistory == null) return false;

        long now = Environment.TickCount64;
        // A double-press needs the same lane, the same segment and a gap of at most
        // HandleDoubleClickMs on the monotonic millisecond tick count.
        if (onHandle && lastHandlePressLane == band.LaneId && lastHandlePressIndex == index
            && now - lastHandlePressMs <= HandleDoubleClickMs)
        {
            // Without this reset, a third quick press would count as another double-press.
            lastHandlePressIndex = -1; // consumed
            SetSegmentShape(band, new[] { index }, AutomationShapePreset.Linear);
            StatusBar.ShowTransient("Segment straightened");
            return true;
        }

        if (onHandle)
        {
            lastHandlePressLane = band.LaneId;
            lastHandlePressIndex = index;
            lastHandlePressMs = now;
        }

        curveDragBand = band;
        curveDragIndex = index;
        // Drag moves are measured from these start values, so grabbing the curve does not make it
        // jump.
        curveDragStartMid = AutomationCurve.MidFraction(lane.Points[index]);
        curveDragStartValue = StoredLaneValue(lane, LocalYToValue(localY - 2f, band.Desc, h));
        band.SelectedPointIndices.Clear();
        // Capture keeps move and release events coming to this strip when the pointer leaves it.
        band.Strip.CapturePointer();
        RebindLaneBands(barWidth, panPx);
        return true;
    }

    private bool ContinueCurveDrag(LaneBandView band, float localY)
    {
        if (curveDragBand != band || curveDragIndex < 0 || editHistory == null) return false;

        AutomationLane? lane = LaneOf(band);
        // The lane may have lost its points during the drag, for example through undo. The drag
        // ends, but the event is still claimed.
        if (lane == null || curveDragIndex + 1 >= lane.Points.Count)
        {
            EndCurveDrag();
            return true;
        }

        // What's dragged is the bow's height at half-way, in value space, measured
        // from the value where the drag started.
        float h = LaneRowHeightOf(band.LaneId, band.ChannelId) - 4;
        AutomationPoint a = lane.Points[curveDragIndex], b = lane.Points[curveDragIndex + 1];
        float value = StoredLaneValue(lane, LocalYToValue(localY - 2f, band.Desc, h));
        // When no curve fits the move, it is ignored and the drag stays alive.
        if (AutomationCurve.CurveForDrag(a.Value, b.Value, curveDragStartMid,
                value - curveDragStartValue) is not { } curve)
            return true;
        // Skipping an unchanged curve avoids pushing an identical edit.
        if (a.Shape == AutomationShape.Bezier && a.Curve == curve) return true;

        var before = ClonePoints(lane.Points);
        var after = AutomationCurve.WithShape(lane.Points, new[] { curveDragIndex }, AutomationShape.Bezier, curve);
        // Coalescing is not broken here; EndCurveDrag breaks it when the drag ends.
        editHistory.Do(new SetAutomationLanePointsEdit(band.ChannelId, band.LaneId, before, after));
        return true;
    }

    private bool FinishCurveDrag(LaneBandView band)
    {
        if (curveDragBand != band) return false;
        EndCurveDrag();
        RebindLaneBands(barWidth, panPx);
        return true;
    }

    private void EndCurveDrag()
    {
        editHistory?.BreakCoalescing();
        curveDragBand = null;
        curveDragIndex = -1;
    }

    /// One edit rewriting the start point's shape (a whole segment) of every
    /// segment in starts — the shared write behind the segment context menu and
    /// the handle double-click.
    private void SetSegmentShape(LaneBandView band, IEnumerable<int> starts, AutomationShapePreset preset)
    {
        AutomationLane? lane = LaneOf(band);
        if (lane == null || editHistory == null) return;
        (AutomationShape shape, float curve) = AutomationCurve.Of(preset);
        var before = ClonePoints(lane.Points);
        var after = AutomationCurve.WithShape(lane.Points, starts, shape, curve);
        editHistory.Do(new SetAutomationLanePointsEdit(band.ChannelId, band.LaneId, before, after));
        editHistory.BreakCoalescing();
    }

    // Right-click on a segment's handle opens the segment-shape menu for the
    // nearest segment.
    private bool TryOpenSegmentMenu(LaneBandView band, AutomationLane lane, float localX,
        float localY, Vector2 screenPos)
    {
        // This is the same value height ContinueCurveDrag uses, so hit-testing matches the drawn
        // handles.
        float h = LaneRowHeightOf(band.LaneId, band.ChannelId) - 4;
        int index = NearestHandleIndex(lane, localX, localY, band.Desc, h);
        if (index < 0) return false;

        // Only one lane menu is open at a time; any previous one is killed first.
        laneMenu?.Kill();
        laneMenu = new FruitPopupMenu(SegmentShapeItems(band, lane, new[] { index }), 220, null);
        laneMenu.ElementTrait<PositionTrait>().Set(new TVVector(screenPos.X, screenPos.Y));
        StaticResources.RootWindow.AddChild(laneMenu, "segment-menu");
        return true;
    }

    // One item per curve preset, ticked when every targeted segment already holds
    // it; applying writes all as one undo point.
    private List<MenuItemModel> SegmentShapeItems(LaneBandView band, AutomationLane lane,
        IReadOnlyCollection<int> starts)
    {
        // Starts without a following point are dropped. If none remain, every item is disabled and
        // none is ticked.
        var segments = starts.Where(i => i >= 0 && i + 1 < lane.Points.Count).ToList();
        var items = new List<MenuItemModel>();
        foreach ((AutomationShapePreset preset, string label) in SegmentPresetLabels)
        {
            // The Count guard is needed because All over an empty list is true.
            bool chosen = segments.Count > 0 && segments.All(i =>
                AutomationCurve.PresetOf(lane.Points[i]) == preset);
            items.Add(new MenuItemModel
            {
                Text = label,
                Icon = chosen ? UIFont.Icon(UIFont.Symbol.check) : null,
                Enabled = segments.Count > 0,
                Action = _ => SetSegmentShape(band, segments, preset)
            });
        }
        return items;
    }

    // Inner vertices of a segment that is not straight, about one per 3 px of its
    // width (2 to 256). A segment wholly off screen adds none, unless it holds.
    private void AddSegmentVertices(AutomationCurveElement curve, AutomationLane lane, int i, PortDescriptor desc,
        float h, float bw, float pan, float yOffset)
    {
        if (i + 1 >= lane.Points.Count || AutomationCurve.IsStraight(lane.Points[i])) return;
        AutomationPoint p = lane.Points[i];
        AutomationPoint n = lane.Points[i + 1];
        float x1 = BeatsToPixel(p.Beats, bw, pan);
        float x2 = BeatsToPixel(n.Beats, bw, pan);
        // The 4 px margin keeps a segment that just touches the edge. Hold segments are added even
        // when wholly off screen.
        if ((x2 < -4f || x1 > bodyWidth + 4f) && p.Shape != AutomationShape.Hold) return;
        // For example, 300 px gives 100 steps, 3 px gives 1 (raised to 2), and 1200 px gives 400
        // (capped at 256).
        int steps = Math.Clamp((int)((x2 - x1) / 3f), 2, 256);
        foreach ((double beats, float mid) in AutomationCurve.InnerVertices(p, n, steps))
            curve.Points.Add(new Vector2(
                BeatsToPixel(beats, bw, pan),
                ValueToLocalY(ShownLaneValue(lane, mid), desc, h) + yOffset
            ));
    }

    private List<MenuItemModel> ImportMenuItems()
    {
        var items = new List<MenuItemModel>();
        // Until the service host has started no importers are listed, and the placeholder item
        // shows instead.
        if (ServiceHost.Started)
            foreach ((Selbevex.Services.IMuzeService svc, Selbevex.Services.ISongImporter imp) in ServiceHost.Registry.SongImporters())
            {
                string text = imp.ImportLabel;
                items.Add(new MenuItemModel
                {
                    Text = text,
                    Icon = UIFont.Icon(UIFont.Symbol.download),
                    Enabled = imp.UnavailableReason == null,
                    Action = _ => studioGame?.MenuImport(svc, imp)
                });
            }
        if (items.Count == 0)
            items.Add(new MenuItemModel { Text = "No importers are on (Preferences > Services)", Icon = null, Enabled = false });
        return items;
    }
}
