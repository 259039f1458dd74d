/*
 * Builds a channel with a reverser through the running program's control API and saves that device
 * as a preset with a trigger-FX code. It then puts the preset in a slot on a new NRT lane and sets
 * how far back the slot reads. Last, it checks that undo puts the reach back and keeps the same
 * slot.
 */
using GustUI.Elements.InputElements;
using RalriTor;
using RalriTor.Data;
using RalriTor.Tests.Shell;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests.Sequencer;

/// <summary>Trigger-FX lanes in the running program, on a song made in it.</summary>
[Collection("studio")]
public sealed class TriggerFxAndTrickLanesTests
{
    private readonly StudioFixture studio;

    public TriggerFxAndTrickLanesTests(StudioFixture studio) => this.studio = studio;

    private void Press(string body, string path = "click") => studio.Press(body, path);

    [Fact]
    public void AReverserSavedAsATriggerFxGoesOnAnNrtLaneAndItsReachIsSet()
    {
        studio.NewSong();
        Press("{\"name\":\"add-channel-row\"}");
        foreach (var item in new[] { "With Module", "Effects", "Reverser" }) Press($"{{\"text\":\"{item}\"}}");
        studio.FramesUntil(() => StudioFixture.Find(StudioFixture.Find(studio.Window, "row-root-1"), "row-tfx") != null);
        // NewSong leaves exactly one channel, so the row just added is at index 1.
        var channel = SongRepository.Song!.Channels[1];

        // The preset browser's save, with a short code.
        PresetBrowserModal.Open(studio.Window, SongRepository.Song, channel, channel.Chain[0], SongRepository.CurrentHistory);
        Press("{\"name\":\"preset-save\"}");
        var dialog = StudioFixture.Find(studio.Window, "device-preset-save-dialog");
        ((TextFieldElement)StudioFixture.Find(dialog, "name")).Text = "Back flip";
        ((TextFieldElement)StudioFixture.Find(dialog, "tfx-code")).Text = "bf";
        Press("{\"name\":\"Save\"}");
        PresetBrowserModal.Close();

        studio.Frames(3);
        var toggle = StudioFixture.Find(StudioFixture.Find(studio.Window, "row-root-1"), "row-tfx").GetActualXnaPosition();
        // Clicks 8 pixels in from the toggle's top-left corner so the posted point lands inside
        // it.
        Press($"{{\"x\":{toggle.X + 8},\"y\":{toggle.Y + 8}}}");
        Press("{\"text\":\"Add NRT TFX\"}");
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "tfxgutter-" + channel.TfxLanes[0].Id) != null);
        var add = StudioFixture.Find(StudioFixture.Find(studio.Window, "tfxgutter-" + channel.TfxLanes[0].Id), "add").GetActualXnaPosition();
        Press($"{{\"x\":{add.X + 8},\"y\":{add.Y + 8}}}");
        // The slot menu lists the preset by its code in capitals, then its name.
        Press("{\"text\":\"BF  Back flip\"}");
        var slot = Assert.Single(channel.TfxLanes[0].Slots);

        studio.Frames(3);
        Press("{\"name\":\"tfxchip\"}");
        Press("{\"text\":\"Reads from… (reads its own bars)\"}");
        Press("{\"text\":\"Reads 1 bar earlier\"}");
        Assert.Equal(-1, TfxSampleLane.ReachBarsOf(channel.TfxLanes[0].Slots[0].Params));
        studio.Game.MenuUndo();
        // Undo puts the reach back to 0 while the slot keeps its id, so undo changed the slot's
        // parameters rather than making a new slot.
        Assert.Equal(0, TfxSampleLane.ReachBarsOf(channel.TfxLanes[0].Slots[0].Params));
        Assert.Equal(slot.Id, channel.TfxLanes[0].Slots[0].Id);
    }
}
