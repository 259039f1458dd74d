/*
 * Checks layout and file-picking behaviour in the running program. It covers a hosted view
 * matching its window's content area through resizes, docked windows not overlapping, and wrapped
 * notes stacking. It also covers the file browser's cancel, save and folder listing, the pack
 * store reopening after a song loads beneath it, and a save called from a thread whose posted work
 * never runs. Helpers find buttons, rows and text by walking the element tree, and fire release
 * traits directly instead of posting clicks.
 */
using GustUI.Elements;
using GustUI.Traits;
using GustUI.TraitValues;
using RalriTor;
using RalriTor.Data;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests.Shell;

/// <summary>Views filling their windows, wrapped text taking its room, the file browser closing and picking, and a save on the game thread.</summary>
[Collection("studio")]
public sealed class WindowsAndPickersTests
{
    private readonly StudioFixture studio;

    public WindowsAndPickersTests(StudioFixture studio) => this.studio = studio;

    private static BasicButtonElement Button(Element root, string text) => ShellTests.Button(root, text);

    private static void Release(Element element)
        => element.FindTrait<OnMouseRelease>().Fire(new ClickEventArgs { Element = element });

    /// <summary>
    /// Concatenates the text of the element and all its descendants, depth first; elements that are
    /// not text add nothing.
    /// </summary>
    private static string Texts(Element element)
        => (element as TextElement)?.Text + string.Concat(element.Children.Items.Select(Texts));

    private static Element RowShowing(Element root, string text)
    {
        // Only elements named with the entry- prefix count as rows; the first whose texts contain
        // the wanted text is returned.
        if (root.ElementName?.StartsWith("entry-") == true && Texts(root).Contains(text)) return root;
        foreach (var child in root.Children.Items)
            if (RowShowing(child, text) is { } hit) return hit;
        return null;
    }

    /// <summary>Opens Save as and waits for its first listing.</summary>
    private Element OpenSaveAs(Action<FileBrowserModal.Result> picked)
    {
        FileBrowserModal.SaveAs(studio.Window, "song.ezproj", picked);
        var browser = StudioFixture.Find(studio.Window, "fileBrowser");
        // The listing is ready when the first entry exists or the message line has any text.
        studio.FramesUntil(() => StudioFixture.Find(browser, "entry-0") != null || Texts(StudioFixture.Find(browser, "message")).Length > 0);
        return browser;
    }

    private static void Type(Element browser, string text)
        => ((GustUI.Elements.InputElements.TextFieldElement)StudioFixture.Find(browser, "fileNameField")).Text = text;

    [Fact]
    public void AViewOpenedThroughItsHostFillsTheWindowAndFollowsAResize()
    {
        var view = ModalViewHost.Open(studio.Window, null, "fill-test", "Fill test", () => { });
        try
        {
            studio.Frames(2);
            var first = view.Body.GetSize().AsXna;
            Assert.True(first.X > 400);
            // The body must be exactly the window's content viewport, not merely wide.
            Assert.Equal(view.Window.ContentViewportSize, first);

            // The window goes to a size of its own and back to the whole space: the view follows both ways.
            view.Window.FillsAvailableSpace = false;
            studio.Frames(2);
            Assert.True(view.Body.GetSize().X < first.X);
            Assert.Equal(view.Window.ContentViewportSize, view.Body.GetSize().AsXna);
            view.Window.FillsAvailableSpace = true;
            studio.Frames(2);
            Assert.Equal(first, view.Body.GetSize().AsXna);
        }
        finally
        {
            view.Close();
        }
    }

    [Fact]
    public void DockedWindowsLeaveTheSequencerItsRoomAndDoNotOverlap()
    {
        void View(string item)
        {
            studio.Press("{\"text\":\"View\"}");
            studio.Press("{\"text\":\"" + item + "\"}");
        }
        studio.NewSong();
        View("Toggle stack");
        View("Show wave bank");
        View("Toggle clip editor");
        // The window bounds are recorded at this point, with the clip editor open, before the
        // following toggles.
        var windows = studio.Window.Children.Items.OfType<ModalWindowElement>().ToDictionary(m => m.ElementName, m => m.Bounds);
        View("Toggle clip editor");
        View("Toggle pattern explorer");
        View("Toggle stack");

        Assert.Equal(new Microsoft.Xna.Framework.Vector2(1440, 900), studio.Window.GetSize().AsXna);
        Assert.Equal(["clip-editor", "pattern-explorer", "sequencer-modal", "stack-modal"], windows.Keys.Order());
        Assert.True(windows["sequencer-modal"].Width >= 400 && windows["sequencer-modal"].Height >= 260);
        Assert.True(windows["clip-editor"].Height >= SampleClipEditorPanel.PanelHeight);
        foreach (var (name, bounds) in windows)
            Assert.DoesNotContain(windows, other => other.Key != name && other.Value.Intersect(bounds) is { Width: > 0, Height: > 0 });
    }

