using System;
using System.Collections.Generic;
using System.Linq;
using GustUI.Elements;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

public partial class SequencerView
{
    /// <summary>Height of a trigger-FX lane row and of an add row, as the row layout counts them.</summary>
    private const int LaneExtraRowHeight = 26;

    /// <summary>
    /// Visits the rows under each shown channel in the order the row layout stacks them: its TFX lanes and their add
    /// row when the channel's TFX are expanded, then its automation lanes and their add row when those are.
    /// </summary>
    private void ForEachLaneRow(Action<Channel, TfxLane, int> tfxLane, Action<Channel, int> addTfx,
        Action<Channel, AutomationLane, int> automationLane, Action<Channel, int> addLane)
    {
        if (model.Song == null) return;
        for (int row = 0; row < model.ChannelCount; row++)
        {
            Channel channel = ChannelAt(row);
            if (channel == null || RowIsHidden(row)) continue;
            int y = (int)RowScreenTop(row) + RowHeightOf(row);
            if (ExpandedTfxChannelIds.Contains(channel.Id))
            {
                foreach (TfxLane lane in channel.TfxLanes)
                {
                    tfxLane(channel, lane, y);
                    y += LaneExtraRowHeight;
                }
                if (ShowsAddTfxRow(channel))
                {
                    addTfx(channel, y);
                    y += LaneExtraRowHeight;
                }
            }
            if (ExpandedLaneChannelIds.Contains(channel.Id))
            {
                foreach (AutomationLane lane in channel.AutomationLanes)
                {
                    automationLane(channel, lane, y);
                    y += LaneRowHeightOf(lane.Id, channel.Id);
                }
                addLane(channel, y);
            }
        }
    }

    /// <summary>Builds the rows under every channel that shows its TFX or automation lanes.</summary>
    private void BuildLaneBands()
    {
        if (model.Song == null || gutterPanel == null || bodyPanel == null) return;
        ForEachLaneRow(BuildTfxBandRow, BuildAddTfxRow, BuildLaneBandRow, BuildAddLaneRow);
        curvesDirty = true;
    }

    /// <summary>Moves the built lane rows to where the row layout now puts them (after a scroll or a resize).</summary>
    private void PositionLaneRows()
    {
        void Place(Element element, int x, int y, int? height = null)
        {
            if (element == null) return;
            element.Set<PositionTrait>(new TVVector(x, y));
            if (height is int h)
            {
                var size = element.ElementTrait<SizeTrait>();
                size.Set(new TVVector(size.Value().X, h));
            }
        }

        ForEachLaneRow(
            (channel, lane, y) =>
            {
                TfxBandView band = tfxBands.Find(b => b.LaneId == lane.Id && b.ChannelId == channel.Id);
                if (band == null) return;
                Place(band.GutterRoot, LaneIndentOf(channel.Id), y);
                Place(band.Strip, 0, y);
            },
            (channel, y) => Place(addTfxRows.Find(r => r.ChannelId == channel.Id)?.Root, LaneIndentOf(channel.Id), y),
            (channel, lane, y) =>
            {
                LaneBandView band = laneBands.Find(b => b.LaneId == lane.Id && b.ChannelId == channel.Id);
                if (band == null) return;
                int height = LaneRowHeightOf(lane.Id, channel.Id) - 2;
                Place(band.GutterRoot, LaneIndentOf(channel.Id), y, height);
                Place(band.Strip, 0, y, height);
            },
            (channel, y) => Place(addLaneRows.Find(r => r.ChannelId == channel.Id)?.Root, LaneIndentOf(channel.Id), y));
    }

    /// <summary>
    /// Lays each automation lane of a channel whose lanes are folded away as a faint curve over the channel's own row,
    /// so the automation stays in sight.
    /// </summary>
    private void BuildOverlayCurves()
    {
        if (model.Song == null || bodyPanel == null) return;
        int index = 0;
        for (int row = 0; row < model.ChannelCount; row++)
        {
            Channel channel = ChannelAt(row);
            if (channel == null || RowIsHidden(row) || ExpandedLaneChannelIds.Contains(channel.Id)) continue;
            foreach (AutomationLane lane in channel.AutomationLanes)
            {
                var curve = new AutomationCurveElement { LineColor = AutomationPalette.At(index++) * 0.7f, Thickness = 1 };
                curve.Set<PositionTrait>(new TVVector(0, RowScreenTop(row) + 1));
                curve.Set<SizeTrait>(new TVVector(bodyWidth, Math.Max(1, RowHeightOf(row) - 2)));
                curve.Depth = DepthOverlayCurve;
                bodyPanel.AddChild(curve, "overlay-" + lane.Id);
                overlayCurves.Add(new OverlayCurveView { ChannelId = channel.Id, LaneId = lane.Id, Curve = curve });
            }
        }
        curvesDirty = true;
    }

