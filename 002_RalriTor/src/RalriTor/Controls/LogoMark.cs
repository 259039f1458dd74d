/*
 * Draws an animated disc logo on a square element: a stroke runs along a curved slot, two coloured
 * masks fill the disc from the rims up to the slot's edges, and a diagonal highlight passes over.
 * A stopwatch drives one timeline, read through Seconds, which Draw turns into draw, sweep and
 * gloss phases; a replay runs that timeline backwards and then forwards. Geometry comes from two
 * Catmull-Rom edge tables evaluated at u from -1 to 1 across the disc, resampled into per-column
 * buffers whenever the rendered radius changes. The stroke and both masks reuse the same
 * upper/lower buffers, so each is built and drawn before the next build overwrites them.
 */
using GustUI;
using GustUI.Controls;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace RalriTor;

// The brand mark: a disc with a green mask swept in from the top and a
// magenta mask swept in from the bottom, preceded by a drawn centre line and
// followed by a passing highlight.
public sealed class LogoMark : FilledRectangleElement
{
    /// <summary>
    /// Vertical scale of the disc: its half height at column u is Squash * radius * sqrt(1 - u*u),
    /// used by the mask rims, the sampling density and the gloss clip.
    /// </summary>
    const float Squash = 0.9811f;

    static readonly Color Green = new Color(0x27, 0xf8, 0x36);
    static readonly Color MagentaTop = new Color(0xe1, 0x17, 0xd6);    // upper-left face
    static readonly Color MagentaBottom = new Color(0xff, 0x05, 0xc7); // lower-right face

    /// <summary>
    /// A mark fixed at its finished state: Seconds returns GlossEnd, Settled is true, and no press
    /// handler is attached.
    /// </summary>
    public static LogoMark Still(int diameter) => new(diameter, still: true);

    public LogoMark(int diameter) : this(diameter, false) { }

    private LogoMark(int diameter, bool still)
        : base(0, 0, diameter, diameter,
              new TVFillSolidColor(Color.Transparent))
    {
        this.still = still;
        if (still) return;
        Set<OnMousePress>(new TVEvent<ClickEventArgs>(args =>
        {
            // Only a press inside the disc answers.
            var size = this.GetSize().AsXna;
            // Offset of the press from the element's centre; the disc radius is half the smaller
            // side, as in Draw.
            var p = new Vector2(args.RelativeMousePosition.X - size.X * 0.5f,
                                args.RelativeMousePosition.Y - size.Y * 0.5f);
            // Replay itself ignores presses that come before the current run has settled.
            if (p.Length() <= System.Math.Min(size.X, size.Y) * 0.5f) Replay();
        }));
    }

    /// <summary>
    /// Started at construction, so a non-still mark begins animating as soon as it exists; Restart
    /// and Replay reset it.
    /// </summary>
    readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Gloss band buffers, fixed at Samples columns and separate from the per-resolution buffers
    /// used by the masks and the stroke.
    /// </summary>
    readonly Vector2[] glossUpper = new Vector2[Samples], glossLower = new Vector2[Samples];
    readonly Vector2[] glossUpperNormals = new Vector2[Samples], glossLowerNormals = new Vector2[Samples];

    const float DrawStart = 0f, DrawEnd = 1.45f;                    // the centre line is drawn
    const float SweepStart = 1.45f, SweepEnd = 2.55f;               // the masks sweep in
    const float LineFadeEnd = 1.95f;
    const float GlossStart = 2.65f, GlossEnd = 3.55f;
    /// <summary>
    /// Time to run the whole timeline backwards at RewindRate: GlossEnd / 2 = 1.775 seconds.
    /// </summary>
    const float RewindSeconds = 1.775f;
    const int Samples = 64;

    // A replay runs the drawing backwards at twice its speed, then forwards again.
    const float RewindRate = 2f;
    /// <summary>
    /// While set, Seconds maps the stopwatch through the rewind-then-forward curve; Restart clears
    /// it.
    /// </summary>
    bool replaying;
    readonly bool still;

