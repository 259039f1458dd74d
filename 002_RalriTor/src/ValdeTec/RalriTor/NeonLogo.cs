namespace RalriTor;

using System.Diagnostics;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Rendering;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static NeonLogoMath;

/// <summary>
/// The brand logo coming alive: the hand fades in, then three smoke layers ease in on top.
/// Over that, a drifting field of small glowing motes, roughly spread across the logo rather
/// than gathered at its centre.
/// </summary>
/// <remarks>
/// Each of the pair draws only its own part: one the three smoke layers, the other the hand and
/// the motes over it. Both share one clock, so they stay in step.
///
/// The smoke is a mesh: the colour split across the disc, rings of spokes around a centre,
/// each layer turning on its own.
/// </remarks>
public sealed class NeonLogo : FilledRectangleElement
{
    /// <summary>How much larger than the disc the dense layer's grid is drawn.</summary>
    const float DenseSize = 1.6f;

    /// <summary>How much larger than the disc the Wisp layers' grid is drawn.</summary>
    const float WispSize = 1.75f;

    /// <summary>
    /// How much larger than the disc the haze layer's grid is drawn. Bigger again than
    /// <see cref="WispSize"/>, so the least present layer is the most diffuse.
    /// </summary>
    const float HazeSize = 2.05f;

    /// <summary>How se-through the dense layer is, at its photographed peak.</summary>
    const float DenseStrength = 0.12f;

    /// <summary>How se-through the Wisp layers are, at their photographed peak.</summary>
    const float WispStrength = 0.1f;

    /// <summary>How se-through the haze layer is. The least present of the three.</summary>
    const float HazeStrength = 0.07f;

    /// <summary>How se-through the motes are, at their peak.</summary>
    const float MoteStrength = 0.8f;

    /// <summary>How far the envelope reaches while the motes exist.</summary>
    const float MoteGoneAt = 1.36f;

    /// <summary>How far towards white a mote leans, so the field is over white as well as green and magenta.</summary>
    const float MoteWhite = 0.35f;

    /// <summary>How far out, in radii, the smoke stays at full strength.</summary>
    const float FullTo = 1.08f;

    /// <summary>How far out, in radii, the smoke is gone.</summary>
    const float GoneAt = 1.34f;

    /// <summary>How much wider than tall the smoke's grid is.</summary>
    const float Wide = 1.38f;

    public const float MistRoom = 24f;

    const int Rings = 10;
    const int Spokes = 48;
    /// <summary>
    /// 481 vertices: the centre plus ten rings of 48. Every index must fit in a short.
    /// </summary>
    const int VertexCount = (Rings * Spokes) + 1;
    /// <summary>
    /// 912 triangles: a fan of 48 from the centre to the first ring, then two per spoke between
    /// each of the nine pairs of rings.
    /// </summary>
    const int TriangleCount = Spokes + ((Rings - 1) * Spokes * 2);

    static readonly short[] Indices = BuildIndices();
    /// <summary>
    /// Two triangles over the corners in the order DrawSign writes them: top-left, top-right,
    /// bottom-right, bottom-left.
    /// </summary>
    static readonly short[] QuadIndices = [0, 1, 2, 0, 2, 3];

    /// <summary>How many points each circle of a mote's dot has.</summary>
    const int DotSides = 8;

    /// <summary>Vertices per mote: its centre plus two circles of <see cref="DotSides"/> points.</summary>
    const int DotVertices = 1 + (DotSides * 2);

    /// <summary>Triangles per mote: one central fan and one ring of quads.</summary>
    const int DotTriangles = DotSides * 3;

    /// <summary>How large a mote's bright core is relative to its radius.</summary>
    const float DotCore = 0.4f;

    /// <summary>How bright a mote's core is relative to its own halo, once shaped by the envelope.</summary>
    const float DotCoreAlpha = 0.55f;

    /// <summary>The unit directions the <see cref="DotSides"/> buffer points point in.</summary>
    static readonly Vector2[] DotDirections = BuildDotDirections();

    /// <summary>
    /// Refilled in full each frame. Mote m writes exactly DotVertices entries from m * DotVertices,
    /// matching MoteIndices.
    /// </summary>
    readonly GeometryVertex[] motes = new GeometryVertex[NeonMotes.Count * DotVertices];

