/*
 * Checks the rules that turn plugin values into built-in effect values when a project is imported:
 * single value laws, tempo-synced delay times, a gate's automation lanes, and clamping with a
 * report. Convert parses a snapin's JSON model and converts it at a given tempo, and Lane
 * evaluates the one automation lane produced for a parameter title.
 */
using System.Text.Json;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Reaper;
using Xunit;

namespace RalriTor.Tests.Reaper;

public class ReaperConversionRulesTests
{
    /// <summary>
    /// Clone detaches the root element from the parsed document so the model stays readable on its
    /// own; the ! marks results the tests expect to be present.
    /// </summary>
    private static KiloheartsConversion Convert(string json, double bpm = 120) =>
        KiloheartsEffects.Convert(KiloheartsSnapin.FromModel(JsonDocument.Parse(json).RootElement.Clone())!, bpm)!;

    /// <summary>
    /// The parameter id is the title in lowercase; Single requires exactly one lane for it.
    /// </summary>
    private static float Lane(KiloheartsConversion c, string title, double v) =>
        c.Automation(new ReaperParameter(title, title.ToLowerInvariant(), 0)).Single().Value(v);

    [Theory]
    [InlineData("gateRange", 0, 0)]
    [InlineData("gateRange", 0.5, -6.0206)]
    [InlineData("gateRange", 0.999, -60)]
    [InlineData("gateRange", 1, -90)]
    [InlineData("compactorRelease", 0, 0)]
    [InlineData("compactorRelease", 0.5, 0.090499)]
    [InlineData("compactorRelease", 1, 1)]
    [InlineData("tapeTime", 1, 2)]
    [InlineData("tapeCurve", 4, -1)]
    [InlineData("tapeCurve", 0.25, 1)]
    [InlineData("stereoWidth", 0.5, 1)]
    [InlineData("stereoWidth", 1, 6)]
    [InlineData("transientSpeed", 3.16227766, 1)]
    [InlineData("fastStartMidpoint", 0.5, 0.75)]
    public void ValueLaws(string law, double input, double expected)
    {
        // Any law without its own case falls to the default branch, which evaluates the fast-start
        // envelope shape at the input.
        double got = law switch
        {
            "gateRange" => KiloheartsBuiltIn.GateRangeDb(input),
            "compactorRelease" => KiloheartsBuiltIn.CompactorRelease(input),
            "tapeTime" => KiloheartsBuiltIn.TapeTime(input),
            "tapeCurve" => KiloheartsBuiltIn.TapeCurve(input),
            "stereoWidth" => KiloheartsEffects.StereoWidth(input),
            "transientSpeed" => KiloheartsBuiltIn.TransientSpeed(input),
            _ => AutomationCurve.Fraction(ReaperEnvelopeShapes.Map(ReaperEnvelopeShapes.FastStart, 0).Shape, ReaperEnvelopeShapes.FastStartCurve, input),
        };
        // Compared to three decimal places; for example a gate range of 0.5 gives 20·log10(0.5),
        // about -6.0206 dB.
        Assert.Equal(expected, got, 3);
    }

    [Theory]
    [InlineData(3, "denominator_16", 120, 0.375, "1/8D", false)]
    [InlineData(3, "denominator_16", 90, 0.5, "1/8D", false)]
    [InlineData(1, "denominator_8t", 120, 1 / 6.0, "1/8T", false)]
    [InlineData(5, "denominator_16", 120, 0.625, "1/2T", true)]
    public void SyncedDelaysTakeTheirTimeFromTheTempoAndSnapToTheNearestNote(int numerator, string denominator, double bpm, double seconds, string note, bool inexact)
    {
        // The raw string has two $ signs, so {{...}} interpolates and single braces stay literal
        // JSON.
        var c = Convert($$"""{"$type":"delay","sync_mode":"sync","delay_numerator":"{{numerator}}","delay_denominator":"{{denominator}}"}""", bpm);
        var delay = c.Devices.Single();

        // At 120 BPM a beat is 0.5 s, so three sixteenths are 0.375 s; at 90 BPM they are 0.5 s;
        // an eighth-note triplet at 120 BPM is 1/6 s.
        Assert.Equal(seconds, EffectTemplate.GetControl(BuiltInEffects.Delay, delay, "Time")!.Value, 3);
        // The Note control's value is an index into its Choices.
        Assert.Equal(note, BuiltInEffects.Delay.Control("Note").Choices![(int)EffectTemplate.GetControl(BuiltInEffects.Delay, delay, "Note")!.Value]);
        // Five sixteenths at 120 BPM is 0.625 s, which matches no note value, so the nearest,
        // 1/2T, is chosen and the mismatch is reported in LeftOut.
        Assert.Equal(inexact, c.LeftOut.Any(l => l.Contains("-beat length")));
        Assert.Empty(c.Automation(new ReaperParameter("Delay Time (seconds)", "time", 0))); // a synced time has no time lane
    }

    [Fact]
    public void GateLanesSweepTheRangeLawAndThePluginsReleaseTable()
    {
        var gate = Convert("""{"$type":"gate","range":"0.5","release":"0.1"}""");
        float Plain(string control, float position) => BuiltInEffects.Gate.Control(control).Value(position);

        Assert.Equal(-6.02f, EffectTemplate.GetControl(BuiltInEffects.Gate, gate.Devices[0], "Range")!.Value, 2);
        // sqrt(0.5) squared is 0.5, which the range law maps to -6.02 dB.
        Assert.Equal(-6.02f, Plain("Range", Lane(gate, "Range", Math.Sqrt(0.5))), 2); // the lane squares its travel
        Assert.Equal(-90f, Plain("Range", Lane(gate, "Range", 1)), 2);
        Assert.Equal(0.0377f, Plain("Release", Lane(gate, "Release", 0.5)), 4); // the table's middle entry
        Assert.Equal(0.04625f, Plain("Release", Lane(gate, "Release", 0.525)), 4); // halfway from 37.7 to 54.8 ms
    }

    [Fact]
    public void ValuesOutsideTheBuiltInRangeAreClampedAndReported()
    {
        var limiter = Convert("""{"$type":"limiter","pre_gain":"31.6227766"}""");

        // A pre-gain of 31.6227766 is +30 dB, above the Input control's range, so it is stored as
        // 24 and LeftOut reports the original value.
        Assert.Equal(24f, EffectTemplate.GetControl(BuiltInEffects.Limiter, limiter.Devices[0], "Input")!.Value, 3);
        Assert.Contains(limiter.LeftOut, l => l.StartsWith("its input gain of +30 dB"));
    }
}
