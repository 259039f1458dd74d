/*
 * Drives the module editor and the device panel of a Bifrost in the running program. The tests
 * cover an inline slider, a Lua control's slider, a wire dropped where two nodes overlap, a Lua
 * component run before and after it gets a script, Enter in the Lua source field, a panel dial's
 * size and readout, and a table-designer card. Most tests start from SongWithBifrost and close the
 * editor or panel they opened, because the studio fixture is shared.
 */
using GustUI.Elements;
using GustUI.Traits;
using RalriTor;
using RalriTor.Data;
using RalriTor.Tests.Shell;
using Selbevex.Audio;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests.Modules;

/// <summary>A device's modules in the running program: the module editor's nodes and the device's panel.</summary>
[Collection("studio")]
public sealed class ModuleEditingTests
{
    private readonly StudioFixture studio;

    public ModuleEditingTests(StudioFixture studio) => this.studio = studio;

    /// <summary>A song with one channel holding a Bifrost, open in the program.</summary>
    private (Song Song, Channel Channel, ChainDevice Device) SongWithBifrost()
    {
        var channel = new Channel { Name = "Synth" };
        var device = InstrumentCatalog.All.First(e => e.Name == "Bifrost").BuildDevice();
        channel.Chain.Add(device);
        var song = new Song { Name = "modules", Bpm = 120, LengthBars = 4, Channels = { new Channel { IsMaster = true, Name = "Master", Position = -1 }, channel } };
        SongRepository.SwitchToSong(song);
        studio.Frames(2);
        return (song, channel, device);
    }

    /// <summary>
    /// Walks depth-first, yielding the root and then each child's subtree in order.
    /// </summary>
    private static IEnumerable<Element> All(Element root)
    {
        yield return root;
        foreach (var child in root.Children.Items)
            foreach (var e in All(child)) yield return e;
    }

    [Fact]
    public void AParameterIsSetInlineOnItsNodeAndTheSliderKeepsItsDrag()
    {
        var (_, channel, device) = SongWithBifrost();
        studio.Game.OpenModuleEditor(channel.Id, device.Id);
        studio.Frames(3);
        var slider = (SliderElement)StudioFixture.Find(studio.Window, "slider-level");
        Assert.NotNull(slider);

        slider.Value = 0.2f;
        studio.Frames(2);
        // A second change after frames have passed acts as a drag in progress. The slider must
        // survive the first change writing the parameter.
        slider.Value = 0.1f;
        studio.Frames(2);

        Assert.False(slider.IsKilled, "the dragged slider stays while it is dragged");
        // The value reaches the device's component, within 0.01.
        Assert.Contains(device.Components, c => c.Params.TryGetValue("level", out var v) && Math.Abs(v - 0.1f) < 0.01f);
        studio.Game.CloseModuleEditor();
    }

    [Fact]
    public void ALuaComponentsScriptControlIsSetInlineOnItsNode()
    {
        var (_, channel, device) = SongWithBifrost();
        // The script declares one control, p1. The node is placed below the device's other nodes.
        device.Components.Add(new ModuleInstance { ModuleTypeId = "script.lua", EditorX = 40, EditorY = 900,
            LuaSource = "return { controls = { p1 = { name = \"Gain\", default = 1, min = 0, max = 2 } }, process = function(ctx) end }" });
        studio.Game.OpenModuleEditor(channel.Id, device.Id);
        studio.Frames(3);

        // The inline slider is named after the script's control id.
        Assert.IsType<SliderElement>(StudioFixture.Find(studio.Window, "slider-p1"));
        studio.Game.CloseModuleEditor();
    }

    [Fact]
    public void AWireDroppedOnANodeLyingOverAnotherGoesToThePortDrawnOnTop()
    {
        var (_, channel, device) = SongWithBifrost();
        var noise = device.Components.First(c => c.Name == "Noise");
        var output = device.Components.First(c => c.Name == "Output");
        (noise.EditorX, noise.EditorY) = (60, 300);
        // Filter and Output share one position, so their nodes lie on top of each other.
        foreach (var lying in device.Components.Where(c => c.Name is "Filter" or "Output")) (lying.EditorX, lying.EditorY) = (420, 300);
        studio.Game.OpenModuleEditor(channel.Id, device.Id);
        studio.Frames(3);
        var from = StudioFixture.Find(studio.Window, $"dot-{noise.Id}-{ChainMath.AudioOut}-False").GetActualXnaPosition();
        var onto = StudioFixture.Find(studio.Window, $"dot-{output.Id}-{ChainMath.AudioIn}-True").GetActualXnaPosition();
        // Each coordinate is offset by 4 to land inside the port dot. The press, the two moves and
        // the release form a drag from Noise's audio out.
        studio.Press($"{{\"x\":{from.X + 4},\"y\":{from.Y + 4}}}", "mousedown");
        studio.Press($"{{\"x\":{(from.X + onto.X) / 2},\"y\":{onto.Y + 4}}}", "mousemove");
        studio.Press($"{{\"x\":{onto.X + 4},\"y\":{onto.Y + 4}}}", "mousemove");
        studio.Press($"{{\"x\":{onto.X + 4},\"y\":{onto.Y + 4}}}", "mouseup");

        // The wire must land on Output's audio input, not on Filter's, which lies under the same
        // point.
        studio.FramesUntil(() => device.Wires.Any(w => w.FromModuleId == noise.Id && w.ToModuleId == output.Id && w.ToPortId == ChainMath.AudioIn));
        studio.Game.CloseModuleEditor();
    }

