/*
 * Checks two channel-row jobs in the running studio through the fixture's Press, which sends JSON
 * to the click, action or key path. The first test adds a blank channel, clicks inside the row's
 * trigger-FX toggle and picks "Add PreTFX". It then checks that undo and redo remove and restore
 * both the lane and its gutter element. The second test inserts a pattern, opens the piano roll on
 * it and presses Escape. It expects the editor to close with the sequencer still live and no
 * unsaved-changes prompt.
 */
using RalriTor;
using RalriTor.Data;
using RalriTor.Tests.Shell;
using Xunit;

namespace RalriTor.Tests.Sequencer;

/// <summary>The lanes under a channel in the running program, on a song made in it.</summary>
[Collection("studio")]
public sealed class PianoRollAndLanesTests
{
    private readonly StudioFixture studio;

    public PianoRollAndLanesTests(StudioFixture studio) => this.studio = studio;

    /// <summary>
    /// Defaults to the click path; other tests pass "action" or "key".
    /// </summary>
    private void Press(string body, string path = "click") => studio.Press(body, path);

    [Fact]
    public void AChannelRowsTriggerFxToggleTakesItsClickAndAddsALaneThatUndoes()
    {
        studio.NewSong();
        Press("{\"name\":\"add-channel-row\"}");
        Press("{\"text\":\"Blank Channel\"}");
        // row-root-1 is the row of channel 1, the first channel under the master.
        studio.FramesUntil(() => StudioFixture.Find(StudioFixture.Find(studio.Window, "row-root-1"), "row-tfx") != null);
        studio.Frames(3);
        var channel = SongRepository.Song!.Channels[1];

        // The toggle's middle, not a sliver beside the voices readout.
        var toggle = StudioFixture.Find(StudioFixture.Find(studio.Window, "row-root-1"), "row-tfx").GetActualXnaPosition();
        // Aims 8 pixels into the toggle on both axes.
        Press($"{{\"x\":{toggle.X + 8},\"y\":{toggle.Y + 8}}}");
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "sequencer-add-tfx-popup") != null);
        Press("{\"text\":\"Add PreTFX\"}");
        studio.FramesUntil(() => channel.TfxLanes.Count == 1);

        var lane = channel.TfxLanes[0];
        studio.Game.MenuUndo();
        // Undo changes the model at once, but the gutter element only goes after frames run.
        Assert.Empty(channel.TfxLanes);
        studio.Frames(2);
        Assert.Null(StudioFixture.Find(studio.Window, "tfxgutter-" + lane.Id));
        studio.Game.MenuRedo();
        studio.Frames(2);
        Assert.NotNull(StudioFixture.Find(studio.Window, "tfxgutter-" + lane.Id));
    }

    [Fact]
    public void EscapeInThePianoRollClosesItAndLeavesTheSongOpen()
    {
        studio.NewSong();
        Press("{\"name\":\"add-channel-row\"}");
        Press("{\"text\":\"Blank Channel\"}");
        studio.FramesUntil(() => SongRepository.Song!.Channels.Count == 2);
        // Selecting bars 0 to 2 on row 1 and inserting a pattern gives the channel exactly one
        // clip, which Assert.Single relies on.
        Press("{\"name\":\"select_area\",\"startBar\":0,\"endBar\":2,\"firstRow\":1,\"lastRow\":1}", "action");
        Press("{\"name\":\"clipboard\",\"op\":\"insert_pattern\"}", "action");
        var channel = SongRepository.Song!.Channels[1];
        studio.Game.OpenPatternEditor(Assert.Single(channel.Clips).PatternId!.Value, channel.Id);
        studio.FramesUntil(() => studio.Game.PatternEditorOpen);
        studio.Frames(3);

        Press("{\"keys\":[\"Escape\"]}", "key");
        studio.FramesUntil(() => !studio.Game.PatternEditorOpen);
        studio.Frames(5);
        Assert.NotNull(studio.Game.LiveSequencer);
        // No unsaved-changes prompt may be left open after the editor closes.
        Assert.Null(StudioFixture.Find(studio.Window, "unsavedChanges"));
    }
}
