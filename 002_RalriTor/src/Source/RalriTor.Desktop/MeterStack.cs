using Selbevex.Audio;
using Selbevex.Core;
using GustUI.Elements;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// The declared meters drawn end to end above a control - reduction bars, level gauges,
/// stepped lamps, gate lamps - one event path for every module on the chain.
/// </summary>
internal sealed class MeterStack
{
    /// <summary>One meter's pixel width.</summary>
    public const int TrackWidth = 12;

    /// <summary>The gap between adjacent tracks.</summary>
    public const int TrackGap = 2;

    private static readonly Color Backdrop = new(18, 18, 24);
    private static readonly Color Border = new(48, 52, 64);
    private static readonly Color Reduction = new(226, 164, 78);

    /// <summary>The colour of a signal level bar - neutral, so it reads as signal not gain reduction.</summary>
    private static readonly Color Level = new(84, 108, 140);

    /// <summary>The lit part of a lamp.</summary>
    private static readonly Color Open = new(95, 224, 160);

    /// <summary>
    /// The target-level marker - neutral, so it does not read as the gain reduction the
    /// meter carries.
    /// </summary>
    private static readonly Color MarkerLine = new(238, 242, 250);

    /// <summary>A white end on the marker, so its extent reads against the track.</summary>
    private static readonly Color MarkerNib = new(255, 255, 255);

    /// <summary>The marker's pixel thickness - one bar, with nibs, not a border.</summary>
    private const int MarkerHeight = 6;

    /// <summary>
    /// The state of one built bar. Pump reads and moves it.
    /// </summary>
    private sealed class Live
    {
        public Guid ComponentId;
        public string MeterId = "";
        public float FloorDb;
        public FilledRectangleElement Bar = null!;
        public FilledRectangleElement Track = null!;
        public float TrackHeight;
        /// <summary>
        /// A fraction of TrackHeight, eased towards the reading over frames. A FromCentre gauge
        /// keeps its sign here.
        /// </summary>
        public float Shown;
        public Shape Kind;
        public MeterKind MeterKind;
    }

    /// <summary>The way one reading fills its bar.</summary>
    private enum Shape
    {
        /// <summary>Hangs from the track top - a reduction meter.</summary>
        FromTop,

        /// <summary>Rises from the bottom - a level meter.</summary>
        FromBottom,

        /// <summary>A single line on a level, no bar - a target marker.</summary>
        Line,

        /// <summary>Hangs from the top of the level bar it shares a track with.</summary>
        OffTheLevel,

        /// <summary>Grows out from a line at the track's centre - a bipolar reading.</summary>
        FromCentre,

        /// <summary>Rises from the bottom like a level - a noise gate open.</summary>
        Lamp
    }

    /// <summary>
    /// Each frame closes 18% of the remaining gap. From 1.0 towards 0 the bar shows 0.82, then
    /// about 0.67.
    /// </summary>
    private const float FallPerFrame = 0.18f;
    private readonly List<Live> live = new();

    /// <summary>The gauges the control asks its component's audio for.</summary>
    public static IReadOnlyList<MeterDescriptor> Declared(ModuleInstance component)
    {
        // A module the registry does not know declares no meters, so it gets an empty stack.
        var all = ModuleRegistry.Find(component)?.Meters ?? Array.Empty<MeterDescriptor>();

        // The settable meters are indicators in the layout, not gauges: folding them here
        // too would draw each twice.
        return Array.Exists(all, m => !IsGauge(m)) ? Array.FindAll(all, IsGauge) : all;
    }

    /// <summary>Whether a meter is drawn as a gauge rather than named as an indicator.</summary>
    private static bool IsGauge(MeterDescriptor meter) => meter.Kind is not (MeterKind.Parameter or MeterKind.Toggle);

    /// <summary>Every gauge across the device's components, paired with its owner - one stack for the whole chain.</summary>
    public static List<(ModuleInstance Component, MeterDescriptor Meter)> Declared(ChainDevice device)
    {
        // The order is component order, then each component's own declaration order. Track sharing
        // depends on it, because a sharing meter joins the meter just before it.
        var all = new List<(ModuleInstance Component, MeterDescriptor Meter)>();
        foreach (var component in device.Components)
        {
            foreach (var meter in Declared(component))
            {
                all.Add((component, meter));
            }
        }

        return all;
    }