    /// <summary>
    /// The motes' triangles, written once: every mote has the same vertices, in the same order, so
    /// its indices never change.
    /// </summary>
    static readonly short[] MoteIndices = BuildMoteIndices();

    /// <summary>The shape every instance shares, and the build needs once.</summary>
    static class Shape
    {
        /// <summary>Where each vertex sits, in multiples of the instance's radius, before it is turned.</summary>
        public static readonly Vector2[] Offset = new Vector2[VertexCount];

        /// <summary>The smoke colour at each vertex. Alpha is filled in per frame by the envelope.</summary>
        public static readonly Color[] Tint = new Color[VertexCount];

        /// <summary>How present each vertex is, 0 not there and 1 full, from its place along the smoke.</summary>
        public static readonly float[] Envelope = new float[VertexCount];

        static Shape()
        {
            Set(0, Vector2.Zero, 0f);

            int v = 1;
            for (int ring = 1; ring <= Rings; ring++)
            {
                // Rings are spaced evenly out to GoneAt, so the outer ring's envelope is zero and
                // the mesh has no visible rim. FullTo 1.08 falls between ring 8 (1.072) and ring 9
                // (1.206).
                float along = GoneAt * ring / Rings;

                for (int spoke = 0; spoke < Spokes; spoke++)
                {
                    double angle = Math.Tau * spoke / Spokes;

                    // Only X is stretched by Wide. The envelope takes the unstretched distance, so
                    // points of equal presence lie on an ellipse.
                    Set(v++, new(
                        (float)Math.Cos(angle) * along * Wide,
                        (float)Math.Sin(angle) * along), along);
                }
            }
        }

        /// <summary>Writes one vertex's shape, colour and envelope.</summary>
        static void Set(int v, Vector2 offset, float along)
        {
            // Colour comes from height: a Y of -0.45 radii or less is pure green, and 0.45 or more
            // is pure magenta.
            var (r, g, b) = SmokeColour(offset.Y);

            Offset[v] = offset;
            Tint[v] = new(r, g, b, (byte)255);
            Envelope[v] = NeonLogoMath.Envelope(along, FullTo, GoneAt);
        }
    }

    readonly GeometryVertex[] mesh = new GeometryVertex[VertexCount];
    readonly GeometryVertex[] quad = new GeometryVertex[4];

    /// <summary>The centre circle, as unit directions, an eighth of a turn apart.</summary>
    static Vector2[] BuildDotDirections()
    {
        var directions = new Vector2[DotSides];

        for (int p = 0; p < DotSides; p++)
        {
            double angle = Math.Tau * p / DotSides;
            directions[p] = new((float)Math.Cos(angle), (float)Math.Sin(angle));
        }

        return directions;
    }

    /// <summary>
    /// Every mote's triangles. Mote <c>m</c> owns vertices <c>m * DotVertices</c> and on, and its
    /// fan is eight triangles and its ring sixteen, each from a pair of points round to the next,
    /// so the last triangle closes the circle.
    /// </summary>
    static short[] BuildMoteIndices()
    {
        // Eight triangles in a fan, and sixteen forming the ring between that circle and the
        // outer circle, so the last one closes the loop (j + 1) % 8.
        short[] indices = new short[NeonMotes.Count * 24 * 3];
        int k = 0;

        for (int mote = 0; mote < NeonMotes.Count; mote++)
        {
            // Mote m's centre is m * 17, its inner circle follows at +1 to +8 and its outer at +9
            // to +16. The largest index, 33 * 17 + 16 = 577, fits in a short.
            int centre = mote * DotVertices;
            int inner = centre + 1;
            int outer = centre + 1 + DotSides;

            for (int j = 0; j < DotSides; j++)
            {
                int next = (j + 1) % DotSides;

                indices[k++] = (short)centre;
                indices[k++] = (short)(inner + j);
                indices[k++] = (short)(inner + next);

                indices[k++] = (short)(inner + j);
                indices[k++] = (short)(outer + j);
                indices[k++] = (short)(outer + next);

                indices[k++] = (short)(inner + j);
                indices[k++] = (short)(outer + next);
                indices[k++] = (short)(inner + next);
            }
        }

        return indices;
    }

    readonly LogoMark mark;

    /// <summary>True for the element that draws the hand and the motes, false for the one that draws the smoke.</summary>
    readonly bool sign;

    readonly Clock clock;

