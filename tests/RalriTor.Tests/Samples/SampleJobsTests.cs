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

/// <summary>The sample jobs in the running program: the wave bank's "Add sample" pop-up over the samples folder.</summary>
[Collection("studio")]
public sealed class SampleJobsTests : IDisposable
{
    private readonly StudioFixture studio;
    private readonly string folder = Directory.CreateTempSubdirectory("ralritor-samples-").FullName;

    public SampleJobsTests(StudioFixture studio) => this.studio = studio;

    /// <summary>A second of a sine tone, written by ffmpeg in the format the name's extension asks for.</summary>
    private void Tone(string name, int hz)
    {
        using var ffmpeg = Process.Start("ffmpeg", $"-loglevel error -y -f lavfi -i sine=frequency={hz}:duration=1 -ar 44100 \"{Path.Combine(folder, name)}\"");
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
    }

    private static void Release(Element element)
        => element.FindTrait<GustUI.Traits.OnMouseRelease>().Fire(new ClickEventArgs { Element = element });

    private static BasicButtonElement Button(Element root, string text)
    {
        if (root is BasicButtonElement button && button.Text == text) return button;
        foreach (var child in root.Children.Items)
            if (Button(child, text) is { } hit) return hit;
        return null;
    }

    private Element Modal(string name)
        => studio.Window.Children.Items.FirstOrDefault(e => e is ModalWindowElement && e.ElementName == name);

    [Fact]
    public void AddSampleTakesAWavAnOggAndAnMp3FromTheSamplesFolderIntoTheBank()
    {
        var tones = new[] { ("a.wav", 440), ("b.ogg", 660), ("c.mp3", 880) };
        foreach (var (name, hz) in tones) Tone(name, hz);
        ServiceHost.SetSetting(LocalFolderService.ServiceId, LocalFolderService.FolderSetting, folder);
        var local = (LocalFolderService)ServiceHost.Registry.Find(LocalFolderService.ServiceId);
        studio.Await(local.ConnectAsync().ContinueWith(_ => true));
        studio.Game.MenuNewProject();
        studio.Frames(3);
        Release(Button(studio.Window, "Create"));
        studio.Frames(3);
        var song = SongRepository.Song;
        Assert.Null(studio.Game.ShowExplorerTabForControl("Wave bank"));
        studio.Frames(3);

        foreach (var (name, hz) in tones)
        {
            Release(StudioFixture.Find(Modal("pattern-explorer"), "addSample"));
            studio.FramesUntil(() => Modal("addSample") is { } m && StudioFixture.Find(m, "item-" + name) != null);
            var modal = Modal("addSample");
            Release(StudioFixture.Find(modal, "item-" + name));
            studio.FramesUntil(() => PlayInTime.Last?.Key == "wave:local-folder/" + name);
            Release(Button(modal, "Add to wave bank"));
            studio.FramesUntil(() => song.WaveBank.Entries.Any(e => e.Name == Path.GetFileNameWithoutExtension(name)));
            studio.FramesUntil(() => Modal("addSample") == null);

            var pcm = song.WaveBank.Entries.Last().Pcm!;
            var left = new short[pcm.Length / 4];
            for (var i = 0; i < left.Length; i++) left[i] = BitConverter.ToInt16(pcm, i * 4);
            Assert.InRange(left.Length, 40000, 48000);
            Assert.InRange(SampleClipTests.Pitch(left, 4000), hz - 6, hz + 6);
        }
    }

    public void Dispose() => Directory.Delete(folder, true);
}