    /// <summary>One bay's width, from the meters handed in - the layout asks it before anything is built.</summary>
    public static float BayWidth(IEnumerable<MeterDescriptor> meters) => TrackCount(meters) * (TrackWidth + TrackGap);

    /// <summary>How many tracks the set needs - a sharing meter takes no bay of its own.</summary>
    public static int TrackCount(IEnumerable<MeterDescriptor> meters)
    {
        // The first meter always opens a track, even if it says it shares, because there is
        // nothing before it to share. For example, [level, shared reduction, lamp] needs 2 tracks,
        // so BayWidth is 2 × 14 = 28.
        int n = 0;
        bool first = true;
        foreach (var meter in meters)
        {
            if (first || !meter.SharesTrack)
            {
                n++;
            }

            first = false;
        }

        return n;
    }

    /// <summary>Whether live meters are requested from the audio taps on every pump.</summary>
    public bool RequestsLive { get; init; }

    /// <summary>Forgets the last render's gauges, so the next pump has nothing to move.</summary>
    public void Clear() => live.Clear();

    /// <summary>Builds one track per meter from x, height tall, each hanging a bar - the component's gauges, not a fixed two.</summary>
    public FilledRectangleElement Build(
        FilledRectangleElement host, ModuleInstance component, IEnumerable<MeterDescriptor> meters,
        float x, float y, float height, FilledRectangleElement? shareWith = null)
    {
        int track = 0;
        // With no meters and no shareWith, Build hands back null.
        FilledRectangleElement last = shareWith!;
        foreach (var meter in meters)
        {
            // A sharing meter joins whatever track the previous meter used. When shareWith is
            // given, that can be the caller's track.
            bool fresh = !meter.SharesTrack || last == null;
            // x advances only for fresh tracks, so sharing meters leave no gap.
            last = One(host, component, meter, x + (track * (TrackWidth + TrackGap)), y, height, fresh ? null : last);
            if (fresh)
            {
                track++;
            }
        }

        // The one the group hands the NEXT device - the last track this group built, or the
        // one it was given when a descriptor shared it.
        return last;
    }

    private FilledRectangleElement One(
        FilledRectangleElement host, ModuleInstance component, MeterDescriptor meter,
        float x, float y, float height, FilledRectangleElement? shareWith)
    {
        // A shared track is not rebuilt, so a sharing meter adds no ticks or centre line of its
        // own.
        var track = shareWith ?? NewTrack(host, meter, x, y, height);
        switch (meter.Kind)
        {
            // A one-bar marker with nibs at both ends, moved to the meter's value.
            case MeterKind.Marker:
                // A transparent 6-pixel holder: a 2-pixel line at y 2, and 3-pixel nibs that run
                // the full height at each end.
                var marker = new FilledRectangleElement(0, 0, TrackWidth, MarkerHeight,
                    new TVFillSolidColor(Color.Transparent), 0);
                marker.AddChild(new FilledRectangleElement(0, 2, TrackWidth, 2,
                    new TVFillSolidColor(MarkerLine), 0), "line");

                // The nibs mark where the bar ends.
                marker.AddChild(new FilledRectangleElement(0, 0, 3, MarkerHeight, new TVFillSolidColor(MarkerNib), 0), "nib-left");
                // TrackWidth - 3 = 9 puts the right nib flush with the track's right edge.
                marker.AddChild(new FilledRectangleElement(TrackWidth - 3, 0, 3, MarkerHeight, new TVFillSolidColor(MarkerNib), 0), "nib-right");
                track.AddChild(marker, "threshold");
                Watch(component, meter, marker, track, height, Shape.Line);
                break;

            // From the track's MIDDLE outward, not from the top - so which way a reading
            // leans stays legible: negative hangs down, positive rises up.
            case MeterKind.LevelRight:
            case MeterKind.LevelLeft:
                // It starts at the centre with zero height. Pump sets both the size and the
                // position.
                var centred = new FilledRectangleElement(1, (int)(height / 2), TrackWidth - 2, 0,
                    new TVFillSolidColor(Level), 0);
                track.AddChild(centred, "centred");
                Watch(component, meter, centred, track, height, Shape.FromCentre);
                break;

            // A gate open = the track lit; closed = dark.
            case MeterKind.Lamp:
                // It starts collapsed at the bottom edge. Pump grows it upward.
                var lamp = new FilledRectangleElement(1, (int)height - 1, TrackWidth - 2, 0,
                    new TVFillSolidColor(Open), 0);
                track.AddChild(lamp, "lamp");
                Watch(component, meter, lamp, track, height, Shape.Lamp);
                break;

            // A level rising from the bottom.
            case MeterKind.StepLamp:
                var step = new FilledRectangleElement(1, (int)height - 3, TrackWidth - 2, 0,
                    new TVFillSolidColor(Level), 0);
                track.AddChild(step, "level");
                Watch(component, meter, step, track, height, Shape.FromBottom);
                break;

            default:
                // It is anchored just inside the top border. Pump only changes its height, not its
                // position.
                var bar = new FilledRectangleElement(1, 1, TrackWidth - 2, 0,
                    new TVFillSolidColor(Reduction), 0);
                track.AddChild(bar, "bar");

                // A sharing meter ARRIVES at a track another built: it hangs its bar off
                // the level already in that track rather than off the track top.
                Watch(component, meter, bar, track, height, shareWith != null ? Shape.OffTheLevel : Shape.FromTop);
                break;
        }

        return track;
    }

