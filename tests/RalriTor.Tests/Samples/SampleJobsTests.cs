/*
 * Drives the running studio through its shared fixture to check sample work end to end. The first
 * test writes three one-second tones with ffmpeg into a temporary folder and points the
 * local-folder service at it. It then adds each tone through the wave bank's "Add sample" pop-up
 * and checks the stored left channel's length and pitch. The other two tests build a two-second
 * loop, save it as a song and open it with OpenLoop. They run the clip editor's chop or melody op
 * through Editor, poll with EditorWhen until the analysis is done, and make a kit or melody
 * channel from the result.
 */
using System.Diagnostics;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.TraitValues;
using RalriTor.Data;
using RalriTor.Tests.Audio;
using RalriTor.Tests.Shell;
using Selbevex.Core;
using Selbevex.Services.Providers.LocalFolder;
using Xunit;

namespace RalriTor.Tests.Samples;

/// <summary>The sample jobs in the running program: the wave bank's "Add sample" pop-up over the samples folder, and the clip editor's chop and melody on a clip whose region ends at 0.</summary>
[Collection("studio")]
public sealed class SampleJobsTests : IDisposable
{
    private readonly StudioFixture studio;
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes with everything in
    /// it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("ralritor-samples-").FullName;

    public SampleJobsTests(StudioFixture studio) => this.studio = studio;

    /// <summary>A second of a sine tone, written by ffmpeg in the format the name's extension asks for.</summary>
    private void Tone(string name, int hz)
    {
        // Needs ffmpeg on the PATH: the lavfi sine source gives one second at 44100 Hz, ffmpeg
        // picks the encoder from the file's extension, and -y overwrites an existing file.
        using var ffmpeg = Process.Start("ffmpeg", $"-loglevel error -y -f lavfi -i sine=frequency={hz}:duration=1 -ar 44100 \"{Path.Combine(folder, name)}\"");
        ffmpeg.WaitForExit();
        // A non-zero exit fails the test here, not later on a missing file.
        Assert.Equal(0, ffmpeg.ExitCode);
    }

    /// <summary>
    /// Fires the element's mouse-release trait directly, with no mouse coordinates involved.
    /// </summary>
    private static void Release(Element element)
        => element.FindTrait<GustUI.Traits.OnMouseRelease>().Fire(new ClickEventArgs { Element = element });

    /// <summary>
    /// Depth-first search that returns the first button whose Text matches exactly, or null when
    /// none in the subtree does.
    /// </summary>
    private static BasicButtonElement Button(Element root, string text)
    {
        if (root is BasicButtonElement button && button.Text == text) return button;
        foreach (var child in root.Children.Items)
            if (Button(child, text) is { } hit) return hit;
        return null;
    }

    /// <summary>
    /// Only the window's direct children are searched, so a modal nested deeper is not found.
    /// </summary>
    private Element Modal(string name)
        => studio.Window.Children.Items.FirstOrDefault(e => e is ModalWindowElement && e.ElementName == name);