    NeonLogo(LogoMark mark, bool sign, Clock clock) : base(0, 0, (int)mark.GetSize().X, (int)mark.GetSize().Y,
        new TVFillSolidColor(Color.Transparent), 0, null)
    {
        this.mark = mark;
        this.sign = sign;
        this.clock = clock;
    }

    public static (NeonLogo, NeonLogo) For(LogoMark mark)
    {
        NeonLogoArt.EnsureLoaded();

        var clock = new Clock(mark);

        // The smoke element comes first and the hand-and-motes one second. Both read the same
        // clock.
        return (new(mark, false, clock), new(mark, true, clock));
    }

    public override void Draw()
    {
        base.Draw();

        if (!NeonLogoArt.Ready)
        {
            return;
        }

        if (!sign)
        {
            // Only the smoke element ticks, so time advances once per frame. The other element
            // only reads what was last computed.
            clock.Tick();
        }

        if (clock.Minimised)
        {
            return;
        }

        var size = mark.GetSize().AsXna;
        float radius = Math.Min(size.X, size.Y) * 0.5f;
        // The radius is half the shorter side, so a mark one pixel across or less draws nothing.
        if (radius <= 1f)
        {
            return;
        }

        var position = mark.GetActualXnaPosition();
        var centre = new Vector2(position.X + (size.X * 0.5f), position.Y + (size.Y * 0.5f));
        var manager = StaticResources.DrawManager;

        if (sign)
        {
            DrawSign(manager, centre, radius);
        }
        else
        {
            DrawSmoke(manager, centre, radius);
        }
    }

    /// <summary>
    /// The hand, drawn as an alpha mask so it follows the theme, and fading in rather than sliding.
    /// Unrotated, and followed by the motes over it.
    /// </summary>
    void DrawSign(DrawManager manager, Vector2 centre, float radius)
    {
        float fraction = clock.Sign;

        if (fraction <= 0.001f)
        {
            return;
        }

        // With a radius of 100, reach is about 139 and the quad about 279 wide, so the disc's
        // diameter is 0.7178 of the quad.
        float reach = radius / 0.3589f * 0.5f; // the disc is 0.3589 of the hand's drawn size

        // Moved to sit over the smoke: a little right and down of the mark's centre.
        centre += new Vector2(0.0044f, 0.0233f) * radius;

        var tint = new Color(255, 255, 255, (int)Math.Round(fraction * 255f));
        quad[0] = new(centre + new Vector2(-reach, -reach), tint, new(0f, 0f));
        quad[1] = new(centre + new Vector2(reach, -reach), tint, new(1f, 0f));
        quad[2] = new(centre + new Vector2(reach, reach), tint, new(1f, 1f));
        quad[3] = new(centre + new Vector2(-reach, reach), tint, new(0f, 1f));

        manager.DrawTexturedTriangles(NeonLogoArt.Sign, quad, 4, QuadIndices, 2, BlendState.AlphaBlend);

        // Given the shifted centre, so the motes are placed around the hand rather than around the
        // mark's own centre.
        DrawMotes(manager, centre, radius);
    }

