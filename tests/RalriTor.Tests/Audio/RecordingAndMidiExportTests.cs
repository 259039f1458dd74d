/*
 * Starts a recording through the running program's record control, reading from a one-second
 * silent WAV. It waits for the recorder to reach Recording and expects the metronome to be
 * counting in a one-bar count-in. The finally block restores the recorder, transport, count-in
 * preference and environment variable, because the studio fixture is shared across the collection.
 */
using RalriTor.Audio;
using RalriTor.Data;
using RalriTor.Tests.Shell;
using Selbevex.Audio;
using Xunit;

namespace RalriTor.Tests.Audio;

/// <summary>Recording an audio take in the running program, from the capture stand-in onto an armed channel.</summary>
[Collection("studio")]
public sealed class RecordingAndMidiExportTests(StudioFixture studio)
{
    [Fact]
    public void RecordingFromTheSequencerCountsInFirst()
    {
        var path = Path.Combine(studio.DataRoot, "count-in.wav");
        // One second of silence on both channels at 44100 Hz.
        File.WriteAllBytes(path, WavEncoder.EncodeStereo16(new short[44100], new short[44100], 44100));
        Environment.SetEnvironmentVariable(Stubs.Devices.WavFileCapture.Setting, path);
        RalriTorGame.UseCaptureStandIn();
        studio.Game.NewFromTemplate(new SongTemplates.Template { Name = "Untitled" });
        // Waits until the template song is loaded, which is when it holds its single channel.
        studio.FramesUntil(() => SongRepository.Song?.Channels.Count == 1);
        TransportRecorder.SetArmed(Guid.NewGuid(), true);
        UserPreferences.MetronomeCountInBars = 1;
        // The count-in bar count only takes effect once applied.
        UserPreferences.ApplyMetronomePreferences();
        try
        {
            Assert.True(studio.Game.ToggleRecordForControl());
            studio.FramesUntil(() => TransportRecorder.State == TransportRecorder.RecorderState.Recording);

            Assert.True(SongAudioBridge.MetronomeStatus.countingIn);
        }
        finally
        {
            TransportRecorder.Stop();
            SongAudioBridge.RequestStop();
            TransportRecorder.ClearArmed();
            UserPreferences.MetronomeCountInBars = 0;
            UserPreferences.ApplyMetronomePreferences();
            Environment.SetEnvironmentVariable(Stubs.Devices.WavFileCapture.Setting, null);
        }
    }
}