    [Fact]
    public void AddSampleTakesAWavAnOggAndAnMp3FromTheSamplesFolderIntoTheBank()
    {
        // The program's awaits come back to the thread that runs the frames, as they do in the program.
        SynchronizationContext.SetSynchronizationContext(null);
        // The context is cleared first, so InstallIfMissing sees no context already set on this
        // thread.
        GameThreadSyncContext.InstallIfMissing();
        var tones = new[] { ("a.wav", 440), ("b.ogg", 660), ("c.mp3", 880) };
        foreach (var (name, hz) in tones) Tone(name, hz);
        // The folder setting must be in place before ConnectAsync so the service lists the
        // temporary folder.
        ServiceHost.SetSetting(LocalFolderService.ServiceId, LocalFolderService.FolderSetting, folder);
        var local = (LocalFolderService)ServiceHost.Registry.Find(LocalFolderService.ServiceId);
        // ContinueWith turns the connect into a Task<bool> for studio.Await, and it completes even
        // if the connect faulted.
        studio.Await(local.ConnectAsync().ContinueWith(_ => true));
        SongRepository.DiscardChanges();
        studio.Game.MenuNewProject();
        studio.FramesUntil(() => Button(studio.Window, "Create") != null);
        Release(Button(studio.Window, "Create"));
        studio.Frames(3);
        // Captured after Create; the loop below waits on this song object's wave bank.
        var song = SongRepository.Song;
        Assert.Null(studio.Game.ShowExplorerTabForControl("Wave bank"));
        studio.Frames(3);

        foreach (var (name, hz) in tones)
        {
            Release(StudioFixture.Find(Modal("pattern-explorer"), "addSample"));
            studio.FramesUntil(() => Modal("addSample") is { } m && StudioFixture.Find(m, "item-" + name) != null);
            var modal = Modal("addSample");
            Release(StudioFixture.Find(modal, "item-" + name));
            // Waits until the selected file has been previewed under its wave key before adding
            // it.
            studio.FramesUntil(() => PlayInTime.Last?.Key == "wave:local-folder/" + name);
            Release(Button(modal, "Add to wave bank"));
            // A bank entry is named after the file without its extension, so "a.wav" becomes "a".
            studio.FramesUntil(() => song.WaveBank.Entries.Any(e => e.Name == Path.GetFileNameWithoutExtension(name)));
            studio.FramesUntil(() => Modal("addSample") == null);

            // The PCM is read as interleaved 16-bit stereo at 4 bytes a frame, so each 4-byte
            // offset gives a left sample. One second is 44100 frames at the source rate or 48000
            // at 48 kHz, and both fall inside the range.
            var pcm = song.WaveBank.Entries.Last().Pcm!;
            var left = new short[pcm.Length / 4];
            for (var i = 0; i < left.Length; i++) left[i] = BitConverter.ToInt16(pcm, i * 4);
            Assert.InRange(left.Length, 40000, 48000);
            // The ±6 Hz window leaves room for the lossy OGG and MP3 encodes.
            Assert.InRange(SampleClipTests.Pitch(left, 4000), hz - 6, hz + 6);
        }
    }

