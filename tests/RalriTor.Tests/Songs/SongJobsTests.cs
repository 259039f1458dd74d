/*
 * These tests drive the running studio through its window and game object. Each one opens or
 * changes a song, triggers a menu action, key press or button, then steps frames until the window
 * or SongRepository reaches the expected state, and finally checks the song or the files written
 * to disk. All of them share the "studio" collection fixture, so the repository's song and its
 * dirty flag carry over from one test to the next. Each test calls OnGameThread first, and
 * temporary folders hold every file it writes or reads.
 */
using System.Text;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.TraitValues;
using RalriTor;
using RalriTor.Data;
using RalriTor.Tests.Shell;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests.Songs;

/// <summary>The song jobs of the running program: demos, unsaved changes, REAPER audio, selbevex 3 packs, the title.</summary>
[Collection("studio")]
public sealed class SongJobsTests
{
    private readonly StudioFixture studio;

    public SongJobsTests(StudioFixture studio) => this.studio = studio;

    /// <summary>Makes this thread, which runs the frames, the game thread that song continuations come back to.</summary>
    private static void OnGameThread()
    {
        // The current context is cleared first, so a context left on the thread does not count as
        // present when InstallIfMissing checks for one.
        SynchronizationContext.SetSynchronizationContext(null);
        GameThreadSyncContext.InstallIfMissing();
    }

    /// <summary>Presses the button labelled <paramref name="text"/> in the window named <paramref name="modal"/>.</summary>
    private void Answer(string modal, string text)
    {
        // This is a depth-first search. It returns the root itself when it is a button with the
        // wanted text, otherwise the first match among its children in order, and null when
        // nothing matches.
        static BasicButtonElement Labelled(Element root, string label) => root is BasicButtonElement b && b.Text == label ? b
            : root.Children.Items.Select(c => Labelled(c, label)).FirstOrDefault(hit => hit != null);
        var button = Labelled(StudioFixture.Find(studio.Window, modal), text);
        // Fires the release trait the way a mouse click would. The two frames that follow let the
        // handler's effects reach the window.
        button.FindTrait<GustUI.Traits.OnMouseRelease>().Fire(new ClickEventArgs { Element = button });
        studio.Frames(2);
    }

    /// <summary>A new song open in the sequencer (kept at <paramref name="path"/> when one is given), with a change not saved.</summary>
    private Song OpenChangedSong(string path = null)
    {
        // The current song is marked saved first, so an unsaved change left by an earlier test
        // does not get in the way of creating the new song.
        Discard();
        studio.Game.NewFromTemplate(new SongTemplates.Template { Name = "Jobs" });
        studio.Frames(2);
        // Stamping a save with the path gives the song a place to be saved to. The dirty mark must
        // come after this, because a mark made before it would be cleared by the save.
        if (path != null) SongRepository.MarkSaved(SongRepository.StampSave(), path);
        SongRepository.MarkSongDirty();
        return SongRepository.Song;
    }

    /// <summary>
    /// Marks the song saved with no path, which clears its unsaved change.
    /// </summary>
    private void Discard() => SongRepository.MarkSaved(SongRepository.StampSave(), null);