    [Fact]
    public void ALuaComponentWithNoScriptYetPlaysAndRunsItsScriptOnceApplied()
    {
        var lua = new ModuleInstance { ModuleTypeId = "script.lua" };
        // The component has no script source yet.
        var graph = new ChannelModuleGraph(new Channel { Chain = [new ChainDevice { Components = [lua] }] }, 44100, 88200, null);
        short[] left = new short[64], right = new short[64];

        // Rendering before any script is set must still run.
        graph.RenderSpan(0, 64, left, right);
        lua.LuaSource = "local osc = dsp.oscillator(\"square\")\nreturn { process = function(ctx) osc:render(100, ctx.outputs[1]) end }";
        // The second span starts at frame 64, after the source has been assigned.
        graph.RenderSpan(64, 64, left, right);

        Assert.True(left.Max() > 10000, "the applied script's square wave plays");
    }

    [Fact]
    public void TheLuaEditorsSourceFieldTakesANewLineOnEnter()
    {
        var (_, channel, device) = SongWithBifrost();
        var lua = new ModuleInstance { ModuleTypeId = "script.lua", EditorX = 40, EditorY = 900 };
        device.Components.Add(lua);
        studio.Game.OpenModuleEditor(channel.Id, device.Id);
        studio.Frames(3);
        var edit = StudioFixture.Find(studio.Window, "lua-edit-" + lua.Id);
        // Firing the release handler directly opens the Lua editor without a real click.
        edit.FindTrait<OnMouseRelease>().Fire(new GustUI.TraitValues.ClickEventArgs { Element = edit });
        studio.Frames(2);
        var source = (GustUI.Elements.InputElements.TextFieldElement)StudioFixture.Find(StudioFixture.Find(studio.Window, "luaComponent"), "source");

        source.HandleKey(Microsoft.Xna.Framework.Input.Keys.Enter, false, false);
        source.Type('x');

        // Enter adds a line break at the end of the default source, then the typed x follows it.
        Assert.Equal(LuaComponent.DefaultSource + "\nx", source.Text);
        LuaComponentModal.CloseIfOpen();
        studio.Game.CloseModuleEditor();
    }

    [Fact]
    public void APanelDialPlacedFromThePaletteIsDialSizedAndItsReadoutFollowsItsValue()
    {
        var (song, channel, device) = SongWithBifrost();
        var level = ModuleUiBinding.Ports(song, device).First(p => p.Group == "Osc 1" && p.Label == "Level");
        // The dial is created from the port's suggested kind and bound to that port's component
        // slot and parameter.
        var spec = ModuleUiMath.NewSpec(level.SuggestedKind, 20, 20);
        spec.ComponentSlot = level.ComponentSlot;
        spec.ParamId = level.ParamId;
        spec.Label = level.Label;
        ModuleUiLibrary.Save(new ModuleUiLayout { Name = "Bifrost UI", TargetTypeId = PresetMath.ResolveTargetTypeId(device), Elements = { spec } });
        studio.Game.OpenModuleUi(channel.Id, device.Id);
        studio.Frames(3);
        var box = StudioFixture.Find(studio.Window, "knob-" + spec.Id);
        // The knob must be at least 32 units wide.
        Assert.True(StudioFixture.Find(box, "knob").GetSize().AsXna.X >= 32, "the dial is drawn at a dial's size");

        var osc = ModuleUiMath.ResolveComponent(device, level.ComponentSlot)!;
        // Goes through the song's edit history, from the current level to 0.25, rather than
        // writing the parameter directly.
        SongRepository.GetOrCreateHistory(song).Do(new SetModuleParamEdit(channel.Id, osc.Id, "level", osc.Params.GetValueOrDefault("level"), 0.25f, device.Id));
        studio.Frames(2);

        var readout = All(box).OfType<TextElement>().Single(t => t.ElementName == "value");
        // Level 0.25 reads as "+25%".
        Assert.Equal("+25%", readout.FindTrait<TextTrait>().Value().Text);
        studio.Game.CloseModulePanel();
    }

    [Fact]
    public void APanelsTableDesignerCardOpensTheTableDesigner()
    {
        var (_, channel, device) = SongWithBifrost();
        var osc = device.Components.First(c => c.ModuleTypeId == "osc.wave");
        var spec = ModuleUiMath.NewSpec(UiElementKind.TableDesigner, 20, 20);
        // The component slot is looked up by the oscillator's id.
        spec.ComponentSlot = PresetMath.ComponentSlots(device.Components)[osc.Id];
        ModuleUiLibrary.Save(new ModuleUiLayout { Name = "Bifrost UI", TargetTypeId = PresetMath.ResolveTargetTypeId(device), Elements = { spec } });
        studio.Game.OpenModuleUi(channel.Id, device.Id);
        studio.Frames(3);

        var card = StudioFixture.Find(studio.Window, "table-designer-" + spec.Id);
        card.FindTrait<OnMouseRelease>().Fire(new GustUI.TraitValues.ClickEventArgs { Element = card });
        studio.Frames(2);

        // Clicking the card opens the table designer, which is closed here before the panel.
        Assert.NotNull(StudioFixture.Find(studio.Window, "tableDesigner"));
        TableDesignerModal.Close();
        studio.Game.CloseModulePanel();
    }
}