    /// <summary>Opens, in the program, a song whose one sample clip plays <paramref name="left"/> (one bar at 120 BPM), its region ending at 0 as a drop writes it; and opens the clip editor on it.</summary>
    private void OpenLoop(string name, short[] left)
    {
        // Each mono sample is written twice as little-endian 16-bit, left then right; 88200
        // samples give 352800 bytes.
        var pcm = new byte[left.Length * 4];
        for (var i = 0; i < left.Length; i++)
        {
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4), left[i]);
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4 + 2), left[i]);
        }
        var song = SampleClipTests.ToneSong();
        song.Name = name;
        song.WaveBank.Entries[0].Pcm = pcm;
        var path = Path.Combine(folder, name + ".ezproj");
        // The song is written to disk and read back, so it opens through the same bytes path as a
        // saved file.
        File.WriteAllText(path, SongSerializer.Serialize(song));
        studio.Game.OpenSongBytes(name + ".ezproj", File.ReadAllBytes(path), path, null);
        // The clip under test is the first clip of channel 1, the channel after the master.
        var clip = song.Channels[1].Clips[0].Id.ToString();
        studio.FramesUntil(() => studio.Game.ClipEditorForControl("edit", clip, out _) != null);
        // Ops must wait until the state is an object with loading false, or they would act before
        // the sample is loaded.
        studio.FramesUntil(() => Editor("state") is { ValueKind: System.Text.Json.JsonValueKind.Object } state && !state.GetProperty("loading").GetBoolean());
    }

    /// <summary>Runs a clip editor op the way the control API does; the editor's state.</summary>
    private System.Text.Json.JsonElement Editor(string op, string clip = "")
    {
        var state = studio.Game.ClipEditorForControl(op, clip, out var error);
        Assert.Null(error);
        // Any error from the op fails the test; only the state's "sample" object is returned.
        return System.Text.Json.JsonDocument.Parse(state).RootElement.GetProperty("sample");
    }

    private System.Text.Json.JsonElement EditorWhen(string part, string flag)
    {
        System.Text.Json.JsonElement state = default;
        // The assignment inside the lambda keeps the last state read, so the element returned is
        // the one whose flag was true. The limit of 3000 is longer than the default.
        studio.FramesUntil(() => (state = Editor("state").GetProperty(part)).GetProperty(flag).GetBoolean(), 3000);
        return state;
    }

    [Fact]
    public void ChopFindsTheHitsOfADrumLoopAndMakesAKitThatPlaysThem()
    {
        // 88200 samples are two seconds at 44100 Hz, which is one 4/4 bar at 120 BPM, so a beat is
        // 22050 samples. Each beat starts a 3000-sample burst whose factor cycles from -3 to 3,
        // scaled by 6000 and decaying as e^(-i/800); at i=0 the sample is -18000.
        var loop = new short[88200];
        for (var beat = 0; beat < 4; beat++)
            for (var i = 0; i < 3000; i++)
                loop[beat * 22050 + i] = (short)((i % 7 - 3) * 6000 * Math.Exp(-i / 800.0));
        OpenLoop("drums", loop);

        Editor("chop");
        var chop = EditorWhen("chop", "grouped");
        var markers = chop.GetProperty("markers").EnumerateArray().Select(m => m.GetInt64()).ToList();
        // Only the hits on beats 2 to 4 are expected as markers, each within 400 samples of its
        // beat.
        Assert.Equal(3, markers.Count);
        Assert.All(markers.Zip(new[] { 22050, 44100, 66150 }), m => Assert.InRange(m.First, m.Second - 400, m.Second + 400));

        Editor("chop_make");
        var song = SongRepository.Song;
        studio.FramesUntil(() => song.Channels.Any(c => c.Name.EndsWith(" kit")), 3000);
        var kit = song.Channels.First(c => c.Name.EndsWith(" kit"));
        // The kit channel has one clip whose pattern holds four notes, one for each hit.
        Assert.Equal(4, kit.Clips.Select(c => song.Patterns.First(p => p.Id == c.PatternId)).Single().Notes.Count);
    }

    [Fact]
    public void MelodyReadsTheNotesOfASineSequenceAndMakesAChannelThatPlaysThem()
    {
        // As MIDI notes these are 69, 72, 76 and 81; for example, 69 + 12·log2(523.25/440) ≈ 72.
        var hz = new[] { 440.0, 523.25, 659.25, 880.0 };
        var loop = new short[88200];
        // Each note lasts 19845 samples (0.45 s) from its beat and is followed by silence. It
        // fades in and out linearly over 220 samples, about 5 ms.
        for (var n = 0; n < 4; n++)
            for (var i = 0; i < 19845; i++)
                loop[n * 22050 + i] = (short)(12000 * Math.Sin(2 * Math.PI * hz[n] * i / 44100) * Math.Min(1, Math.Min(i, 19845 - i) / 220.0));
        OpenLoop("melody", loop);
        // Zoomed in to the sample's last frames, the editor still draws its overview strip.
        Assert.NotNull(studio.Game.ClipEditorForControl("view", "", System.Text.Json.JsonDocument.Parse("{\"start\":88168,\"end\":88200}").RootElement, out _));
        studio.Frames(2);

        Editor("melody");
        var melody = EditorWhen("melody", "detected");
        Assert.Equal(new[] { 69, 72, 76, 81 }, melody.GetProperty("notes").EnumerateArray().Select(n => n.GetProperty("midi").GetInt32()));

        Editor("melody_make");
        var song = SongRepository.Song;
        studio.FramesUntil(() => song.Channels.Any(c => c.Name.EndsWith(" melody")), 3000);
        var made = song.Channels.First(c => c.Name.EndsWith(" melody"));
        var notes = song.Patterns.First(p => p.Id == made.Clips.Single().PatternId).Notes;
        // Notes are sorted by start beat, so the pitches must appear in the order they were
        // played.
        Assert.Equal(new[] { 69, 72, 76, 81 }, notes.OrderBy(n => n.StartBeats).Select(n => (int)n.Pitch));
    }

    public void Dispose()
    {
        // Closes the clip editor and lets two frames run before the folder holding the saved songs
        // is removed.
        studio.Game.ClipEditorForControl("close", "", out _);
        studio.Frames(2);
        Directory.Delete(folder, true);
    }
}