    /// <summary>
    /// Plays the timeline forwards from zero, even in the middle of a run.
    /// </summary>
    public void Restart() { replaying = false; clock.Restart(); }
    public void Replay()
    {
        // Ignored until the current run has finished, so repeated presses cannot stack rewinds.
        if (!Settled) return;
        replaying = true;
        clock.Restart();
    }

    public float Seconds
    {
        get
        {
            if (still) return GlossEnd;
            float t = (float)clock.Elapsed.TotalSeconds;
            if (!replaying) return t;
            // Example: 0.5 s into a replay gives 3.55 - 1.0 = 2.55, the end of the sweep; at 1.775
            // s it reaches 0, then counts up again, so 3 s gives 1.225.
            return t < RewindSeconds ? GlossEnd - t * RewindRate : t - RewindSeconds;
        }
    }
    /// <summary>
    /// A replay lasts RewindSeconds plus GlossEnd, 1.775 + 3.55 = 5.325 seconds of stopwatch time;
    /// a plain run lasts GlossEnd.
    /// </summary>
    public bool Settled => still || (float)clock.Elapsed.TotalSeconds >= (replaying ? 5.325f : GlossEnd);
    // Seconds since the mark came to rest, replay included.
    public float SecondsSinceSettled => still ? 0f : (float)clock.Elapsed.TotalSeconds - (replaying ? 5.325f : GlossEnd);
    /// <summary>
    /// True only while a replay is unfinished; a still mark never reports it.
    /// </summary>
    public bool Replaying => replaying && !Settled;

    /// <summary>
    /// When set, Draw stops after the underlay and draws none of the mark.
    /// </summary>
    public bool Covered { get; set; }

    public override void Draw()
    {
        base.Draw(); // the page underlay
        var size = this.GetSize().AsXna;
        // The disc radius is half the smaller side; at one pixel or less nothing more is drawn.
        float r = System.Math.Min(size.X, size.Y) * 0.5f;
        if (r <= 1f || Covered) return;

        var position = this.GetActualXnaPosition();
        var centre = new Vector2(position.X + size.X * 0.5f, position.Y + size.Y * 0.5f);
        DrawManager manager = StaticResources.DrawManager;
        // Sampling works in render pixels, so the column spacing follows the actual output scale.
        Resample(r * manager.RenderScale);

        // All three phases come from one time value, so the stroke, masks and gloss stay in step
        // during a rewind too.
        float t = Seconds;
        float draw = Ease.InOutCubic(Ease.Phase(t, DrawStart, DrawEnd));
        float sweep = Ease.InOutCubic(Ease.Phase(t, SweepStart, SweepEnd));
        float gloss = Ease.Phase(t, GlossStart, GlossEnd);

        // The stroke is drawn only until the sweep completes, and its opacity falls to zero
        // between SweepStart and LineFadeEnd while the masks close over it.
        if (sweep < 1f)
        {
            float lineAlpha = 1f - Ease.InOutCubic(Ease.Phase(t, SweepStart, LineFadeEnd));
            DrawWaveStroke(manager, centre, r, draw, lineAlpha);
        }

        if (sweep <= 0f) return;                    // nothing on the ground yet

        // Green is drawn straight after its build because the magenta build overwrites the same
        // buffers.
        BuildHalf(centre, r, sweep, top: true);
        GustUI.Extensions.ShapeDrawExtensions.DrawMonotoneRegion(manager, upper, lower,
            upperNormals, lowerNormals, Green);
        BuildHalf(centre, r, sweep, top: false);
        // Magenta is given two colours and two anchor points: the centre and the point one radius
        // below it.
        GustUI.Extensions.ShapeDrawExtensions.DrawMonotoneRegion(manager, upper, lower,
            upperNormals, lowerNormals, MagentaTop, MagentaBottom,
            new Vector2(centre.X, centre.Y), new Vector2(centre.X, centre.Y + r));

        // The gloss shows only strictly inside its phase, so a settled mark has no highlight.
        if (gloss > 0f && gloss < 1f)
            DrawGloss(manager, centre, r, gloss);
    }