    private static FilledRectangleElement NewTrack(FilledRectangleElement host, MeterDescriptor meter, float x, float y, float height)
    {
        // A 1-pixel border, so every child is inset by 1. This is why Watch stores height - 2 as
        // TrackHeight.
        var track = new FilledRectangleElement((int)x, (int)y, TrackWidth, (int)height, new TVFillSolidColor(Backdrop), 1, Border);
        host.AddChild(track, $"meter-{meter.Id}");
        // A centred meter gets a midline in place of dB ticks.
        if (meter.Kind is MeterKind.LevelRight or MeterKind.LevelLeft)
        {
            track.AddChild(new FilledRectangleElement(1, (int)(height / 2), TrackWidth - 2, 1, new TVFillSolidColor(Border), 0), "centre");
            return track;
        }

        if (meter.Kind == MeterKind.Lamp)
        {
            return track; // a gate is dark or lit - no scale to mark
        }

        // A tick every 10 dB below 0 while it stays above FloorDb. With FloorDb -40 and height
        // 102, ticks fall at y 25, 50 and 75. When FloorDb is -10 or higher, no tick is drawn.
        for (float db = -10f; db > meter.FloorDb; db -= 10f)
        {
            int tick = (int)((db / meter.FloorDb) * (height - 2f));
            track.AddChild(new FilledRectangleElement(1, tick, TrackWidth - 2, 1, new TVFillSolidColor(Border), 0), $"tick{(int)db}");
        }

        return track;
    }

    /// <summary>Registers a live bar, keyed by component + meter - the same id can hold a reading per component.</summary>
    private void Watch(
        ModuleInstance component, MeterDescriptor meter, FilledRectangleElement bar,
        FilledRectangleElement track, float height, Shape shape) => live.Add(new Live
        {
            ComponentId = component.Id,
            MeterId = meter.Id,
            FloorDb = meter.FloorDb,
            Bar = bar,
            Track = track,
            TrackHeight = height - 2f,
            Kind = shape,
            MeterKind = meter.Kind
        });