    /// <summary>
    /// The motes that drift off it, over it rather than inside it. Each is shaped by how far it has
    /// escaped the mark and by the envelope of its distance out, so the field thins out rather
    /// than stopping at a hard edge.
    /// </summary>
    void DrawMotes(DrawManager manager, Vector2 centre, float radius)
    {
        // The motes follow the smoke's fade, not the hand's.
        float strength = clock.Smoke * MoteStrength;
        if (strength <= 0.001f)
        {
            return;
        }

        var region = manager.GeometryAtlas.WhiteRegion;
        // The centre of the atlas's white texel, half a texel in from its corner, in 0 to 1
        // texture coordinates.
        var pixel = new Vector2((region.Pixels.X + 0.5f) / region.Texture.Width, (region.Pixels.Y + 0.5f) / region.Texture.Height);
        var positions = clock.Motes;
        int v = 0;

        for (int i = 0; i < NeonMotes.Count; i++)
        {
            float horizontal = positions.X[i];
            float vertical = positions.Y[i];
            // Distance on the same ellipse as the smoke: x is divided by Wide, so (1.38, 0) is 1
            // radius out.
            float depth = (float)Math.Sqrt(((horizontal / Wide) * (horizontal / Wide)) + (vertical * vertical));
            // Escape is zero inside 1.06 radii and the envelope is zero past 1.36. A mote born at
            // 0.8 to 1 radii therefore shows only in the band just outside the mark.
            float rise = strength * positions.Alpha[i] * Escape(horizontal, vertical) *
                Envelope(depth, FullTo, MoteGoneAt);

            var (r,g,b) = NeonLogoMath.SmokeColour(vertical);

            // Each channel moves 35% of the way to 255 and is then truncated, so a red of 4
            // becomes 91.
            var edge = new Color(
                (byte)(r + ((255 - r) * MoteWhite)),
                (byte)(g + ((255 - g) * MoteWhite)),
                (byte)(b + ((255 - b) * MoteWhite)),
                (byte)(Math.Clamp(rise, 0f, 1f) * 255f));

            var core = edge;
            // Alpha is full at the centre, 55% on the inner circle and zero on the outer one, so
            // each dot falls off softly.
            core.A = (byte)(edge.A * DotCoreAlpha);
            var fade = edge;
            fade.A = (byte)0;

            var place = centre + (new Vector2(horizontal, vertical) * radius);
            float size = positions.Size[i] * radius;

            // The mote's dot: a centre, an inner circle and an outer circle at its full radius,
            // bright at the centre and gone at the rim, reusing the white pixel the other shapes
            // use rather than a glow texture.
            motes[v++] = new(place, edge, pixel);

            for (int j = 0; j < DotSides; j++)
            {
                motes[v++] = new(place + (DotDirections[j] * (size * DotCore)), core, pixel);
            }

            for (int j = 0; j < DotSides; j++)
            {
                motes[v++] = new(place + (DotDirections[j] * size), fade, pixel);
            }
        }

        manager.DrawTexturedTriangles(region.Texture, motes, v, MoteIndices, NeonMotes.Count * DotTriangles, Blend);
    }

    /// <summary>How the smoke and the motes blend.</summary>
    /// <remarks>
    /// Premultiplied additive in the dark. In light mode the backing is white and adding to it
    /// shows nothing, so the smoke is drawn alpha there instead, as an ordinary transparency.
    /// </remarks>
    static BlendState Blend =>
        StaticResources.Theme.Mode == ThemeMode.Light ? BlendState.AlphaBlend : DrawManager.PremultipliedAdditive;

    void DrawSmoke(DrawManager manager, Vector2 centre, float radius)
    {
        float fraction = clock.Smoke;
        if (fraction <= 0.001f)
        {
            return;
        }

        var blend = Blend;
        float t = clock.Seconds;

        // Three layers, least present first, each on its own turn and at its own size. Each begins
        // at its own point of the breath and drift cycles, so no fixed pattern shows.
        DrawRing(manager, NeonLogoArt.SmokeWisp, centre, radius, t, blend,
            HazeSize, HazeTurnSeconds, fraction * HazeStrength, phase: 0.33f);
        // Drawn in this order, each over the last: haze first, which reuses the wisp texture at a
        // larger size, then dense, then wisp.
        DrawRing(manager, NeonLogoArt.SmokeDense, centre, radius, t, blend,
            DenseSize, DenseTurnSeconds, fraction * DenseStrength, phase: 0f);
        DrawRing(manager, NeonLogoArt.SmokeWisp, centre, radius, t, blend,
            WispSize, WispTurnSeconds, fraction * WispStrength, phase: 0.5f);
    }

    void DrawRing(DrawManager manager, Texture2D texture, Vector2 centre, float radius, float t, BlendState blend,
        float size, float turnSeconds, float strength, float phase)
    {
        // Breath and drift: the breath scales the layer's grid and its strength, and the drift
        // shifts its pivot.
        float breathOffset = Breath(t, phase);
        // A breath of ±1 scales the grid by ±4% and the strength by ±25%. Dense 1.6 swings between
        // 1.536 and 1.664, and its full strength of 0.12 between 0.09 and 0.15.
        float breath = 1f + (BreathScale * breathOffset);
        var (driftX, driftY) = Drift(t, phase);

        // The pivot wanders up to 0.025 either side of the texture's middle.
        BuildRing(centre, radius, size * breath, Angle(t, turnSeconds), strength * (1f + (BreathAmount * breathOffset)),
            new(0.5f + driftX, 0.5f + driftY));
        manager.DrawTexturedTriangles(texture, mesh, VertexCount, Indices, TriangleCount, blend);
    }