    // The line drawn along the slot between the two masks, its tip advancing
    // from the left rim to the right and ending in a rounded pen tip.
    void DrawWaveStroke(DrawManager manager, Vector2 centre, float radius, float progress, float alpha)
    {
        if (progress <= 0f || alpha <= 0f) return;
        // x is the tip's column: progress 0.25 puts it at u = -0.5, and progress 1 at the right
        // rim.
        float x = System.Math.Min(1f, -1f + 2f * progress);
        // The stroke thickens over the first sixth of progress with an ease-out: progress 0.05
        // gives grow 0.3 and width 0.3 * 1.7 = 0.51 of the slot.
        float grow = System.Math.Min(1f, progress * 6f);
        float width = grow * (2f - grow);
        Vector2 tipCentre = SlotPoint(centre, radius, x, 0f, width);
        // Unit tangent of the slot's middle line at the tip; x and y share the radius scale, so
        // this slope is a true screen slope.
        var along = Normalise(new Vector2(1f, MidSlope(x)));

        // Each edge is cut where it crosses the line through the tip perpendicular to the stroke,
        // which squares the end to the stroke direction.
        float cutUpper = CutAt(centre, radius, x, -1f, width, tipCentre, along);
        float cutLower = CutAt(centre, radius, x, 1f, width, tipCentre, along);
        // If the two cut points are more than 0.3 radius apart, the end is cut vertically at x
        // instead and the pen points straight right.
        if (Vector2.Distance(SlotPoint(centre, radius, cutUpper, -1f, width),
                             SlotPoint(centre, radius, cutLower, 1f, width)) > radius * 0.3f)
        {
            cutUpper = cutLower = x;
            along = new Vector2(1f, 0f);
        }
        // Whole columns stop at the nearer cut, so none reaches past the slanted end.
        float innerCut = System.Math.Min(cutUpper, cutLower);

        int count = 0;
        // Stops one short of the last sample so the closing column always fits in buffers sized to
        // samples.Length.
        for (int i = 0; i < samples.Length - 1 && samples[i] < innerCut; i++)
            SlotColumn(centre, radius, samples[i], samples[i], width, count++);
        SlotColumn(centre, radius, cutUpper, cutLower, width, count++);
        // With no whole column before the cut, for example with x at the left rim, there is
        // nothing to fill.
        if (count < 2) return;

        Color wet = StaticResources.Theme.BodyText * alpha;
        // Only the first count columns of the shared buffers are used.
        manager.DrawMonotoneRegion(upper, lower, upperNormals, lowerNormals, count, wet, wet, Vector2.Zero, Vector2.Zero);

        // The pen tip fades out as the stroke reaches the right rim.
        float tip = 1f - Ease.InOutCubic(Ease.Phase(x, 0.94f, 0.99f));
        if (tip > 0f)
        {
            // The pen tip sits at the middle of the closing column and takes half its length as
            // its half-width.
            Vector2 top = upper[count - 1];
            Vector2 bottom = lower[count - 1];
            DrawPenTip(manager, (top + bottom) * 0.5f, along,
                       Vector2.Distance(top, bottom) * 0.5f, tip, wet);
        }
    }

    // A point in the slot between the green and magenta edges at u: side -1 is
    // the green edge, +1 the magenta edge, 0 their middle; width scales the
    // distance from the middle.
    static Vector2 SlotPoint(Vector2 centre, float radius, float u, float side, float width)
    {
        float green = Edge(GreenEdge, u);
        float magenta = Edge(MagentaEdge, u);
        float mid = (green + magenta) * 0.5f;
        float edge = side < 0f ? green : side > 0f ? magenta : mid;
        // Example: width 0 collapses every side onto the middle line; width 0.5 puts side -1
        // halfway between the middle and the green edge.
        return new Vector2(centre.X + u * radius, centre.Y + (mid + (edge - mid) * width) * radius);
    }

    /// <summary>
    /// Slope of the middle line: the average of the two edge slopes, in radius units per unit u.
    /// </summary>
    static float MidSlope(float u) => (EdgeSlope(GreenEdge, u) + EdgeSlope(MagentaEdge, u)) * 0.5f;