    /// <summary>Moves every gauge a frame's way towards its reading - attack fast, fall slow.</summary>
    public void Pump(Guid channelId)
    {
        // With nothing built, it skips asking the taps for live readings at all.
        if (live.Count == 0)
        {
            return;
        }

        if (RequestsLive)
        {
            AudioTaps.WantLive();
        }

        foreach (var meter in live)
        {
            // has is false when no reading arrived. MeterReadout decides what that shows.
            bool has = RalriTor.Audio.SongAudioBridge.TryGetLiveMeter(channelId, meter.ComponentId, meter.MeterId, out float amount);

            var shown = MeterReadout.Target(meter.MeterKind, has, amount, meter.FloorDb);
            // A null target leaves the gauge where it was this frame.
            if (shown != null)
            {
                // A falling bar moves 18% of the way per frame. For example, shown 0.5 with target
                // 0.2 becomes 0.5 - 0.3 × 0.18 = 0.446.
                float target = shown.Value;

                // A CENTRED gauge must FOLLOW its reading: an attack-only approach would
                // leave a centre reading still hanging an old offset. A line marker jumps;
                // a hanging bar attacks and falls.
                meter.Shown = meter.Kind == Shape.Line || (meter.Kind != Shape.FromCentre && target > meter.Shown)
                    ? target
                    : meter.Shown + ((target - meter.Shown) * FallPerFrame);
            }
        }

        // A second pass, after every value has moved. This way an OffTheLevel bar reads the
        // level's value from this frame, not the last.
        foreach (var meter in live)
        {
            // A negative Shown draws nothing here. Only FromCentre uses the sign.
            float extent = Math.Max(0f, meter.Shown * meter.TrackHeight);
            switch (meter.Kind)
            {
                // With TrackHeight 100 and Shown 0.5, the marker's top sits at 100 - 50 - 3 = 47,
                // clamped to 0 through 94.
                case Shape.Line:
                    // A one-bar marker centred on the meter's value, kept inside the track.
                    meter.Bar.Set<PositionTrait>(new TVVector(0, Math.Clamp(meter.TrackHeight - extent - (MarkerHeight / 2f), 0f, meter.TrackHeight - MarkerHeight)));
                    break;

                // Grows out from the centre line either way, so a player reads WHICH way
                // as well as how far.
                case Shape.FromCentre:
                    float half = meter.TrackHeight / 2f;
                    // With TrackHeight 100, Shown 0.4 gives a 20-pixel bar at y 31, rising from
                    // the centre. Shown -0.4 puts it at y 51, hanging down.
                    float reach = Math.Abs(meter.Shown) * half;
                    meter.Bar.Set<SizeTrait>(new TVVector(TrackWidth - 2, reach));
                    meter.Bar.Set<PositionTrait>(new TVVector(1, (meter.Shown >= 0 ? half - reach : half) + 1));
                    break;

                case Shape.FromBottom:
                case Shape.Lamp:
                    meter.Bar.Set<SizeTrait>(new TVVector(TrackWidth - 2, extent));
                    // It is anchored to the bottom. The +1 clears the track's top border.
                    meter.Bar.Set<PositionTrait>(new TVVector(1, meter.TrackHeight - extent + 1));
                    break;

                // Hangs down from the top of the level bar in the same track, kept inside
                // the track.
                case Shape.OffTheLevel:
                    // The y of the level bar's top. A level at 0.3 in a 100-pixel track puts it at
                    // 70.
                    float level = meter.TrackHeight - LevelExtentIn(meter.Track);
                    meter.Bar.Set<SizeTrait>(new TVVector(TrackWidth - 2, extent));
                    // The clamp keeps a long bar from running past the track bottom: its top is
                    // never lower than TrackHeight - extent.
                    meter.Bar.Set<PositionTrait>(new TVVector(1, Math.Clamp(level, 0f, Math.Max(0f, meter.TrackHeight - extent)) + 1));
                    break;
                default:
                    meter.Bar.Set<SizeTrait>(new TVVector(TrackWidth - 2, extent));
                    break;
            }
        }
    }

    /// <summary>How far up the scale the level bar inside a track sits.</summary>
    private float LevelExtentIn(FilledRectangleElement track)
    {
        foreach (var meter in live)
        {
            // It takes the first FromBottom bar in the same track. Lamps and other shapes are not
            // counted as the level.
            if (ReferenceEquals(meter.Track, track) && meter.Kind == Shape.FromBottom)
            {
                return meter.Shown * meter.TrackHeight;
            }
        }

        return 0f;
    }
}
