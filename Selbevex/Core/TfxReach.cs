using System.Globalization;

namespace Selbevex.Core;

/// <summary>
/// A sample-lane trigger effect's reach: how many bars from where it sits the audio it plays is read, earlier
/// (negative) or later. 0 reads its own stretch.
/// </summary>
public static class TfxSampleLane
{
    /// <summary>The furthest an effect reads either way.</summary>
    public const double MaxReachBars = 16;

    public const string ReachParam = "reach";

    /// <summary>The reach a slot's parameters hold; 0 when they hold none.</summary>
    public static double ReachBarsOf(IReadOnlyDictionary<string, float> parameters) =>
        parameters.TryGetValue(ReachParam, out var reach) && float.IsFinite(reach) ? ClampReachBars(reach) : 0;

    /// <summary>A reach within range, on quarter bars.</summary>
    public static double ClampReachBars(double bars) =>
        Math.Clamp(Math.Round(bars * 4) / 4, -MaxReachBars, MaxReachBars);

    /// <summary>The stretch (start and length in beats) a region's effect reads, or null when it reads its own.</summary>
    public static (double, double)? SourceSpanBeats(IReadOnlyDictionary<string, float> parameters, string moduleTypeId, TfxRegion region, int beatsPerBar)
    {
        var reach = ReachBarsOf(parameters);
        if (Math.Abs(reach) < 1e-9) return null;
        return (region.StartBeats + reach * Math.Max(1, beatsPerBar), region.LengthBeats);
    }
}

/// <summary>A trigger effect's reach as the lane's menus and labels say it.</summary>
public static class TfxReach
{
    private static readonly double[] Offered = [0, -0.25, -0.5, -1, -2, -4, 1, 2];

    /// <summary>The reaches the menu offers, each with its wording.</summary>
    public static IEnumerable<(string Label, double Bars)> Choices(int beatsPerBar) =>
        Offered.Select(bars => (Capitalised(Describe(bars, beatsPerBar)), bars));

    /// <summary>A few characters for a region's corner: "-1", "+2", "-½"; empty for its own stretch.</summary>
    public static string Label(double bars, int beatsPerBar)
    {
        if (Math.Abs(bars) < 1e-9) return "";
        var sign = bars < 0 ? "-" : "+";
        var size = Math.Abs(bars);
        var whole = Math.Floor(size);
        var part = size - whole;
        var fraction = Math.Abs(part - 0.5) < 1e-9 ? "½" : Math.Abs(part - 0.25) < 1e-9 ? "¼" : Math.Abs(part - 0.75) < 1e-9 ? "¾" : "";
        var number = whole > 0 ? whole.ToString(CultureInfo.InvariantCulture) : "";
        return sign + (number.Length + fraction.Length == 0 ? size.ToString("0.##", CultureInfo.InvariantCulture) : number + fraction);
    }

    /// <summary>What the effect reads, in words: "reads its own bars", "reads 2 beats earlier", "reads 1 bar later".</summary>
    public static string Describe(double bars, int beatsPerBar)
    {
        if (Math.Abs(bars) < 1e-9) return "reads its own bars";
        var size = Math.Abs(bars);
        var direction = bars < 0 ? "earlier" : "later";
        var inv = CultureInfo.InvariantCulture;
        if (size < 1)
        {
            var beats = size * Math.Max(1, beatsPerBar);
            return "reads " + beats.ToString("0.##", inv) + (Math.Abs(beats - 1) < 1e-9 ? " beat " : " beats ") + direction;
        }
        return "reads " + size.ToString("0.##", inv) + (Math.Abs(size - 1) < 1e-9 ? " bar " : " bars ") + direction;
    }

    private static string Capitalised(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}

/// <summary>The values an automation lane holds before its first point and after its last, drawn as ghost points.</summary>
public static class AutomationLaneSampling
{
    /// <summary>True when the lane has no point at the song's start, so its opening value shows as a ghost there.</summary>
    public static bool NeedsStartGhost(AutomationLane lane) => lane.Points.Count == 0 || lane.Points[0].Beats > 1e-9;

    /// <summary>True when the lane's last point comes before the song's end.</summary>
    public static bool NeedsEndGhost(AutomationLane lane, double songEndBeats) =>
        lane.Points.Count == 0 || lane.Points[^1].Beats < songEndBeats - 1e-9;

    /// <summary>The value at the song's start: the first point's, or the parameter's resting value when there are none.</summary>
    public static float ValueAtStart(AutomationLane lane, float resting) => lane.Points.Count == 0 ? resting : lane.Points[0].Value;

    /// <summary>The value at the song's end: the last point's, or the resting value.</summary>
    public static float ValueAtEnd(AutomationLane lane, float resting) => lane.Points.Count == 0 ? resting : lane.Points[^1].Value;
}

/// <summary>A panel's device-chain element: the chain component it shows, its devices as cards, and the add row below.</summary>
public static class ModuleUiChain
{
    /// <summary>One device's card and how far down the element it sits.</summary>
    public readonly record struct Card(ChainDevice Device, int Index, float Y);

    /// <summary>
    /// The devices of the chain component in <paramref name="slot"/> (else the first component of
    /// <paramref name="chainTypeId"/>), and where a new device goes; null when the device has no such component.
    /// </summary>
    public static (List<ChainDevice>? Chain, int AddIndex) Resolve(ChainDevice? device, string chainTypeId, string? slot)
    {
        if (device is null) return (null, 0);
        var component = ModuleUiMath.ResolveComponent(device, slot)
            ?? device.Components.Find(c => string.Equals(c.ModuleTypeId, chainTypeId, StringComparison.Ordinal));
        if (component is null || !string.Equals(component.ModuleTypeId, chainTypeId, StringComparison.Ordinal)) return (null, 0);
        return (component.Chain, component.Chain.Count);
    }

    /// <summary>The cards, one under another.</summary>
    public static IEnumerable<Card> Cards(IReadOnlyList<ChainDevice> chain, float cardHeight, float gap) =>
        chain.Select((device, i) => new Card(device, i, i * (cardHeight + gap)));

    /// <summary>Where the add row sits: under the last card.</summary>
    public static float AddButtonY(IReadOnlyList<ChainDevice> chain, float cardHeight, float gap) => chain.Count * (cardHeight + gap);
}
