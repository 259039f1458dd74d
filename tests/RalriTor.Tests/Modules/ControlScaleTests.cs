using Selbevex.Audio;
using Xunit;

namespace RalriTor.Tests.Modules;

public sealed class ControlScaleTests
{
    [Fact]
    public void AnEffectsKnobReadsAndTakesPlainValuesAndStoresItsPosition()
    {
        var device = EffectTemplate.BuildDevice(BuiltInEffects.Filter);
        var cutoff = ModuleRegistry.ExposedParamPorts(device.Components, device.Wires, null).Single(p => p.Label == "Cutoff");
        var scale = ParamText.ScaleFor(cutoff.Component, cutoff.Desc, device.Components, device.Wires, null);
        var position = cutoff.Component.Params["value"];

        Assert.Equal((0.566f, 0f, 1f), (MathF.Round(position, 3), cutoff.Desc.Min, cutoff.Desc.Max));
        Assert.Equal("1 kHz", ParamText.Format(cutoff.Component, cutoff.Desc, position, scale));
        Assert.True(ParamText.TryParse(cutoff.Component, cutoff.Desc, "500 Hz", position, out var typed, scale));
        Assert.Equal(500f, BuiltInEffects.Filter.Control("Cutoff").Value(typed), 1);
        Assert.False(ParamText.TryParse(cutoff.Component, cutoff.Desc, "abc", position, out _, scale));
    }

    [Fact]
    public void ChorusVoicesReadsTheVoicesItPlaysAndStepsToATypedCount()
    {
        var device = EffectTemplate.BuildDevice(BuiltInEffects.Chorus);
        var voices = ModuleRegistry.ExposedParamPorts(device.Components, device.Wires, null).Single(p => p.Label == "Voices");
        var scale = ParamText.ScaleFor(voices.Component, voices.Desc, device.Components, device.Wires, null);
        var position = voices.Component.Params["value"];

        Assert.Equal("1", ParamText.Format(voices.Component, voices.Desc, position, scale));
        Assert.True(ParamText.TryParse(voices.Component, voices.Desc, "3", position, out var typed, scale));
        Assert.Equal((2 / 3f, "3"), (typed, ParamText.Format(voices.Component, voices.Desc, typed, scale)));
        Assert.Equal(3f, BuiltInEffects.Chorus.Control("Voices").Value(typed));
        Assert.Equal("2", ParamText.Format(voices.Component, voices.Desc, 0.4f, scale));
    }
}