    /// <summary>
    /// Lays the unit mesh onto a disc of the given radius. The texture turns under the mesh by the
    /// angle and is sampled around the pivot; each vertex's alpha is its envelope times the strength.
    /// </summary>
    void BuildRing(Vector2 centre, float radius, float sizeInRadii, float angle, float strength, Vector2 pivot)
    {
        // The texture's full width covers 2 * sizeInRadii radii. At 1.6, a vertex 1.6 radii out
        // samples 0.5 from the pivot, which is the texture's edge.
        float scale = 1f / (2f * sizeInRadii); // a grid of twice the radius is seen as the full disc
        // Texture coordinates are turned by the negative angle, so the image appears turned by the
        // positive one.
        float cos = (float)Math.Cos(-angle) * scale;
        float sin = (float)Math.Sin(-angle) * scale;

        float alpha = Math.Clamp(strength, 0f, 1f) * 255f;

        for (int v = 0; v < VertexCount; v++)
        {
            var offset = Shape.Offset[v];
            var tint = Shape.Tint[v];
            // Adding 0.5 before the byte cast rounds to the nearest value rather than truncating.
            tint.A = (byte)((Shape.Envelope[v] * alpha) + 0.5f);

            mesh[v] = new(
                centre + (offset * radius),
                tint,
                new(pivot.X + (offset.X * cos) - (offset.Y * sin), pivot.Y + (offset.X * sin) + (offset.Y * cos)));
        }
    }

    static short[] BuildIndices()
    {
        int i = 0;
        var indices = new short[TriangleCount * 3];

        for (int s = 0; s < Spokes; s++)
        {
            // The centre fan joins vertex 0 to each neighbouring pair on ring 1. The modulo closes
            // the circle back to vertex 1.
            indices[i++] = 0;
            indices[i++] = (short)(1 + s);
            indices[i++] = (short)(1 + ((s + 1) % Spokes));
        }

        for (int r = 1; r < Rings; r++)
        {
            int inner = 1 + (((r - 1) * Spokes));
            // Inner is ring r and outer is ring r + 1. The last outer ring starts at 1 + 9 * 48 =
            // 433 and ends at 480.
            int outer = 1 + (((r + 0) * Spokes));

            for (int s = 0; s < Spokes; s++)
            {
                int next = (s + 1) % Spokes;

                indices[i++] = (short)(inner + s);
                indices[i++] = (short)(outer + s);
                indices[i++] = (short)(outer + next);

                indices[i++] = (short)(inner + s);
                indices[i++] = (short)(outer + next);
                indices[i++] = (short)(inner + next);
            }
        }

        return indices;
    }

    /// <summary>
    /// The time both elements share. It runs on its own stopwatch, stands still while the main
    /// window is minimised, and takes the fade-ins from how long the mark has been settled.
    /// </summary>
    sealed class Clock
    {
        /// <summary>The longest gap, in seconds, counted as a step; a longer one is skipped.</summary>
        const double MaxStep = 0.1;

        /// <summary>How often, in seconds, the window is asked whether it is minimised.</summary>
        const double MinimisedCheck = 0.25;

        readonly LogoMark mark;
        bool wasReplaying;
        float signAtReplay;
        float smokeAtReplay;
        readonly Stopwatch wall = Stopwatch.StartNew();
        readonly Stopwatch sinceReplay = new();
        double lastTick = -1d;
        double firstTick = -1d;
        double lastMinimisedCheck = -1d;

        public Clock(LogoMark mark)
        {
            this.mark = mark;
        }

        public NeonMotes Motes { get; } = new();

        public float Seconds { get; private set; }

        public bool Minimised { get; private set; }

        public float Sign { get; private set; }

        public float Smoke { get; private set; }