    // Where the slot edge on the given side crosses the line through the tip
    // perpendicular to along: stepped out to a bracket, then bisected.
    static float CutAt(Vector2 centre, float radius, float reach, float side, float width, Vector2 tipCentre, Vector2 along)
    {
        // Signed distance of the edge point at u ahead of the tip along the stroke direction.
        float Ahead(float u) => Vector2.Dot(SlotPoint(centre, radius, u, side, width) - tipCentre, along);

        float low, high;
        // If the edge at reach is already ahead, step back 0.004 at a time until it is not,
        // stopping at the left rim or 0.25 back.
        if (Ahead(reach) > 0f)
        {
            high = reach;
            low = reach;
            do
            {
                high = low;
                low = System.Math.Max(-1f, low - 0.004f);
            }
            while (low > -1f && Ahead(low) > 0f && reach - low < 0.25f);
            // No crossing within the search window: the furthest point reached is returned
            // unrefined.
            if (Ahead(low) > 0f) return low;
        }
        else
        {
            // Otherwise step forward until the edge is ahead, stopping at the right rim or 0.25
            // on.
            low = reach;
            high = reach;
            do
            {
                low = high;
                high = System.Math.Min(1f, high + 0.004f);
            }
            while (high < 1f && Ahead(high) <= 0f && high - reach < 0.25f);
            if (Ahead(high) <= 0f) return high;
        }
        // Twenty halvings narrow the 0.004 bracket to about 4e-9 in u while keeping Ahead(low) <=
        // 0 < Ahead(high).
        for (int i = 0; i < 20; i++)
        {
            float mid = (low + high) * 0.5f;
            if (Ahead(mid) > 0f) high = mid;
            else low = mid;
        }
        return (low + high) * 0.5f;
    }

    /// <summary>
    /// The upper point uses the green side at uUpper and the lower point the magenta side at
    /// uLower; slopes are blended by width just as SlotPoint blends positions.
    /// </summary>
    void SlotColumn(Vector2 centre, float radius, float uUpper, float uLower, float width, int i)
    {
        upper[i] = SlotPoint(centre, radius, uUpper, -1f, width);
        lower[i] = SlotPoint(centre, radius, uLower, 1f, width);
        float slopeUpper = MidSlope(uUpper) + (EdgeSlope(GreenEdge, uUpper) - MidSlope(uUpper)) * width;
        float slopeLower = MidSlope(uLower) + (EdgeSlope(MagentaEdge, uLower) - MidSlope(uLower)) * width;
        // (-s, 1) is perpendicular to the curve direction (1, s) and points down the screen;
        // negating it makes the upper normal point up.
        upperNormals[i] = -Normalise(new Vector2(-slopeUpper, 1f));
        lowerNormals[i] = Normalise(new Vector2(-slopeLower, 1f));
    }

    // A rounded cap at the stroke's end: a quarter ellipse either side of the
    // centre line, reaching ahead by reach times the half-width.
    void DrawPenTip(DrawManager manager, Vector2 end, Vector2 along, float halfWidth, float reach, Color ink)
    {
        // Perpendicular to along; for along (1, 0) it is (0, 1).
        var outward = new Vector2(-along.Y, along.X);
        // j = 0 gives the two points halfWidth either side of end; j = TipSteps gives the single
        // point reach * halfWidth ahead, where both sides meet.
        for (int j = 0; j <= TipSteps; j++)
        {
            double a = System.Math.PI / 2 * j / TipSteps;
            float ahead = (float)System.Math.Sin(a) * halfWidth * reach;
            float across = (float)System.Math.Cos(a) * halfWidth;
            var nu = Normalise(along * (float)System.Math.Sin(a) + outward * (float)System.Math.Cos(a));
            var nl = Normalise(along * (float)System.Math.Sin(a) - outward * (float)System.Math.Cos(a));
            tipUpper[j] = end + along * ahead + outward * across;
            tipLower[j] = end + along * ahead - outward * across;
            tipUpperNormals[j] = nu;
            tipLowerNormals[j] = nl;
        }
        manager.DrawMonotoneRegion(tipUpper, tipLower, tipUpperNormals, tipLowerNormals, ink);
    }

    const int TipSteps = 12;
    readonly Vector2[] tipUpper = new Vector2[TipSteps + 1], tipLower = new Vector2[TipSteps + 1];
    readonly Vector2[] tipUpperNormals = new Vector2[TipSteps + 1], tipLowerNormals = new Vector2[TipSteps + 1];

