/*
 * Renders the tone song to PCM and encodes it as OGG or MP3 with its name and author. It decodes
 * the bytes back through WavDecoder and checks the length, the silence before the tone, the tone's
 * level and pitch, the tags, the MP3 bitrate and the final progress report.
 */
using System.Text;
using Selbevex.Audio;
using Xunit;

namespace RalriTor.Tests.Audio;

public class ExportEncoderTests
{
    [Theory]
    [InlineData("ogg")]
    [InlineData("mp3")]
    public async Task TheSongEncodedAsTheExportDialogOffersDecodesToTheSameSoundWithItsTags(string format)
    {
        var song = SampleClipTests.ToneSong();
        var pcm = await SongRender.ToPcmAsync(song);
        var reported = new List<float>();
        var progress = new SynchronousProgress(reported);

        var bytes = format == "ogg"
            ? OggEncoder.EncodeStereo16(pcm.Left, pcm.Right, pcm.SampleRate, song.Name, song.Author, progress)
            : Mp3Encoder.EncodeStereo16(pcm.Left, pcm.Right, pcm.SampleRate, song.Name, song.Author, bitrateKbps: 128, progress: progress);
        var (decoded, rate, frames) = WavDecoder.Decode(bytes);
        var left = new short[frames];
        for (var i = 0; i < frames; i++) left[i] = BitConverter.ToInt16(decoded, i * 4);

        Assert.Equal(44100, rate);
        Assert.True(Math.Abs(frames - pcm.Frames) < 3000, $"{frames} vs {pcm.Frames}");
        // The tone starts at bar 1, frame 88200 at 120 BPM, so the first 80000 frames stay near
        // silence.
        Assert.InRange(left[..80000].Max(), -1, 300);
        Assert.InRange(left[100000..170000].Max(), 12000, 20000);
        Assert.InRange(SampleClipTests.Pitch(left, 100000), 436, 444);
        var text = Encoding.UTF8.GetString(bytes[..4096]);
        Assert.Contains("Tone", text);
        Assert.Contains("kim", text);
        // 128 kbps is 16000 bytes a second of audio, give or take 5%; for example, 6 s gives 96000
        // bytes, with a range of 91200 to 100800.
        if (format == "mp3") Assert.InRange(bytes.Length, 128 * 1000 / 8 * frames / rate * 0.95, 128 * 1000 / 8 * frames / rate * 1.05);
        Assert.Equal(1f, reported[^1]);
    }

    /// <summary>
    /// Records each report as it happens, unlike Progress&lt;T&gt;, which posts to a
    /// synchronization context. That way the list is complete when the encoder returns.
    /// </summary>
    private sealed class SynchronousProgress(List<float> into) : IProgress<float>
    {
        public void Report(float value) => into.Add(value);
    }
}
