/*
 * Builds a channel with a Bifrost playing a held note and saves a panel layout with a spectrogram
 * tapping the device. It opens that panel, plays the song and expects the curve to be redrawn
 * after playback passes bar 1. The song is then stopped and the panel closed so the shared studio
 * is left idle.
 */
using GustUI.Elements;
using Microsoft.Xna.Framework;
using RalriTor;
using RalriTor.Audio;
using RalriTor.Data;
using RalriTor.Tests.Shell;
using Selbevex.Audio;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests.Modules;

/// <summary>A device's panel following the engine while the song plays.</summary>
[Collection("studio")]
public sealed class DevicePanelTests
{
    private readonly StudioFixture studio;

    public DevicePanelTests(StudioFixture studio) => this.studio = studio;

    [Fact]
    public void APanelsDeviceAnalyserMovesWhileTheSongPlays()
    {
        var channel = new Channel { Name = "Synth" };
        var device = InstrumentCatalog.All.First(e => e.Name == "Bifrost").BuildDevice();
        channel.Chain.Add(device);
        var pattern = new Pattern { Name = "held", LengthBars = 4 };
        // Pitch 48 held for 16 beats covers the whole four-bar clip.
        pattern.Notes.Add(new Note { Pitch = 48, StartBeats = 0, LengthBeats = 16 });
        channel.Clips.Add(new LoopClip { Bar = 0, LengthBars = 4, PatternId = pattern.Id });
        studio.NewSong();
        SongRepository.Song!.Patterns.Add(pattern);
        SongRepository.Song.Channels.Add(channel);
        SongRepository.SwitchToSong(SongRepository.Song);
        studio.Frames(2);
        var analyser = ModuleUiMath.NewSpec(UiElementKind.Spectrogram, 20, 20);
        analyser.TapSource = "device";
        // The layout's target type id is resolved from the device, so opening this device's panel
        // uses it.
        ModuleUiLibrary.Save(new ModuleUiLayout { Name = "Bifrost UI", TargetTypeId = PresetMath.ResolveTargetTypeId(device), Elements = { analyser } });
        studio.Game.OpenModuleUi(channel.Id, device.Id);
        studio.Frames(3);
        // Finds the spectrogram's container by its id, then the curve element inside it named
        // "output".
        var curve = (GlowCurveElement)StudioFixture.Find(StudioFixture.Find(studio.Window, "spectrum-" + analyser.Id), "output");

        // Once the render-ahead has filled, the curve is still drawn from the audio heard now.
        studio.Game.LiveSequencer.TogglePlay();
        studio.FramesUntil(() => SongAudioBridge.PositionBars > 1);
        // The points are cleared so the wait below only succeeds if the curve is drawn again.
        curve.Points = new List<Vector2>();
        // Allows up to 100 frames for new points.
        studio.FramesUntil(() => curve.Points.Count > 0, 100);

        studio.Game.LiveSequencer.TogglePlay();
        // Waits for the stop to take effect before closing the panel.
        studio.FramesUntil(() => !SongAudioBridge.IsPlaying);
        studio.Game.CloseModulePanel();
    }
}
