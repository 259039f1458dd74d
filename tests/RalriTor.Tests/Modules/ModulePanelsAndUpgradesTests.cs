using GustUI.Elements;
using GustUI.Traits;
using RalriTor;
using RalriTor.Data;
using RalriTor.Tests.Shell;
using Selbevex.Audio;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests.Modules;

/// <summary>A device's panel as the panel designer places it, in the running program.</summary>
[Collection("studio")]
public sealed class ModulePanelsAndUpgradesTests
{
    private readonly StudioFixture studio;

    public ModulePanelsAndUpgradesTests(StudioFixture studio) => this.studio = studio;

    /// <summary>A song with one Bifrost channel whose panel holds <paramref name="specs"/>, the panel open.</summary>
    private (Song Song, Channel Channel, ChainDevice Device) PanelWith(Func<ChainDevice, UiElementSpec[]> specs)
    {
        var channel = new Channel { Name = "Synth" };
        var device = InstrumentCatalog.All.First(e => e.Name == "Bifrost").BuildDevice();
        channel.Chain.Add(device);
        var song = new Song { Name = "panels", Bpm = 120, LengthBars = 4, Channels = { new Channel { IsMaster = true, Name = "Master", Position = -1 }, channel } };
        SongRepository.SwitchToSong(song);
        studio.Frames(2);
        var layout = new ModuleUiLayout { Name = "Bifrost UI", TargetTypeId = PresetMath.ResolveTargetTypeId(device) };
        layout.Elements.AddRange(specs(device));
        ModuleUiLibrary.Save(layout);
        studio.Game.OpenModuleUi(channel.Id, device.Id);
        studio.Frames(3);
        return (song, channel, device);
    }

    private static UiElementSpec Spec(UiElementKind kind, float x, float y, Action<UiElementSpec>? set = null)
    {
        var spec = ModuleUiMath.NewSpec(kind, x, y);
        set?.Invoke(spec);
        return spec;
    }

    [Fact]
    public void TheDesignersEnvelopeGraphAnalyserAndSamplePickerAreDrawnAsThemselves()
    {
        UiElementSpec envelope = null!, analyser = null!, picker = null!;
        PanelWith(device =>
        {
            var slots = PresetMath.ComponentSlots(device.Components);
            envelope = Spec(UiElementKind.SliderMultiEnvGraph, 20, 20, s => s.ComponentSlot = slots[device.Components.First(c => c.ModuleTypeId == "env.adsr").Id]);
            analyser = Spec(UiElementKind.Spectrogram, 300, 20, s => s.TapSource = "device");
            picker = Spec(UiElementKind.SampleSlotPicker, 20, 200);
            return [envelope, analyser, picker];
        });

        Assert.NotNull(StudioFixture.Find(studio.Window, "envgraph-" + envelope.Id));
        Assert.NotNull(StudioFixture.Find(studio.Window, "spectrum-" + analyser.Id));
        Assert.NotNull(StudioFixture.Find(studio.Window, "samplepicker-" + picker.Id));
        studio.Game.CloseModulePanel();
    }

    [Fact]
    public void APageButtonShowsAndHidesItsGroup()
    {
        UiElementSpec wave = null!, button = null!;
        PanelWith(device =>
        {
            var slots = PresetMath.ComponentSlots(device.Components);
            wave = Spec(UiElementKind.Selector, 20, 20, s => { s.ComponentSlot = slots[device.Components.First(c => c.ModuleTypeId == "osc.wave").Id]; s.ParamId = "wave"; s.GroupId = "osc"; });
            button = Spec(UiElementKind.PageButton, 20, 120, s => { s.TargetGroupId = "osc"; s.Exclusive = false; });
            return [wave, button];
        });
        var toggle = StudioFixture.Find(studio.Window, "grouptoggle-" + button.Id);
        Assert.NotNull(toggle);

        toggle.FindTrait<OnMousePress>().Fire(new GustUI.TraitValues.ClickEventArgs { Element = toggle });
        studio.Frames(2);
        Assert.Null(StudioFixture.Find(studio.Window, "selector-" + wave.Id));

        toggle = StudioFixture.Find(studio.Window, "grouptoggle-" + button.Id);
        toggle.FindTrait<OnMousePress>().Fire(new GustUI.TraitValues.ClickEventArgs { Element = toggle });
        studio.Frames(2);
        Assert.NotNull(StudioFixture.Find(studio.Window, "selector-" + wave.Id));
        studio.Game.CloseModulePanel();
    }

    [Fact]
    public void APanelSelectorsReadoutFollowsTheChoicePicked()
    {
        UiElementSpec wave = null!;
        PanelWith(device =>
        {
            var slots = PresetMath.ComponentSlots(device.Components);
            wave = Spec(UiElementKind.Selector, 20, 20, s => { s.ComponentSlot = slots[device.Components.First(c => c.ModuleTypeId == "osc.wave").Id]; s.ParamId = "wave"; });
            return [wave];
        });
        var selector = StudioFixture.Find(studio.Window, "selector-" + wave.Id);
        var cell = StudioFixture.Find(selector, "cell-2");

        cell.FindTrait<OnMousePress>().Fire(new GustUI.TraitValues.ClickEventArgs { Element = cell });
        studio.Frames(2);

        Assert.Equal("Triangle", StudioFixture.Find(selector, "value").FindTrait<TextTrait>().Value().Text);
        studio.Game.CloseModulePanel();
    }
}
