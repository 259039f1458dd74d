/*
 * Checks the WAV-file audio input that UseCaptureStandIn installs. One test writes the tone song's
 * left channel to a file and reads it back through AudioCapture in real time. The other points the
 * setting at a file that does not exist and expects TransportRecorder to refuse to start. Each
 * test sets the process-wide variable through UseInput, and Dispose clears it and deletes the
 * test's own folder.
 */
using RalriTor.Audio;
using Selbevex.Audio;
using Xunit;

namespace RalriTor.Tests.Audio;

/// <summary>Recording's input as the program joins it on a machine without a capture device: the WAV file a setting names.</summary>
public sealed class CaptureStandInTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("ralritor-capture-").FullName;

    private void UseInput(string path)
    {
        Environment.SetEnvironmentVariable(Stubs.Devices.WavFileCapture.Setting, path);
        RalriTorGame.UseCaptureStandIn();
    }

    [Fact]
    public async Task TheInputDeliversTheFilesFramesInRealTime()
    {
        var path = Path.Combine(folder, "in.wav");
        // The PCM is interleaved stereo 16-bit, four bytes a frame, so the left sample is the
        // first two bytes of each frame.
        var tone = SampleClipTests.ToneSong().WaveBank.Entries[0].Pcm!;
        var left = new short[tone.Length / 4];
        for (var i = 0; i < left.Length; i++) left[i] = BitConverter.ToInt16(tone, i * 4);
        File.WriteAllBytes(path, WavEncoder.EncodeStereo16(left, left, 44100));
        UseInput(path);

        Assert.True(await AudioCapture.StartAsync());
        // 600 ms at 44100 Hz is about 26460 frames. The drained count is therefore expected
        // between half a second (22050) and the 44100-float buffer.
        await Task.Delay(600);
        var got = new float[44100];
        var n = AudioCapture.Drain(got);
        Assert.True(AudioCapture.TryGetClock(out _, out var produced));
        var rate = AudioCapture.SampleRate;
        AudioCapture.Stop();

        Assert.Equal(44100, rate);
        Assert.InRange(n, 22050, 44100);
        Assert.True(produced >= n, "the clock counts every frame handed on");
        // Frame 1000 of the file comes back as float 1000, scaled by 1/32768, to three decimals.
        Assert.Equal(left[1000] / 32768f, got[1000], 3);
    }

    [Fact]
    public async Task RecordingWithTheFileMissingEndsIdleSayingSo()
    {
        UseInput(Path.Combine(folder, "gone.wav"));
        TransportRecorder.SetArmed(Guid.NewGuid(), true);
        var started = false;

        Assert.False(await TransportRecorder.StartAsync(() => started = true, null, null));
        // Disarmed before the remaining asserts, so a failing check there does not leave the track
        // armed.
        TransportRecorder.ClearArmed();

        Assert.False(started);
        Assert.Equal(TransportRecorder.RecorderState.Idle, TransportRecorder.State);
        Assert.Contains("the audio input file is not there", TransportRecorder.LastError);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Stubs.Devices.WavFileCapture.Setting, null);
        Directory.Delete(folder, true);
    }
}