    [Fact]
    public void TheConversionReportListsAWrappedNoteAboveTheNext()
    {
        // Twelve repeats of the phrase make the first note long enough to wrap over several lines.
        var song = new Song
        {
            ConversionNotes =
            [
                new ConversionNote { Channel = "Lead", Text = string.Concat(Enumerable.Repeat("a note long enough to wrap ", 12)) },
                new ConversionNote { Channel = "Lead", Text = "the next note" },
            ],
        };
        ConversionReportModal.Show(studio.Window, song);
        studio.Frames(2);
        var report = (ModalWindowElement)StudioFixture.Find(studio.Window, "conversionReport");
        // The notes are gathered before the report closes, and their measured layout is checked
        // afterwards.
        var notes = report.Content.Children.Items.Where(e => e.ElementName == "note").Cast<TextElement>().ToList();
        report.Close();

        Assert.True(notes[0].Lines().Count > 1);
        // The second note must begin at or below the bottom of the first, so the wrapped lines
        // push it down.
        Assert.True(notes[1].GetRelativePosition().Y >= notes[0].GetRelativePosition().Y + notes[0].CalculatedSize().Y);
    }

    [Fact]
    public void TheFileBrowserClosesOnCancelAndOnSave()
    {
        string folder = Directory.CreateTempSubdirectory("ralritor-save-").FullName;
        var answers = new List<FileBrowserModal.Result>();

        Release(Button(OpenSaveAs(answers.Add), "Cancel"));
        studio.Frames(2);
        Assert.Null(StudioFixture.Find(studio.Window, "fileBrowser"));
        Assert.Empty(answers);

        var browser = OpenSaveAs(answers.Add);
        Type(browser, Path.Combine(folder, "saved.ezproj"));
        Release(Button(browser, "Save"));
        studio.FramesUntil(() => answers.Count == 1);
        // Two more frames let the browser close after answering.
        studio.Frames(2);
        Assert.Null(StudioFixture.Find(studio.Window, "fileBrowser"));
        Assert.Equal(Path.Combine(folder, "saved.ezproj"), answers[0].Path);
    }

    [Fact]
    public void ARowClickedInASecondListingPicksItsEntry()
    {
        string folder = Directory.CreateTempSubdirectory("ralritor-browse-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "inner"));
        var browser = OpenSaveAs(_ => { });
        try
        {
            // A folder typed in the name box is listed: the second listing of this browser.
            Type(browser, folder);
            // With a folder in the name box, Save lists that folder instead of answering, giving
            // the browser its second listing.
            Release(Button(browser, "Save"));
            studio.FramesUntil(() => RowShowing(browser, "inner") != null);

            // Releasing a row of that listing selects the entry, which the message line reports.
            Release(RowShowing(browser, "inner"));
            studio.Frames(2);
            Assert.Contains("Selected folder: inner", Texts(StudioFixture.Find(browser, "message")));
        }
        finally
        {
            // Closes the browser even when a check fails, so it does not stay open for other
            // tests.
            FileBrowserModal.Close();
            studio.Frames(2);
        }
    }

    [Fact]
    public void TheStoreOpensAgainAfterASongOpenedUnderIt()
    {
        PackStoreView.Show(studio.Window);
        studio.Frames(2);
        var song = System.Text.Encoding.UTF8.GetBytes(SongSerializer.Serialize(new Song { Name = "under the store" }));
        // Opening a song while the store is showing removes the store.
        studio.Game.OpenSongBytes("under.ezproj", song, null, null);
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "packStore") == null);

        PackStoreView.Show(studio.Window);
        studio.Frames(2);
        var store = StudioFixture.Find(studio.Window, "packStore");
        Assert.NotNull(store);
        Release(Button(store, "Close"));
        studio.Frames(2);
    }

    [Fact]
    public void ASaveOnTheGameThreadReturnsWithTheFileWritten()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("ralritor-pick-").FullName, "module.bin");
        SaveOutcome outcome = default;
        var game = new Thread(() =>
        {
            // Posts to this thread's context are dropped, so the save must finish without any
            // posted work running.
            SynchronizationContext.SetSynchronizationContext(new BusyGameThread());
            // Queue gives the picker this path ahead of the save.
            SaveFilePicker.Queue(path);
            outcome = SaveFilePicker.Save("module.bin", new byte[70_000], "a module");
        }) { IsBackground = true };
        game.Start();

        // A save that waited on posted work would never return; the join gives up after 20
        // seconds.
        Assert.True(game.Join(TimeSpan.FromSeconds(20)), "the save never returned");
        Assert.Equal(path, outcome.Path);
        Assert.Equal(70_000, new FileInfo(path).Length);
    }

    /// <summary>The game thread's context while the thread waits on a save: what is posted to it waits for the next frame.</summary>
    private sealed class BusyGameThread : SynchronizationContext
    {
        /// <summary>
        /// Drops the callback, so anything posted while the save waits never runs.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object state)
        {
        }
    }
}
