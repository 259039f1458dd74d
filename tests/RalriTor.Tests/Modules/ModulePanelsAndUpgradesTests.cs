/*
 * Drives the running studio through the shared fixture to check three things: panels built from
 * saved layouts show each designer element under its own name, their controls change the device
 * they are bound to, and a double click on an editor slider opens a typed entry. Each panel test
 * builds a song with one Bifrost channel, saves a layout aimed at that device's type and opens the
 * panel. It then steps frames so the layout is drawn and finds elements by a kind prefix joined to
 * the spec's Id. Every test closes the panel or editor it opened, since the window and song carry
 * over to the other tests in the collection.
 */
using System.Text;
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
    /// <summary>
    /// One fixture instance is shared by every class in the "studio" collection, so the window, the
    /// current song and any open panel carry over between tests.
    /// </summary>
    private readonly StudioFixture studio;

    public ModulePanelsAndUpgradesTests(StudioFixture studio) => this.studio = studio;

    /// <summary>A song with one Bifrost channel, open in the program.</summary>
    private (Channel Channel, ChainDevice Device) SongWithBifrost()
    {
        var channel = new Channel { Name = "Synth" };
        // Taken from the catalogue entry named "Bifrost"; First throws if the catalogue has no
        // such entry.
        var device = InstrumentCatalog.All.First(e => e.Name == "Bifrost").BuildDevice();
        channel.Chain.Add(device);
        // The song also gets a master channel, marked by IsMaster and a negative Position;
        // switching songs makes this the program's current song.
        SongRepository.SwitchToSong(new Song { Name = "panels", Bpm = 120, LengthBars = 4, Channels = { new Channel { IsMaster = true, Name = "Master", Position = -1 }, channel } });
        // Two frames let the program take in the new song before a panel or editor is opened on
        // it.
        studio.Frames(2);
        return (channel, device);
    }

    /// <summary>A song with one Bifrost channel whose panel holds <paramref name="specs"/>, the panel open.</summary>
    private void PanelWith(Func<ChainDevice, UiElementSpec[]> specs)
    {
        var (channel, device) = SongWithBifrost();
        // The layout's TargetTypeId is resolved from the device itself, which ties the saved
        // layout to this kind of device.
        var layout = new ModuleUiLayout { Name = "Bifrost UI", TargetTypeId = PresetMath.ResolveTargetTypeId(device) };
        // specs receives the device so a spec can bind to one of its components through the slot
        // number that PresetMath.ComponentSlots gives that component's Id.
        layout.Elements.AddRange(specs(device));
        ModuleUiLibrary.Save(layout);
        // Opened by channel and device Id, then three frames so the panel's elements exist before
        // a test looks them up.
        studio.Game.OpenModuleUi(channel.Id, device.Id);
        studio.Frames(3);
    }

    private static UiElementSpec Spec(UiElementKind kind, float x, float y, Action<UiElementSpec>? set = null)
    {
        // The optional set runs after NewSpec fills in the defaults for the kind and position, so
        // a test only overrides what it cares about.
        var spec = ModuleUiMath.NewSpec(kind, x, y);
        set?.Invoke(spec);
        return spec;
    }

    [Fact]
    public void TheDesignersEnvelopeGraphAnalyserAndSamplePickerAreDrawnAsThemselves()
    {
        // Assigned inside the lambda, which PanelWith runs before the lookups below read their
        // Ids.
        UiElementSpec envelope = null!, analyser = null!, picker = null!;
        PanelWith(device =>
        {
            var slots = PresetMath.ComponentSlots(device.Components);
            // The envelope graph is bound to the device's "env.adsr" component through that
            // component's slot; the analyser and the picker get no component binding.
            envelope = Spec(UiElementKind.SliderMultiEnvGraph, 20, 20, s => s.ComponentSlot = slots[device.Components.First(c => c.ModuleTypeId == "env.adsr").Id]);
            analyser = Spec(UiElementKind.Spectrogram, 300, 20, s => s.TapSource = "device");
            picker = Spec(UiElementKind.SampleSlotPicker, 20, 200);
            return [envelope, analyser, picker];
        });

        // Each element is found by its kind's name prefix joined to its spec Id, so a null here
        // means the kind was drawn as something else or not at all.
        Assert.NotNull(StudioFixture.Find(studio.Window, "envgraph-" + envelope.Id));
        Assert.NotNull(StudioFixture.Find(studio.Window, "spectrum-" + analyser.Id));
        Assert.NotNull(StudioFixture.Find(studio.Window, "samplepicker-" + picker.Id));
        studio.Game.CloseModulePanel();
    }

    [Fact]
    public void TheSamplePlayersPickerCopiesInTheWaveBankSampleChosen()
    {
        UiElementSpec picker = null!;
        ModuleInstance player = null!;
        PanelWith(device =>
        {
            player = device.Components.First(c => c.ModuleTypeId == "osc.sample");
            // As the designer's "Component editors" entry places it: the player's own editor, bound by its slot alone.
            picker = Spec(ModuleRegistry.Find(player, null)!.EditorKind!.Value, 20, 20,
                s => s.ComponentSlot = PresetMath.ComponentSlots(device.Components)[player.Id]);
            return [picker];
        });
        // The entry is added after the panel opened, so the test also checks that the picker's
        // menu offers an entry the song gained later.
        var chime = new WaveBankEntry { Name = "chime", Pcm = Enumerable.Range(0, 4410 * 4).Select(i => (byte)(i % 8 * 30)).ToArray() };
        SongRepository.Song!.WaveBank.Entries.Add(chime);
        var box = StudioFixture.Find(StudioFixture.Find(studio.Window, "samplepicker-" + picker.Id), "box");

        // Fires the box's press trait directly instead of sending a real click; two frames then
        // let the menu appear before the item with text "chime" is pressed.
        box.FindTrait<OnMousePress>().Fire(new GustUI.TraitValues.ClickEventArgs { Element = box });
        studio.Frames(2);
        studio.Press("{\"text\":\"chime\"}");

        // Choosing the entry copies its WAV form, as WaveBankWav.For builds it, into the sample
        // player's LuaFile, and the caption then shows the entry's name.
        Assert.Equal(WaveBankWav.For(chime), player.LuaFile!.Data);
        var caption = StudioFixture.Find(StudioFixture.Find(studio.Window, "samplepicker-" + picker.Id), "caption");
        Assert.Equal("chime", caption.FindTrait<TextTrait>().Value().Text);
        studio.Game.CloseModulePanel();
    }

    [Fact]
    public void APageButtonShowsAndHidesItsGroup()
    {
        UiElementSpec wave = null!, button = null!;
        PanelWith(device =>
        {
            var slots = PresetMath.ComponentSlots(device.Components);
            // The selector is put in group "osc", the group the page button below targets.
            wave = Spec(UiElementKind.Selector, 20, 20, s => { s.ComponentSlot = slots[device.Components.First(c => c.ModuleTypeId == "osc.wave").Id]; s.ParamId = "wave"; s.GroupId = "osc"; });
            // Exclusive is false, so the button toggles its one group on and off.
            button = Spec(UiElementKind.PageButton, 20, 120, s => { s.TargetGroupId = "osc"; s.Exclusive = false; });
            return [wave, button];
        });
        var toggle = StudioFixture.Find(studio.Window, "grouptoggle-" + button.Id);
        Assert.NotNull(toggle);

        toggle.FindTrait<OnMousePress>().Fire(new GustUI.TraitValues.ClickEventArgs { Element = toggle });
        studio.Frames(2);
        // A hidden group's element is gone from the element tree, so Find returns null.
        Assert.Null(StudioFixture.Find(studio.Window, "selector-" + wave.Id));

        // Looked up again rather than reusing the earlier reference, so the second press reaches
        // whatever element carries that name after the panel redraws.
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
        // cell-2 is the third choice counting from zero; the readout must then show that choice's
        // name.
        var cell = StudioFixture.Find(selector, "cell-2");

        cell.FindTrait<OnMousePress>().Fire(new GustUI.TraitValues.ClickEventArgs { Element = cell });
        studio.Frames(2);

        Assert.Equal("Triangle", StudioFixture.Find(selector, "value").FindTrait<TextTrait>().Value().Text);
        studio.Game.CloseModulePanel();
    }

    [Fact]
    public void ADoubleClickOnANodesSliderOpensItsTypedEntry()
    {
        var (channel, device) = SongWithBifrost();
        studio.Game.OpenModuleEditor(channel.Id, device.Id);
        studio.Frames(3);
        var slider = StudioFixture.Find(studio.Window, "slider-decay");
        // Clicks aim at the slider's centre: its on-screen position plus half its size.
        var at = slider.GetActualXnaPosition() + slider.GetSize().AsXna / 2;
        // Clicks are posted to the fixture's "click" endpoint by screen coordinates, so they reach
        // the program as input at a position rather than as a fired trait.
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{studio.Port}/") };
        var click = "{\"x\":" + (int)at.X + ",\"y\":" + (int)at.Y + "}";

        var input = GustUI.Resources.StaticResources.InputManager;
        // The current window is kept so it can be put back once both clicks are in.
        double window = input.MultiClickSeconds;
        input.MultiClickSeconds = 10; // the two clicks are one double click however slow the machine runs the frames
        for (int i = 0; i < 2; i++)
            studio.Await(http.PostAsync("click", new StringContent(click, Encoding.UTF8, "application/json")));
        studio.Frames(2);
        input.MultiClickSeconds = window;

        // The inline entry is closed through its own static Close before the editor closes.
        Assert.NotNull(StudioFixture.Find(studio.Window, "inline-value-entry"));
        InlineValueEntry.Close();
        studio.Game.CloseModuleEditor();
    }
}