    /// <summary>
    /// Target spacing between samples, in render pixels along the curves.
    /// </summary>
    const float SegmentPixels = 1.25f;
    float[] samples = System.Array.Empty<float>();   // -1..1, dense at the corners
    /// <summary>
    /// Render radius the buffers were built for; -1 makes the first Resample build them.
    /// </summary>
    float sampledFor = -1f;
    /// <summary>
    /// Shared column buffers, sized to samples by Resample and rewritten by BuildHalf and
    /// SlotColumn before each draw call.
    /// </summary>
    Vector2[] upper = System.Array.Empty<Vector2>(), lower = System.Array.Empty<Vector2>();
    Vector2[] upperNormals = System.Array.Empty<Vector2>(), lowerNormals = System.Array.Empty<Vector2>();

    /// <summary>
    /// Edge heights in radius units, positive down the screen, at 65 evenly spaced u from EdgeFirst
    /// to 0.99 (index 64).
    /// </summary>
    static readonly float[] GreenEdge =
    {
-0.0260f, -0.0260f, -0.0260f, -0.0260f, -0.0260f, -0.0260f,
-0.0259f, -0.0258f, -0.0258f, -0.0257f, -0.0258f, -0.0260f,
-0.0371f, -0.0704f, -0.1202f, -0.1703f, -0.2193f, -0.2683f, -0.3168f, -0.3642f,
-0.4027f, -0.4292f, -0.4467f, -0.4576f, -0.4632f, -0.4635f, -0.4598f, -0.4506f, -0.4346f, -0.4101f,
-0.3692f, -0.2938f, -0.2009f, -0.1060f, -0.0095f,
 0.0891f,  0.1890f,  0.2901f,
 0.3751f,
 0.4007f,
 0.4002f,
 0.3786f,
 0.3291f,  0.2772f,  0.2252f,  0.1742f,  0.1230f,  0.0748f,
 0.0372f,  0.0111f, -0.0068f, -0.0189f, -0.0254f, -0.0278f, -0.0278f, -0.0278f,
-0.0277f, -0.0269f, -0.0261f, -0.0260f, -0.0260f, -0.0260f, -0.0260f, -0.0260f, -0.0260f
    };
    /// <summary>
    /// Same layout and spacing as GreenEdge.
    /// </summary>
    static readonly float[] MagentaEdge = // Magenta
    {
 0.1195f,  0.1195f,  0.1195f,  0.1195f,  0.1195f,  0.1195f,
 0.1196f,  0.1206f,  0.1215f,  0.1217f,  0.1220f,  0.1220f,
 0.1202f,  0.1145f,  0.1032f,  0.0854f,  0.0580f,  0.0171f, -0.0328f, -0.0828f,
-0.1333f, -0.1835f, -0.2332f, -0.2812f, -0.3040f, -0.3023f, -0.2686f, -0.1770f, -0.0791f,
 0.0183f,  0.1147f,  0.2103f,  0.3058f,  0.3967f,  0.4594f,  0.4951f,  0.5182f,  0.5336f,  0.5429f,  0.5471f,  0.5467f,  0.5416f,  0.5315f,  0.5157f,  0.4925f,  0.4596f,  0.4143f,
 0.3637f,  0.3123f,  0.2600f,  0.2085f,  0.1604f,
 0.1338f,
 0.1230f,
 0.1217f,
 0.1213f,
 0.1209f,
 0.1200f,
 0.1195f,  0.1195f,  0.1195f,  0.1195f,  0.1195f,  0.1195f,  0.1195f
    };
    float[] chordAt = System.Array.Empty<float>();   // Squash * sqrt(1 - u*u)
    /// <summary>
    /// Per-sample caches filled by Resample, so BuildHalf evaluates no curves per frame.
    /// </summary>
    float[] greenAt = System.Array.Empty<float>(), magentaAt = System.Array.Empty<float>();
    Vector2[] greenNormal = System.Array.Empty<Vector2>(), magentaNormal = System.Array.Empty<Vector2>();
    Vector2[] arcNormalTop = System.Array.Empty<Vector2>(), arcNormalBottom = System.Array.Empty<Vector2>();

