namespace RalriTor;

/// <summary>
/// A field of small glowing motes roughly spread across the logo, each on its own path off the
/// disc. One copy, for the loading logo and the header ring to share.
/// </summary>
/// <remarks>
/// These always drift off the disc upwards and they are present at the start rather than
/// rising out of nothing.
/// </remarks>
public sealed class NeonMotes
{
    /// <summary>How many motes there are. Enough to read as a field, not so many as to be intrusive.</summary>
    public const int Count = 34;

    /// <summary>A fixed seed, so the same logo comes out the same every run.</summary>
    public const int Seed = 0x6E656F6E; // ascii "neon"

    /// <summary>Where on the disc they are born, as a fraction of its radius: in a band from <see cref="BornInner"/> out to <see cref="BornOuter"/>.</summary>
    public const float BornInner = 0.8f;

    /// <inheritdoc cref="BornInner"/>
    public const float BornOuter = 1f;

    /// <summary>How far each mote rises over its life, as a fraction of the disc per second.</summary>
    public const float RiseMin = 0.05f, RiseMax = 0.13f;

    /// <summary>How fast each one spreads outward from the centre, per second, so they fan out rather than travelling up the same track.</summary>
    public const float SpreadMin = 0.05f, SpreadMax = 0.11f;

    /// <summary>How far each one weaves across to either side as it rises, as a fraction of the disc, and how fast it weaves.</summary>
    public const float WobbleMin = 0.02f, WobbleMax = 0.06f;
    public const float WobbleRateMin = 0.2f, WobbleRateMax = 0.55f;

    /// <summary>How long each one lives before it starts again at a new place.</summary>
    public const float LifeMin = 3.5f, LifeMax = 8f;

    /// <summary>The motes' size as a fraction of the disc's radius.</summary>
    public const float SizeMin = 0.016f;
    public const float SizeMax = 0.035f;

    /// <summary>How bright a mote is at its brightest, as a fraction of full.</summary>
    public const float PeakMin = 0.35f, PeakMax = 0.85f;

    /// <summary>
    /// Every draw comes from this one seeded generator in a fixed order, so reordering the draws in
    /// Spawn or the constructor changes the whole field.
    /// </summary>
    readonly Random random = new(Seed);
    readonly float[] startX = new float[Count], startY = new float[Count];
    readonly float[] rise = new float[Count], spread = new float[Count];
    readonly float[] wobble = new float[Count], wobbleRate = new float[Count], wobblePhase = new float[Count];
    readonly float[] life = new float[Count], age = new float[Count];
    readonly float[] peak = new float[Count];

    public float[] X { get; } = new float[Count];
    public float[] Y { get; } = new float[Count];
    public float[] Size { get; } = new float[Count];
    public float[] Alpha { get; } = new float[Count];

    /// <summary>Every mote starts already part way through its life, so the disc is never bare at the start.</summary>
    public NeonMotes()
    {
        for (int i = 0; i < Count; i++)
        {
            Spawn(i);
            // Set after Spawn, which zeroes the age. It lands anywhere in [0, life), so the motes
            // start scattered through their lives.
            age[i] = (float)random.NextDouble() * life[i];
        }

        // Fills X, Y and Alpha before the first frame; until Step runs they are all zero.
        Step(0f);
    }

    public void Step(float seconds)
    {
        for (int i = 0; i < Count; i++)
        {
            age[i] += seconds;
            if (age[i] >= life[i])
            {
                // Restarts at age 0 and drops any overshoot, so a mote respawns at most once per
                // step.
                Spawn(i);
            }

            // The birth radius is at least BornInner, so this floor only matters should that drop
            // to zero.
            float along = age[i], toStart = MathF.Max(0.001f, MathF.Sqrt((startX[i] * startX[i]) + (startY[i] * startY[i])));
            float outwardX = startX[i] / toStart, outwardY = startY[i] / toStart; // unit vector away from the centre
            float weave = wobble[i] * MathF.Sin(MathF.Tau * wobbleRate[i] * along + wobblePhase[i]), ascent = rise[i] * along;

            X[i] = startX[i] + (outwardX * spread[i] * along) + weave;
            // Subtracting lifts the mote: Y falls as it ages. With rise 0.1, the ascent alone is
            // half a radius after 5 seconds.
            Y[i] = startY[i] + (outwardY * spread[i] * along) - ascent;

            float fraction = along / life[i];
            float rampUp = Math.Min(1f, fraction / 0.1f); // brightens over the first tenth of its life

            // and fades over the whole of the last half of it rather than flickering out
            float rampDown = Math.Max(0f, (fraction - 0.5f) / 0.5f);
            float fade = Smooth(Math.Min(1f, rampDown));

            // With peak 0.6 at three quarters of its life, rampDown is 0.5, which eases to 0.5,
            // giving alpha 0.3.
            Alpha[i] = peak[i] * rampUp * (1f - fade);
        }
    }

    void Spawn(int i)
    {
        double angle = random.NextDouble() * Math.Tau;

        // square root of an even spread over the squared radii, so they spread evenly over the
        // band's area rather than bunching at its inner edge
        float radius = (float)Math.Sqrt((BornInner * BornInner) + (random.NextDouble() * ((BornOuter * BornOuter) - (BornInner * BornInner))));

        startX[i] = (float)Math.Cos(angle) * radius; startY[i] = (float)Math.Sin(angle) * radius;

        rise[i] = Range(RiseMin, RiseMax);
        spread[i] = Range(SpreadMin, SpreadMax);
        wobble[i] = Range(WobbleMin, WobbleMax); wobbleRate[i] = Range(WobbleRateMin, WobbleRateMax);
        wobblePhase[i] = Range(0f, MathF.Tau);
        life[i] = Range(LifeMin, LifeMax);
        peak[i] = Range(PeakMin, PeakMax);
        Size[i] = Range(SizeMin, SizeMax);
        age[i] = 0f;
    }

    static float Smooth(float t) => t * t * (3f - 2f * t);

    /// <summary>
    /// Uniform in [min, max), because NextDouble never reaches 1.
    /// </summary>
    float Range(float min, float max) => min + ((float)random.NextDouble() * (max - min));
}