    /// <summary>Redraws every overlay curve at the current zoom and scroll, scaled to its row.</summary>
    private void RebindOverlayCurves(float bw, float pan)
    {
        foreach (OverlayCurveView overlay in overlayCurves)
        {
            Channel channel = model.Song?.Channels.Find(c => c.Id == overlay.ChannelId);
            AutomationLane lane = channel?.AutomationLanes.Find(l => l.Id == overlay.LaneId);
            overlay.Curve.Points.Clear();
            if (channel == null || lane == null) continue;
            PortDescriptor desc = ResolveLaneTarget(channel, lane)?.Item3
                ?? new PortDescriptor { Id = lane.ParamId, Name = lane.ParamId, Min = 0f, Max = 1f };
            float h = Math.Max(1f, overlay.Curve.GetSize().AsXna.Y);
            AddCurvePoints(overlay.Curve, lane, desc, h, bw, pan, 0f, LaneParameterValue(channel, lane, desc),
                TrickModeLaneIds.Contains(lane.Id));
        }
    }

    /// <summary>
    /// The lane's curve into <paramref name="curve"/>, in the strip's pixels: from the song's start through every point
    /// (bent segments with their inner vertices) to the song's end. With <paramref name="tricks"/> the curve is the
    /// lane with its trick regions applied, sampled across what is in view.
    /// </summary>
    private void AddCurvePoints(AutomationCurveElement curve, AutomationLane lane, PortDescriptor desc, float h, float bw,
        float pan, float contentTop, float restValue, bool tricks)
    {
        curve.Points.Clear();
        float Y(float shown) => ValueToLocalY(shown, desc, h) + contentTop;

        if (tricks)
        {
            float range = desc.Max - desc.Min;
            for (float x = 0; x <= bodyWidth + 3f; x += 3f)
            {
                double beats = Math.Max(0, PixelToBeats(x, bw, pan));
                float value = ShownLaneValue(lane, SampleLaneAt(lane, beats, desc, restValue));
                int region = TrickLaneMath.IndexAt(lane.TrickRegions, beats);
                if (region >= 0)
                    value = Math.Clamp(value + TrickPhase.Sample(lane.TrickRegions[region], beats) * range / 2f, desc.Min, desc.Max);
                curve.Points.Add(new Vector2(x, Y(value)));
            }
            return;
        }

        float start = AutomationLaneSampling.ValueAtStart(lane, restValue);
        curve.Points.Add(new Vector2(BeatsToPixel(0.0, bw, pan), Y(lane.Points.Count > 0 ? ShownLaneValue(lane, start) : start)));
        for (int i = 0; i < lane.Points.Count; i++)
        {
            AutomationPoint point = lane.Points[i];
            curve.Points.Add(new Vector2(BeatsToPixel(point.Beats, bw, pan), Y(ShownLaneValue(lane, point.Value))));
            AddSegmentVertices(curve, lane, i, desc, h, bw, pan, contentTop);
        }
        float end = AutomationLaneSampling.ValueAtEnd(lane, restValue);
        double endBeats = Math.Max(SongEndBeats(), lane.Points.Count > 0 ? lane.Points[^1].Beats : 0);
        curve.Points.Add(new Vector2(BeatsToPixel(endBeats, bw, pan), Y(lane.Points.Count > 0 ? ShownLaneValue(lane, end) : end)));
    }

    /// <summary>
    /// The parameter's resting value, which the lane shows before its first point: the stored value of the port it
    /// drives, else the port's default.
    /// </summary>
    private float LaneParameterValue(Channel channel, AutomationLane lane, PortDescriptor desc)
    {
        if (ResolveLaneTarget(channel, lane) is { } target && target.Item2.Params.TryGetValue(target.Item3.Id, out float stored))
            return Math.Clamp(stored, desc.Min, desc.Max);
        return Math.Clamp(desc.Default, desc.Min, desc.Max);
    }

    /// <summary>Shows the snap guide at the edge a drag snaps to, or hides it while nothing snaps.</summary>
    private void BindSnapGuide(float bw, float pan)
    {
        if (snapGuide == null) return;
        snapGuide.Visible = snapGuideTick.HasValue;
        if (snapGuideTick is int tick)
            snapGuide.Set<PositionTrait>(new TVVector(tick / (float)SongTiming.TicksPerBar * bw - pan, 0));
    }

    /// <summary>Whether the playhead stands in a section, which "Loop the section at the playhead" needs.</summary>
    private bool HasSectionAtPlayhead() => MarkerSong != null && SongMarkers.SectionAt(MarkerSong, PlayheadTick()) != null;

    /// <summary>The clips a dragged clip's edges snap to: every clip on a row in view.</summary>
    private IEnumerable<LoopClip> SnapCandidates()
    {
        if (model.Song == null) yield break;
        for (int row = 0; row < model.ChannelCount; row++)
        {
            Channel channel = ChannelAt(row);
            if (channel == null || RowIsHidden(row)) continue;
            foreach (LoopClip clip in channel.Clips)
                yield return clip;
        }
    }

    /// <summary>Where the song's content ends, in beats.</summary>
    private double SongEndBeats() => ContentEndBars() * PatternBeats.PerBar;
}