    void Resample(float radiusPixels)
    {
        // Re-resolution only on a real change of scale.
        if (System.Math.Abs(radiusPixels - sampledFor) < 0.5f) return;
        sampledFor = radiusPixels;
        // Step in u giving about SegmentPixels across x: a radius of 100 pixels gives 0.0125,
        // about 160 steps on flat stretches; radii under 4 count as 4.
        float target = SegmentPixels / System.Math.Max(4f, radiusPixels);
        var list = new System.Collections.Generic.List<float>(512) { -1f };
        float u = -1f;
        for (;;)
        {
            // Steeper edges and the disc's rim near its ends get denser samples.
            float slope = System.Math.Max(System.Math.Abs(EdgeSlope(GreenEdge, u)), System.Math.Abs(EdgeSlope(MagentaEdge, u)));
            // Slope of the rim, the size of the derivative of Squash * sqrt(1 - u*u); it grows
            // without bound at the ends, so it is capped at 100.
            float normalSlope = System.Math.Abs(u) < 0.9999f
                ? System.Math.Abs(u) * Squash / (float)System.Math.Sqrt(1f - u * u) : 100f;
            slope = System.Math.Max(slope, System.Math.Min(normalSlope, 100f));
            // Dividing by sqrt(1 + slope^2) keeps each step along the curve near target; the floor
            // of target * 0.02 limits density to 50 times the flat rate.
            u += System.Math.Max(target * 0.02f, target / (float)System.Math.Sqrt(1f + slope * slope));
            // Interior samples stay strictly below 1; both ends are added exactly.
            if (u >= 1f) break;
            list.Add(u);
        }
        list.Add(1f);
        samples = list.ToArray();

        // Every per-sample array is reallocated to the new count, so all buffers match
        // samples.Length.
        int n = samples.Length;
        upper = new Vector2[n]; lower = new Vector2[n];
        upperNormals = new Vector2[n]; lowerNormals = new Vector2[n];
        chordAt = new float[n]; greenAt = new float[n]; magentaAt = new float[n];
        greenNormal = new Vector2[n]; magentaNormal = new Vector2[n];
        arcNormalTop = new Vector2[n]; arcNormalBottom = new Vector2[n];

        for (int i = 0; i < n; i++)
        {
            u = samples[i];
            // Max guards against rounding just past |u| = 1.
            float half = (float)System.Math.Sqrt(System.Math.Max(0f, 1f - u * u)) * Squash;
            chordAt[i] = half;
            greenAt[i] = Edge(GreenEdge, u);
            magentaAt[i] = Edge(MagentaEdge, u);
            greenNormal[i] = EdgeNormal(GreenEdge, u, downward: true);
            magentaNormal[i] = EdgeNormal(MagentaEdge, u, downward: false);
            // Outward rim normals: up for the top arc, down for the bottom.
            arcNormalTop[i] = Normalise(new Vector2(u, -half / 0.96255726f));
            arcNormalBottom[i] = Normalise(new Vector2(u, half / 0.96255726f));
        }
    }

