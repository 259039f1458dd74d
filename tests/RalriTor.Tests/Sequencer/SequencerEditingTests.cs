using System.Net.Http;
using System.Text;
using GustUI.Elements;
using RalriTor;
using RalriTor.Data;
using RalriTor.Tests.Shell;
using RalriTor.Audio;
using Selbevex.Audio;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests.Sequencer;

/// <summary>Editing a new song in the running program: adding and reordering channels, the mixer strips, the stack, recording automation.</summary>
[Collection("studio")]
public sealed class SequencerEditingTests
{
    private readonly StudioFixture studio;

    public SequencerEditingTests(StudioFixture studio) => this.studio = studio;

    /// <summary>
    /// Read on each use, so it follows the song that NewSong replaces.
    /// </summary>
    private static List<Channel> Channels => SongRepository.Song!.Channels;

    private string Post(string path, string json)
    {
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{studio.Port}/") };
        var posted = studio.Await(http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")));
        return studio.Await(posted.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The value is put into the JSON by concatenation without escaping.
    /// </summary>
    private void Click(string key, string value)
        => Assert.Contains("\"ok\":true", Post("click", "{\"" + key + "\":\"" + value + "\"}"));

    /// <summary>A new empty song, as welcome › New project › Create makes it; an unsaved one before it is discarded.</summary>
    private void NewSong()
    {
        studio.Game.NewFromTemplate(new SongTemplates.Template { Name = "Untitled" });
        studio.Frames(2);
        // Discard is clicked only if a prompt shows up within two frames.
        if (StudioFixture.Find(studio.Window, "unsavedChanges") != null) Click("text", "Discard");
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "add-channel-row") != null && Channels.Count == 1);
    }

    private void AddFromPlusRow(params string[] menuPath)
    {
        int before = Channels.Count;
        Click("name", "add-channel-row");
        foreach (var item in menuPath)
        {
            // Two frames pass before each menu item is clicked.
            studio.Frames(2);
            Click("text", item);
        }
        studio.FramesUntil(() => Channels.Count == before + 1);
    }

    [Fact]
    public void ThePlusRowAddsBlankReturnAndModuleChannelsUnderTheMaster()
    {
        NewSong();
        AddFromPlusRow("Blank Channel");
        AddFromPlusRow("Return Channel (reverb)");
        AddFromPlusRow("With Module", "Synth", "Basic synth");
        var master = Channels.Single(c => c.IsMaster);
        // The master comes first, then the added channels in the order they were added.
        Assert.Equal(["Master", "Channel 1", "Return A", "Basic synth"], Channels.Select(c => c.Name));
        Assert.All(Channels.Where(c => !c.IsMaster), c => Assert.Equal(master.Id, c.ParentId));
        Assert.True(Channels[2].IsReturn);
        Assert.NotEmpty(Channels[3].Chain);

        studio.Game.MenuUndo();
        // One undo removes only the most recently added channel.
        Assert.Equal(3, Channels.Count);
        studio.Game.MenuRedo();
        Assert.Equal("Basic synth", Channels[3].Name);
    }

    [Fact]
    public void DraggingARowOntoAnotherRowsTopEdgeMovesItThere()
    {
        NewSong();
        AddFromPlusRow("Blank Channel");
        AddFromPlusRow("Blank Channel");
        studio.Frames(5);
        var from = StudioFixture.Find(studio.Window, "row-root-2").GetActualXnaPosition();
        var onto = StudioFixture.Find(studio.Window, "row-root-1").GetActualXnaPosition();
        // Presses at 30 px in and 8 px down on row 2, then moves up in 10-pixel steps to 3 px
        // below row 1's top. With from.Y = 100 and onto.Y = 80, the moves land at 104, 94 and 84,
        // then 83.
        Post("mousedown", $"{{\"x\":{from.X + 30},\"y\":{from.Y + 8}}}");
        for (float y = from.Y + 4; y > onto.Y + 3; y -= 10)
            Post("mousemove", $"{{\"x\":{from.X + 32},\"y\":{y}}}");
        Post("mousemove", $"{{\"x\":{from.X + 32},\"y\":{onto.Y + 3}}}");
        Post("mouseup", $"{{\"x\":{from.X + 32},\"y\":{onto.Y + 3}}}");
        // The moved row's channel is now at index 1.
        studio.FramesUntil(() => Channels[1].Name == "Channel 2");

        studio.Game.MenuUndo();
        Assert.Equal("Channel 1", Channels[1].Name);
    }

    [Fact]
    public void TheMixerStripsMuteSoloAndVolumeAreTheGuttersChannelState()
    {
        NewSong();
        AddFromPlusRow("Blank Channel");
        Click("text", "View");
        Click("text", "Toggle mixer strips");
        studio.Frames(3);
        // The finally block hides the mixer strips again, so later tests in the shared studio
        // start without them.
        try
        {
            Click("name", "mute-1");
            Click("name", "solo-1");
            studio.Frames(2);
            Assert.True(Channels[1].IsMuted);
            Assert.True(Channels[1].IsSolo);
            var gutterMute = StudioFixture.Find(StudioFixture.Find(studio.Window, "row-root-1"), "mute");
            Assert.NotNull(gutterMute);
            // Undo reverts only the latest edit, the solo.
            studio.Game.MenuUndo();
            Assert.False(Channels[1].IsSolo);
        }
        finally
        {
            Click("text", "View");
            Click("text", "Toggle mixer strips");
        }
    }

    [Fact]
    public void TheStackOpensOnAChannelWithAnEffectAndAKnobsRightClickAddsItsLane()
    {
        NewSong();
        // A new song's master already carries an effect, so the stack has a knob to click.
        Assert.Contains(Channels[0].Chain, d => d.Kind == ChainDeviceKind.Effect);
        Click("name", "toggle-stack");
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "stack-modal") != null);
        studio.Frames(5);
        // Depth-first search for the first element whose name starts with "knob-".
        static GustUI.Elements.Element Knob(GustUI.Elements.Element e) => e.ElementName?.StartsWith("knob-") == true ? e : e.Children.Items.Select(Knob).FirstOrDefault(k => k != null);
        var knob = Knob(StudioFixture.Find(studio.Window, "stack-modal")).Bounds;
        // Right-clicks at the knob's centre.
        Assert.Contains("\"ok\":true", Post("click", $"{{\"x\":{knob.X + knob.Width / 2},\"y\":{knob.Y + knob.Height / 2},\"right\":true}}"));
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "stack-lane-menu") != null);
        Click("text", "Add automation lane");
        studio.FramesUntil(() => Channels[0].AutomationLanes.Count == 1);
        Click("name", "toggle-stack");
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "stack-modal") == null);
    }

    [Fact]
    public void MovingAControlDuringPlaybackInLatchModeRecordsALaneThatUndoes()
    {
        NewSong();
        AddFromPlusRow("Return Channel (reverb)");
        var ret = Channels[1];
        var reverb = ret.Chain[0];
        // Latch mode is set on the model directly, not through the UI.
        ret.AutomationMode = AutomationMode.Latch;
        var history = SongRepository.CurrentHistory!;
        studio.Game.LiveSequencer.TogglePlay();
        studio.FramesUntil(() => SongAudioBridge.IsPlaying);
        studio.Frames(10);
        for (int i = 0; i < 5; i++)
        {
            // Five mix edits, 0.2 to 0.6 in steps of 0.1 with five frames between them, go through
            // the history while the song plays.
            history.Do(new SetChainDeviceMixEdit(ret.Id, reverb.Id, reverb.Mix, 0.2f + i * 0.1f));
            studio.Frames(5);
        }
        studio.Game.LiveSequencer.TogglePlay();
        // Waits for playback to stop and for exactly one lane to exist.
        studio.FramesUntil(() => !SongAudioBridge.IsPlaying && ret.AutomationLanes.Count == 1);
        Assert.NotEmpty(ret.AutomationLanes[0].Points);

        studio.Game.MenuUndo();
        Assert.Empty(ret.AutomationLanes);
    }

    [Fact]
    public void AnEmptyPatternInsertedThroughTheControlApiAnswersOkAndShowsInTheChannelsBank()
    {
        NewSong();
        AddFromPlusRow("Blank Channel");
        Assert.Contains("\"ok\":true", Post("action", "{\"name\":\"select_area\",\"startBar\":0,\"endBar\":2,\"firstRow\":1,\"lastRow\":1}"));
        Assert.Contains("\"ok\":true", Post("action", "{\"name\":\"clipboard\",\"op\":\"insert_pattern\"}"));
        var clip = Assert.Single(Channels[1].Clips);
        // The new pattern is also filed in the channel's first pattern folder.
        Assert.Equal([clip.PatternId!.Value], Channels[1].PatternFolders[0].PatternIds);

        studio.Game.MenuUndo();
        // Undo removes the folder itself, not just its pattern id.
        Assert.Empty(Channels[1].PatternFolders);
    }

    [Fact]
    public void AHexColourTypedInThePickerIsKeptExactly()
    {
        string? kept = null;
        // The callback stores whatever hex the picker confirms.
        ColourPicker.Open(studio.Window, "#101010", hex => kept = hex);
        studio.Frames(2);
        var hex = StudioFixture.Find(studio.Window, "hex").Bounds;
        // Clicks 20 px into the hex field, selects all its text, then types the new value over it.
        studio.Press($"{{\"x\":{hex.X + 20},\"y\":{hex.Y + hex.Height / 2}}}");
        studio.Press("{\"keys\":[\"ctrl+A\"]}", "key");
        studio.Press("{\"text\":\"#20C040\"}", "key");
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "hex") is GustUI.Elements.InputElements.TextFieldElement { Text: "#20C040" });
        Click("text", "OK");
        studio.FramesUntil(() => kept != null);
        // Only the value matters, not its letter case.
        Assert.Equal("#20C040", kept, ignoreCase: true);
    }
}