        public void Tick()
        {
            double now = wall.Elapsed.TotalSeconds;
            if (firstTick < 0d)
            {
                firstTick = now;
            }

            // Asks the window at most every 0.25 seconds, and always on the first tick.
            if (lastMinimisedCheck < 0d || now - lastMinimisedCheck >= MinimisedCheck)
            {
                lastMinimisedCheck = now;
                Minimised = WindowControlBridge.GetState().Item6;
            }

            // The first tick counts as no time. lastTick moves on even while minimised or after a
            // long gap, so that time is dropped and never added later.
            double step = lastTick < 0d ? 0d : now - lastTick;
            lastTick = now;

            // Gaps over 0.1 seconds are skipped whole rather than clamped, so a stall pauses the
            // animation instead of jumping it.
            if (!Minimised && step <= MaxStep)
            {
                Seconds += (float)step;
                Motes.Step((float)step);
            }

            bool replaying = mark.Replaying;
            // On the frame a replay begins, this records where both fades stand, so they put out
            // from there.
            if (replaying && !wasReplaying)
            {
                signAtReplay = Sign;
                smokeAtReplay = Smoke;
                sinceReplay.Restart();
            }

            wasReplaying = replaying;

            float sinceReplayed = (float)sinceReplay.Elapsed.TotalSeconds;
            // Keeps putting out until 0.3 seconds have passed and SecondsSinceSettled is at least
            // -0.25. After that the fade-in runs even while still replaying.
            if (replaying && (sinceReplayed < OutFade || mark.SecondsSinceSettled < SignDelay))
            {
                mark.Covered = false;
                Sign = PutOut(signAtReplay, sinceReplayed);
                Smoke = PutOut(smokeAtReplay, sinceReplayed);
                return;
            }

            // Capped by the time since this clock's first tick, so a logo created after the mark
            // settled still fades in from the start. Settled 10 s ago with a first tick 0.5 s ago
            // gives 0.5.
            float since = Math.Min(mark.SecondsSinceSettled, (float)(now - firstTick));
            Sign = SignAmount(since);
            Smoke = SmokeAmount(since);
            // Covered only once the hand is fully in.
            mark.Covered = Sign >= 0.999f;
        }
    }
}

public static class NeonLogoMath
{
    /// <summary>How far out the smoke reaches, as a fraction of the hand's own ring diameter.</summary>
    public const float SignRingFraction = 0.5f * 0.7178f;

    /// <summary>Where the hand sits relative to the smoke, across, in multiples of the radius.</summary>
    public const float SignOffsetX = 0.0044f;

    /// <summary>Where the hand sits relative to the smoke, down, in multiples of the radius.</summary>
    public const float SignOffsetY = 0.0233f;

    public const float SmokeBandInner = 0.5f;

    /// <summary>
    /// Negative, so the hand begins 0.25 seconds before the mark settles and is fully in 1.45
    /// seconds after.
    /// </summary>
    public const float SignDelay = -0.25f;
    public const float SignFade = 1.7f;

    public const float SmokeDelay = 0f;
    public const float SmokeFade = 3f;

    /// <summary>How long a replay's layer takes to be put out, from wherever it was.</summary>
    public const float OutFade = 0.3f;

    /// <summary>
    /// At settle the hand's phase is 0.25 / 1.7 ≈ 0.147, so its amount is about 0.013.
    /// </summary>
    public static float SignAmount(float sinceSettled) => InOutCubic(Phase(sinceSettled, SignDelay, SignDelay + SignFade));

    public static float SmokeAmount(float sinceSettled) => InOutCubic(Phase(sinceSettled, SmokeDelay, SmokeDelay + SmokeFade));

    /// <summary>What a smoke layer is at now, having been given one at the moment of a replay: gone within <see cref="OutFade"/>.</summary>
    public static float PutOut(float from, float sinceReplay) => from * (1f - Phase(sinceReplay, 0f, OutFade));

    /// <summary>The layers' turns, in seconds per turn. Dense 50 seconds one way, wisp 38 the other.</summary>
    public const float DenseTurnSeconds = 50f;
    /// <summary>
    /// A negative value turns the other way. Angle's remainder keeps the sign, so this angle runs
    /// from 0 towards -2π.
    /// </summary>
    public const float WispTurnSeconds = -38f;

    /// <summary>The haze layer's turn, in seconds per turn.</summary>
    public const float HazeTurnSeconds = 26f;

    /// <summary>How much stronger or weaker the breath makes a layer.</summary>
    public const float BreathAmount = 0.25f;

    /// <summary>
    /// The scale the breath applies: the layer itself grows and shrinks, distinct from
    /// <see cref="BreathAmount"/> (the intensity).
    /// </summary>
    public const float BreathScale = 0.04f;

    /// <summary>The breath's own period in seconds.</summary>
    public const float BreathSeconds = 5.5f;

    /// <summary>How far the drift lets the pivot wander from the middle of the disc.</summary>
    public const float DriftAmount = 0.025f;

    /// <summary>The drift's own period in seconds, against the breath's <see cref="BreathSeconds"/>.</summary>
    public const float DriftSeconds = 11f;