    [Fact]
    public void EachDemoShipsAndOneOpensFromItsKey()
    {
        OnGameThread();
        foreach (var demo in DemoLibraryService.Bundled)
            Assert.True(studio.Await(SongRepository.FetchContentAsync(demo.Resource)).Length > 100, demo.Resource);
        studio.Game.MenuOpenDemo("thedark");
        studio.FramesUntil(() => SongRepository.Song?.Name == "The Dark");
        Assert.Equal(128, SongRepository.Song.Bpm);
        // Every channel except the master must have a non-empty Chain.
        Assert.All(SongRepository.Song.Channels.Where(c => !c.IsMaster), c => Assert.NotEmpty(c.Chain));

        // A song picked in the browser that is gone before it is read: the load ends, says why, and the demo stays.
        string path = Path.Combine(Directory.CreateTempSubdirectory("ralritor-open-").FullName, "gone.ezproj");
        // The file exists while the browser selects it and is deleted just before Open is pressed,
        // so the load fails only when it tries to read the file.
        File.WriteAllText(path, SongSerializer.Serialize(new Song { Name = "Gone" }));
        studio.Game.MenuOpenProject();
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "pathField") != null);
        ((TextFieldElement)StudioFixture.Find(studio.Window, "pathField")).OnSubmit(path);
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "message") is TextElement { Text: "Selected: gone.ezproj" });
        File.Delete(path);
        Answer("fileBrowser", "Open");
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "songOpenError") != null);
        Assert.NotNull(StudioFixture.Find(studio.Window, "songOpenError"));
        // After the failure, no load is left in progress and the repository is back in the Ready
        // state.
        Assert.Null(studio.Game.SongLoadStats().InProgress);
        Assert.Equal(SongRepository.LoadState.Ready, SongRepository.State);
        Answer("songOpenError", "Close");
    }

    [Fact]
    public void QuittingWithUnsavedChangesAsksOnceAndCancelStays()
    {
        OnGameThread();
        var song = OpenChangedSong();
        studio.Game.RequestExit();
        studio.Frames(2);
        // A second request while the prompt is up must not add another one. Assert.Single counts
        // the window's top-level children.
        studio.Game.RequestExit(); // quitting again while asked
        studio.Frames(2);
        Assert.Single(studio.Window.Children.Items, e => e.ElementName == "unsavedChanges");
        Answer("unsavedChanges", "Cancel");
        Assert.Null(StudioFixture.Find(studio.Window, "unsavedChanges"));
        // Cancel keeps the very same song instance open.
        Assert.Same(song, SongRepository.Song);
        Discard();
    }

    [Fact]
    public void SaveFinishesWritingBeforeTheNextSongIsAskedFor()
    {
        OnGameThread();
        string path = Path.Combine(Directory.CreateTempSubdirectory("ralritor-save-").FullName, "jobs.ezproj");
        OpenChangedSong(path);
        SongRepository.Song.Bpm = 133;
        studio.Game.MenuOpenProject();
        studio.Frames(2);
        Answer("unsavedChanges", "Save");
        // Waits for whichever comes first. If the browser appears before the file exists, the next
        // assert fails, which shows the save ran out of order.
        studio.FramesUntil(() => File.Exists(path) || StudioFixture.Find(studio.Window, "fileBrowser") != null);
        Assert.True(File.Exists(path), "the browser came up before the song was written");
        Assert.Equal(133, SongSerializer.Deserialize(File.ReadAllText(path))!.Bpm);
        FileBrowserModal.Close();
    }

    [Fact]
    public void CtrlSInTheSequencerSavesTheSong()
    {
        OnGameThread();
        string path = Path.Combine(Directory.CreateTempSubdirectory("ralritor-save-").FullName, "keys.ezproj");
        OpenChangedSong(path).Bpm = 141;
        studio.Press("{\"keys\":[\"ctrl+S\"]}", "key");
        // Waits until the file exists and the dirty flag is also cleared.
        studio.FramesUntil(() => File.Exists(path) && !SongRepository.IsSongDirty);
        Assert.Equal(141, SongSerializer.Deserialize(File.ReadAllText(path))!.Bpm);
    }

    [Fact]
    public void AReaperProjectOpenedFromItsFileFindsTheAudioInASubfolder()
    {
        OnGameThread();
        var folder = Directory.CreateTempSubdirectory("ralritor-rpp-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "Audio"));
        // The WAV has 24000 frames and sits in an Audio subfolder. The project refers to it
        // through the relative path "Audio/hit.wav".
        File.WriteAllBytes(Path.Combine(folder, "Audio", "hit.wav"), Reaper.ReaperInputs.Wav(24000));
        File.WriteAllText(Path.Combine(folder, "hit.rpp"), Reaper.ReaperInputs.Project(
            Reaper.ReaperInputs.Track("Hit", Reaper.ReaperInputs.Item(0, 0.5, "<SOURCE WAVE\n  FILE \"Audio/hit.wav\"\n>\n"))));
        studio.Game.OpenSongFile(Path.Combine(folder, "hit.rpp"));
        // The song's name is taken from the file name, so "hit.rpp" becomes "hit".
        studio.FramesUntil(() => SongRepository.Song?.Name == "hit");
        Assert.Equal(24000, SongRepository.Song.WaveBank.Entries.Single().Frames);
        Assert.NotNull(SongRepository.Song.Channels.Single(c => c.Name == "Hit").Clips.Single().Sample);
        Discard();
    }

    [Fact]
    public void ASelbevex3SongNeedingAPackAsksFirstAndActsOnTheAnswer()
    {
        OnGameThread();
        var before = OpenChangedSong();
        // The change is discarded so that opening the file brings up the missing-pack prompt
        // rather than the unsaved-changes prompt.
        Discard();
        string path = Path.Combine(Directory.CreateTempSubdirectory("ralritor-eez-").FullName, "old.eez");
        // Only the Drums channel names a Format. After "Import without loops", Sketch is the only
        // non-master channel left.
        File.WriteAllText(path, "{\"Name\":\"Old\",\"Bpm\":100,\"Channels\":[{\"Name\":\"Drums\",\"Format\":\"NOPE_Drums\"},{\"Name\":\"Sketch\"}]}");

        studio.Game.OpenSongFile(path);
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "missingPacks") != null);
        Assert.Same(before, SongRepository.Song);
        Answer("missingPacks", "Cancel");
        // Ten frames give a cancelled load time to act, and the old song must still be open
        // afterwards.
        studio.Frames(10);
        Assert.Same(before, SongRepository.Song);

        studio.Game.OpenSongFile(path);
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "missingPacks") != null);
        Answer("missingPacks", "Import without loops");
        studio.FramesUntil(() => SongRepository.Song?.Name == "Old");
        Assert.Equal(["Sketch"], SongRepository.Song.Channels.Where(c => !c.IsMaster).Select(c => c.Name));
        Discard();
    }

    [Fact]
    public void TheSequencerTitleFollowsSongSettings()
    {
        OnGameThread();
        OpenChangedSong();
        SongSettingsModal.Show(studio.Window, studio.Game);
        studio.Frames(2);
        var field = (TextFieldElement)StudioFixture.Find(StudioFixture.Find(studio.Window, "songSettings"), "bpmRow").Children.Get("field");
        // Calls the text-changed callback directly, as typing "150" into the BPM field would.
        field.OnTextChanged?.Invoke("150");
        Answer("songSettings", "Okay");
        // The sequencer window's title begins with "Sequencer - " and must show the new tempo as
        // "(150 BPM)".
        Assert.Contains("(150 BPM)", studio.Window.Children.Items.OfType<ModalWindowElement>().Single(m => m.Title.StartsWith("Sequencer - ")).Title);
        Discard();
    }
}