    void BuildHalf(Vector2 centre, float radius, float sweep, bool top)
    {
        // The horizontal front moves from the rim across the disc as sweep goes
        // from 0 to 1; each mask fills from its rim to the nearer of the front
        // and its edge.
        float radiusPixels = radius * Squash;
        // The front starts at the mask's own rim at sweep 0, reaches the centre line at 0.5 and
        // the opposite rim at 1.
        float front = top
            ? MathHelper.Lerp(centre.Y - radiusPixels, centre.Y + radiusPixels, sweep)
            : MathHelper.Lerp(centre.Y + radiusPixels, centre.Y - radiusPixels, sweep);
        for (int i = 0; i < samples.Length; i++)
        {
            float x = centre.X + samples[i] * radius;
            float half = chordAt[i] * radius;
            float edge = centre.Y + (top ? greenAt[i] : magentaAt[i]) * radius;
            float limit = top ? centre.Y - half : centre.Y + half;
            // The edge is first limited to the disc, so where it lies outside the disc the mask
            // has zero height.
            float seen = top ? System.Math.Max(edge, limit) : System.Math.Min(edge, limit);
            // Before the front reaches the edge the mask ends at the front; after that it ends at
            // the edge.
            float cut = top ? System.Math.Min(front, seen) : System.Math.Max(front, seen);
            // Keep the cut inside the disc.
            cut = top ? System.Math.Max(cut, limit) : System.Math.Min(cut, limit);

            // The top mask runs from rim to cut and the bottom mask from cut to rim, so upper
            // never lies below lower.
            if (top)
            {
                upper[i] = new Vector2(x, limit);
                lower[i] = new Vector2(x, cut);
                upperNormals[i] = arcNormalTop[i];
                lowerNormals[i] = greenNormal[i];
            }
            else
            {
                upper[i] = new Vector2(x, cut);
                lower[i] = new Vector2(x, limit);
                upperNormals[i] = magentaNormal[i];
                lowerNormals[i] = arcNormalBottom[i];
            }
        }
    }

    const int EdgeCount = 65;
    const float EdgeFirst = -0.99f;
    /// <summary>
    /// EdgeFirst + 64 * EdgeStep = 0.99, so the table spans -0.99 to 0.99.
    /// </summary>
    const float EdgeStep = 0.0309375f;

    // The derivative of the Catmull-Rom edge curve at u.
    static float EdgeSlope(float[] curve, float u)
    {
        // Derivative in t of the span used by Edge, divided by EdgeStep to give a slope per unit
        // u; outside the table the end value holds, so the slope is 0.
        Locate(u, out int j, out float t);
        if (j < 0) return 0f;
        float c0 = curve[System.Math.Max(j - 1, 0)], c1 = curve[j];
        float c2 = curve[j + 1], c3 = curve[System.Math.Min(j + 2, Samples)];
        return 0.5f * (-c0 + c2
                     + (2f * (2f * c0 - 5f * c1 + 4f * c2 - c3)) * t
                     + 3f * (-c0 + 3f * c1 - 3f * c2 + c3) * t * t) / EdgeStep;
    }

    // The edge's normal, pointing down the screen or up. Positive y is down the screen.
    static Vector2 EdgeNormal(float[] curve, float u, bool downward)
    {
        // (-slope, 1) is perpendicular to the curve direction (1, slope) and points down the
        // screen.
        var n = Normalise(new Vector2(-EdgeSlope(curve, u), 1f));
        return downward ? n : -n;
    }

    // One Catmull-Rom span through the edge table; outside the table the end
    // value holds.
    static float Edge(float[] curve, float u)
    {
        Locate(u, out int j, out float t);
        if (j < 0) return u < 0f ? curve[0] : curve[Samples];
        // Neighbours are clamped at the table ends, repeating the first or last entry.
        float c0 = curve[System.Math.Max(j - 1, 0)];
        float c1 = curve[j];
        float c2 = curve[j + 1];
        float c3 = curve[System.Math.Min(j + 2, Samples)];
        // At t = 0 this gives c1 and at t = 1 it gives c2, so the curve passes through every table
        // entry.
        return 0.5f * (2f * c1 + (-c0 + c2) * t
                     + (2f * c0 - 5f * c1 + 4f * c2 - c3) * t * t
                     + (-c0 + 3f * c1 - 3f * c2 + c3) * t * t * t);
    }

    // j, t: sample j and t*EdgeStep past it (j = -1 outside the table).
    static void Locate(float u, out int j, out float t)
    {
        // Example: u = 0 gives i = 0.99 / 0.0309375 = 32, so j = 32 and t = 0.
        float i = (u - EdgeFirst) / EdgeStep;
        // Both bounds count as outside: u at or beyond ±0.99 holds the end value.
        if (i <= 0f || i >= Samples) { j = -1; t = 0f; return; }
        // Min keeps j + 1 inside the table.
        j = System.Math.Min((int)i, Samples - 1);
        t = i - j;
    }

    // ---- the gloss: a soft white band that passes diagonally across the disc ----

