/*
 * Reads effect controls as their cards show them. The stored value is a 0-to-1 position, displayed
 * and typed in the control's own units through the scale ParamText.ScaleFor derives. Card builds
 * the effect's device once per call and finds the exposed port by its label.
 */
using Selbevex.Audio;
using Xunit;

namespace RalriTor.Tests.Modules;

public sealed class ControlScaleTests
{
    [Fact]
    public void AnEffectsKnobReadsAndTakesPlainValuesAndStoresItsPosition()
    {
        var (cutoff, scale, position) = Card(BuiltInEffects.Filter, "Cutoff");

        // The cutoff's stored position is 0.566, within a 0-to-1 range, and it reads as "1 kHz".
        Assert.Equal((0.566f, 0f, 1f), (MathF.Round(position, 3), cutoff.Desc.Min, cutoff.Desc.Max));
        Assert.Equal("1 kHz", ParamText.Format(cutoff.Component, cutoff.Desc, position, scale));
        Assert.True(ParamText.TryParse(cutoff.Component, cutoff.Desc, "500 Hz", position, out var typed, scale));
        // Typing "500 Hz" gives a position that the control maps back to 500 Hz, to within 1.
        Assert.Equal(500f, BuiltInEffects.Filter.Control("Cutoff").Value(typed), 1);
        Assert.False(ParamText.TryParse(cutoff.Component, cutoff.Desc, "abc", position, out _, scale));
    }

    [Fact]
    public void ChorusVoicesReadsTheVoicesItPlaysAndStepsToATypedCount()
    {
        var (voices, scale, position) = Card(BuiltInEffects.Chorus, "Voices");

        Assert.Equal("1", ParamText.Format(voices.Component, voices.Desc, position, scale));
        Assert.True(ParamText.TryParse(voices.Component, voices.Desc, "3", position, out var typed, scale));
        // A typed count of 3 stores position 2/3 and reads back as "3", a whole count rather than
        // a fraction.
        Assert.Equal((2 / 3f, "3"), (typed, ParamText.Format(voices.Component, voices.Desc, typed, scale)));
        Assert.Equal(3f, BuiltInEffects.Chorus.Control("Voices").Value(typed));
        // Position 0.4 reads as the whole count 2.
        Assert.Equal("2", ParamText.Format(voices.Component, voices.Desc, 0.4f, scale));
    }

    /// <summary>The effect's control as its card shows it: the port, its scale and its stored position.</summary>
    private static (ModuleRegistry.ExposedParam Port, ParamText.ValueScale? Scale, float Position) Card(EffectDeclaration effect, string label)
    {
        var device = EffectTemplate.BuildDevice(effect);
        // Single throws unless exactly one exposed port carries the label.
        var port = ModuleRegistry.ExposedParamPorts(device.Components, device.Wires, null).Single(p => p.Label == label);
        // The position is the component's "value" parameter, not the control's value in its own
        // units.
        return (port, ParamText.ScaleFor(port.Component, port.Desc, device.Components, device.Wires, null), port.Component.Params["value"]);
    }
}
