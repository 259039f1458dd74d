/*
 * Tests that drive the shared studio game through loading the sample demo, opening an old song
 * file while signed in, and closing an edited song with Discard. Each test first discards pending
 * song changes, acts on the game or its UI, then pumps frames until a condition holds before
 * asserting. Song state lives in static SongRepository members and the fixture is shared by the
 * "studio" collection, so Dispose signs out and discards changes to keep one test's song out of
 * the next. CloseAndDiscard is the shared path through the unsaved-changes question.
 */
using GustUI.Elements;
using GustUI.TraitValues;
using RalriTor;
using RalriTor.Data;
using RalriTor.Tests.Shell;
using Selbevex.Services.Providers.SelbevexCentral;
using Xunit;

namespace RalriTor.Tests.Songs;

/// <summary>The song jobs that were left: the sample demo's loops, the pack question signed in, Discard on close.</summary>
[Collection("studio")]
public sealed class SongJobsFollowUpTests : IDisposable
{
    private readonly StudioFixture studio;
    private readonly SelbevexCentralService central;

    public SongJobsFollowUpTests(StudioFixture studio)
    {
        this.studio = studio;
        central = studio.OwnCentralState();
        // The current context is cleared before InstallIfMissing so that a context left on this
        // thread by earlier code does not count as already installed.
        SynchronizationContext.SetSynchronizationContext(null);
        GameThreadSyncContext.InstallIfMissing();
    }

    public void Dispose()
    {
        // The continuation ignores how sign-out ended, so a faulted sign-out does not make Dispose
        // throw.
        studio.Await(central.SignOutAsync().ContinueWith(_ => 0));
        SongRepository.DiscardChanges();
    }

    [Fact]
    public void TheSampleDemoDecodesEveryLoopItPlays()
    {
        SongRepository.DiscardChanges();
        studio.Game.MenuOpenDemo("sample");
        // Requiring LoopsNeeded > 0 stops a finished state from before the demo loaded from ending
        // the wait early.
        studio.FramesUntil(() => SongRepository.Song?.Name == "Sample song" && SongRepository.LoopsNeeded > 0 && SongRepository.DecodeFinished);
        Assert.Equal((2, 0), (SongRepository.LoopsDecoded, SongRepository.LoopsFailed));
    }

    [Fact]
    public void SignedInTheQuestionNamesThePackNobodyHas()
    {
        SongRepository.DiscardChanges();
        var session = studio.Await(central.Authenticator.BeginSignInAsync());
        session.PastedValue = "Pack Test";
        Assert.True(studio.Await(central.Authenticator.PollAsync(session)).Success);
        string path = Path.Combine(Directory.CreateTempSubdirectory("ralritor-eez-").FullName, "old.eez");
        // The song has a single channel whose format NOPE_Drums the test expects to be reported as
        // the missing pack NOPE.
        File.WriteAllText(path, "{\"Name\":\"Old\",\"Channels\":[{\"Name\":\"Drums\",\"Format\":\"NOPE_Drums\"}]}");

        studio.Game.OpenSongFile(path);
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "missingPacks") != null);
        var question = StudioFixture.Find(studio.Window, "missingPacks");
        Assert.NotNull(StudioFixture.Find(question, "pack-NOPE"));
        // The question is removed so it does not stay in the shared window for later tests.
        question.Kill();
    }

    [Fact]
    public void DiscardOnCloseLetsTheEditGoAndClosingTheWelcomeThenBringsBackTheSequencerWithoutIt()
    {
        SongRepository.DiscardChanges();
        studio.Game.NewFromTemplate(new SongTemplates.Template { Name = "Discarded" });
        studio.Frames(2);
        int channels = SongRepository.Song.Channels.Count;
        SongRepository.CurrentHistory.Do(new Selbevex.Core.AddChannelEdit(new Selbevex.Core.Channel { Name = "Dropped" }));
        CloseAndDiscard();
        Assert.False(SongRepository.IsSongDirty);
        // Discard ran CloseSequencer, the close action handed to Guard.
        Assert.Null(studio.Game.LiveSequencer);

        // Escape dismisses the welcome screen, and the wait then needs both that screen gone and a
        // sequencer back.
        studio.Press("{\"keys\":[\"Escape\"]}", "key");
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "about") == null && studio.Game.LiveSequencer != null);
        Assert.Equal(channels, SongRepository.Song.Channels.Count);
    }

    [Fact]
    public void DiscardGoesBackToTheSaveThroughUndoOrRedoAndLeavesASaveTheHistoryLostUnsaved()
    {
        SongRepository.DiscardChanges();
        studio.Game.NewFromTemplate(new SongTemplates.Template { Name = "Undone" });
        studio.Frames(2);
        var history = SongRepository.CurrentHistory;
        history.Do(new Selbevex.Core.AddChannelEdit(new Selbevex.Core.Channel { Name = "One" }));
        history.Do(new Selbevex.Core.AddChannelEdit(new Selbevex.Core.Channel { Name = "Two" }));
        // With a template of N channels this is N+2.
        int saved = SongRepository.Song.Channels.Count;
        Assert.True(studio.Await(SongRepository.SaveToFileAsync(Path.Combine(Directory.CreateTempSubdirectory("ralritor-undone-").FullName, "s.ezproj"))));

        // Undo leaves N+1 and dirty; Discard must reach the save at N+2 by redoing.
        history.Undo();
        CloseAndDiscard();
        Assert.Equal((saved, false), (SongRepository.Song.Channels.Count, SongRepository.IsSongDirty));

        history.Undo();
        // Undo gives N+1 and this edit makes N+2 again while dropping the redo of Two, so the save
        // is no longer in the history and Discard is expected to leave the song dirty.
        history.Do(new Selbevex.Core.AddChannelEdit(new Selbevex.Core.Channel { Name = "Three" }));
        CloseAndDiscard();
        Assert.Equal((saved, true), (SongRepository.Song.Channels.Count, SongRepository.IsSongDirty));
        // Marks the current state saved so the test does not end with a dirty song.
        SongRepository.MarkSaved(SongRepository.StampSave(), null);
    }

    /// <summary>Asks to close the song as the sequencer's × does, and answers Discard.</summary>
    private void CloseAndDiscard()
    {
        // The second callback saves; the third closes the sequencer once changes are discarded.
        UnsavedChangesModal.Guard(studio.Window, "close", () => studio.Game.MenuSaveProject(false), studio.Game.CloseSequencer);
        studio.Frames(2);
        // Depth-first search for the first button labelled Discard under the question.
        static BasicButtonElement Labelled(Element root) => root is BasicButtonElement { Text: "Discard" } b ? b
            : root.Children.Items.Select(Labelled).FirstOrDefault(hit => hit != null);
        var discard = Labelled(StudioFixture.Find(studio.Window, "unsavedChanges"));
        // Fires the release trait directly, as a mouse click would.
        discard.FindTrait<GustUI.Traits.OnMouseRelease>().Fire(new ClickEventArgs { Element = discard });
        studio.Frames(2);
    }
}