    /// <summary>How far either side of the middle the colour split from green to magenta reaches, in radii.</summary>
    public const float SplitBlend = 0.45f;

    /// <summary>How much the disc is squashed vertically when telling how far a mote has escaped.</summary>
    public const float DiscSquash = 0.9811f;

    /// <summary>Where, in radii, a mote starts to escape the mark.</summary>
    public const float EscapeFrom = 1.06f;

    /// <summary>Where, in radii, a mote has fully escaped the mark.</summary>
    public const float EscapeTo = 1.2f;

    /// <summary>The green at the bottom of the smoke.</summary>
    public static readonly (byte R, byte G, byte B) Green = (4, 244, 103);

    /// <summary>The magenta at the top of the smoke.</summary>
    public static readonly (byte R, byte G, byte B) Magenta = (251, 4, 166);

    /// <summary>How far a layer has turned, in radians, after the given seconds.</summary>
    public static float Angle(float seconds, float turnSeconds) => (float)(Math.Tau * (seconds / turnSeconds % 1d));

    /// <summary>The breath at the given time, from -1 to 1, offset by the layer's phase.</summary>
    public static float Breath(float seconds, float phase) => (float)Math.Sin(Math.Tau * ((seconds / BreathSeconds) + phase));

    /// <summary>How far the pivot has drifted at the given time, offset by the layer's phase.</summary>
    public static (float X, float Y) Drift(float seconds, float phase)
    {
        double angle = Math.Tau * ((seconds / DriftSeconds) + phase);

        // X swings 1.5 times as fast as Y, so the pivot traces a Lissajous figure that repeats
        // every 22 seconds.
        return ((float)(DriftAmount * Math.Sin(angle * 3d / 2d)), (float)(DriftAmount * Math.Sin(angle)));
    }

    /// <summary>How far through the colour split a height is: 0 green, 1 magenta.</summary>
    public static float Split(float yOverRadius)
    {
        float smoothed = Math.Clamp((yOverRadius + SplitBlend) / (2f * SplitBlend), 0f, 1f);

        return smoothed * smoothed * (3f - 2f * smoothed);
    }

    /// <summary>The colour of a smoke vertex by its height: one end of the split green, the other magenta.</summary>
    public static (byte R, byte G, byte B) SmokeColour(float yOverRadius)
    {
        float split = Split(yOverRadius);
        return (Mix(Green.R, Magenta.R, split), Mix(Green.G, Magenta.G, split), Mix(Green.B, Magenta.B, split));
    }

    /// <summary>How present a point is by its distance out: full up to <paramref name="fullTo"/>, gone at <paramref name="goneAt"/>, eased between.</summary>
    public static float Envelope(float rOverRadius, float fullTo, float goneAt)
    {
        // Needs goneAt above fullTo. For the smoke, 1.21 radii gives (1.34 - 1.21) / 0.26 = 0.5,
        // which the easing leaves at 0.5.
        float proportion = Math.Clamp((goneAt - rOverRadius) / (goneAt - fullTo), 0f, 1f);

        return proportion * proportion * (3f - 2f * proportion);
    }

    /// <summary>How far a mote has reached past the mark: nothing until well clear of it, then all of it.</summary>
    public static float Escape(float x, float y)
    {
        // Y is divided by 0.9811, so the escape boundary sits slightly nearer the centre
        // vertically than across.
        float radius = (float)Math.Sqrt((x * x) + ((y / DiscSquash) * (y / DiscSquash)));
        // At 1.13 radii out a mote is halfway from EscapeFrom to EscapeTo, so it is half escaped.
        float proportion = Math.Clamp((radius - EscapeFrom) / (EscapeTo - EscapeFrom), 0f, 1f);

        return proportion * proportion * (3f - 2f * proportion);
    }

    /// <summary>
    /// With t in 0 to 1 the result stays between a and b. Math.Round sends exact halves to the even
    /// number.
    /// </summary>
    static byte Mix(byte a, byte b, float t) => (byte)Math.Round(a + ((b - a) * t));

    static float Phase(float t, float start, float end) => Math.Clamp((t - start) / (end - start), 0f, 1f);

    /// <summary>Cubic ease in and out.</summary>
    static float InOutCubic(float t) => t < 0.5f ? 4f * t * t * t : 1f - (float)Math.Pow((-2f * t) + 2f, 3f) / 2f;
}