    const float GlossOpacity = 0.22f;
    /// <summary>
    /// Slope of the band's centre line: it rises up the screen by GlossLean for each unit of x.
    /// </summary>
    const float GlossLean = 0.55f;
    /// <summary>
    /// Half the band's vertical thickness, as a fraction of radius.
    /// </summary>
    const float GlossHalf = 0.34f;
    /// <summary>
    /// Travel range in radius units as progress runs from 0 to 1.
    /// </summary>
    const float GlossFrom = -1.7f, GlossTo = 2.8f;

    void DrawGloss(DrawManager manager, Vector2 centre, float radius, float progress)
    {
        // Fades in over the first 14% of progress and out between 30% and 78%; at progress 0.2 the
        // weight is 1.
        float weight = Ease.OutCubic(Ease.Phase(progress, 0f, 0.14f))
                     * (1f - Ease.InOutCubic(Ease.Phase(progress, 0.3f, 0.78f)));
        if (weight <= 0.001f) return;
        Color light = Color.White * (weight * GlossOpacity);
        Color clear = Color.White * 0f;
        float halfRadius = radius * GlossHalf;
        float travel = MathHelper.Lerp(radius * GlossFrom, radius * GlossTo, progress);
        // Unit normal of the band's centre line, whose direction is (1, -GlossLean).
        var along = Normalise(new Vector2(GlossLean, 1f));
        // Perpendicular half-thickness: the vertical half-height divided by sqrt(1 + GlossLean^2).
        float slopOf = halfRadius / (float)System.Math.Sqrt(1f + GlossLean * GlossLean);
        // Where the centre line crosses the disc's vertical axis; both colour ramps are anchored
        // here and run along the normal.
        var tip = new Vector2(centre.X, centre.Y + travel * GlossLean);

        // The leading half fades in towards the band's centre line, the
        // trailing half fades out from it.
        BuildGlossHalf(centre, radius, travel, halfRadius, leading: true);
        manager.DrawMonotoneRegion(glossUpper, glossLower, glossUpperNormals, glossLowerNormals,
            clear, light, tip - along * slopOf, tip);
        BuildGlossHalf(centre, radius, travel, halfRadius, leading: false);
        manager.DrawMonotoneRegion(glossUpper, glossLower, glossUpperNormals, glossLowerNormals,
            light, clear, tip, tip + along * slopOf);
    }

    // One half of the band, clipped to the disc: above the centre line for the
    // leading half, below it for the trailing half.
    void BuildGlossHalf(Vector2 centre, float radius, float travel, float bandHalf, bool leading)
    {
        for (int i = 0; i < Samples; i++)
        {
            // Cosine spacing from -1 to 1 packs columns towards the rim, where the disc curves
            // most.
            float p = -(float)System.Math.Cos(System.Math.PI * i / (Samples - 1));
            float x = centre.X + p * radius;
            float half = (float)System.Math.Sqrt(System.Math.Max(0f, 1f - p * p)) * radius * Squash;
            // Centre line height at this column; at p = 0 it is centre.Y + travel * GlossLean,
            // matching tip in DrawGloss.
            float edge = centre.Y + (travel - p * radius) * GlossLean;
            float outer = leading ? edge - bandHalf : edge;
            float inner = leading ? edge : edge + bandHalf;
            float topLimit = centre.Y - half, bottomLimit = centre.Y + half;
            // Clamping to the disc's vertical span at this column clips the band to the disc.
            float clampedOuter = MathHelper.Clamp(outer, topLimit, bottomLimit);
            float clampedInner = MathHelper.Clamp(inner, topLimit, bottomLimit);
            glossUpper[i] = new Vector2(x, clampedOuter);
            // Max keeps the lower edge from rising above the upper once both are clamped.
            glossLower[i] = new Vector2(x, System.Math.Max(clampedInner, clampedOuter));
            glossUpperNormals[i] = new Vector2(0f, -1f);
            glossLowerNormals[i] = new Vector2(0f, 1f);
        }
    }

    static Vector2 Normalise(Vector2 v)
    {
        float length = v.Length();
        // Near-zero vectors give straight up rather than a division by almost nothing.
        return length > 0.0001f ? v / length : new Vector2(0f, -1f);
    }
}
