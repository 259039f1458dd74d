/*
 * Builds the tone song that other audio tests reuse and a zero-crossing pitch counter. It checks
 * that a sample clip with a region end of 0 plays the whole sample at its pitch. It also checks
 * that tempo detection finds no tempo in a steady tone and finds 120 BPM over two bars in evenly
 * spaced clicks.
 */
using Selbevex.Audio;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests.Audio;

public class SampleClipTests
{
    /// <summary>A song with one sample clip as a drop places it: a 440 Hz tone of one bar at bar 1, its region ending at 0, "to the end".</summary>
    internal static Song ToneSong(int bpm = 120)
    {
        // Two seconds at 44100 Hz, which is one 4-beat bar at the default 120 BPM.
        var frames = 88200;
        var pcm = new byte[frames * 4];
        for (var i = 0; i < frames; i++)
        {
            var v = (short)(16000 * Math.Sin(2 * Math.PI * 440 * i / 44100));
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4), v);
            // The same value goes into both the left and the right slot of the frame.
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4 + 2), v);
        }
        var entry = new WaveBankEntry { Name = "tone", Pcm = pcm };
        var song = new Song { Name = "Tone", Author = "kim", Bpm = bpm, LengthBars = 3 };
        song.WaveBank.Entries.Add(entry);
        song.Channels.Add(new Channel { Name = "Master", IsMaster = true });
        var clip = new LoopClip { Bar = 1, Sample = new SampleClipSource { EntryId = entry.Id, RegionEnd = 0, RegionTicks = LoopClip.TicksPerBar } };
        // The master comes first, so the audio channel is Channels[1] in the tests that use this
        // song.
        song.Channels.Add(new Channel { Name = "Audio 1", Position = 0, Clips = [clip] });
        return song;
    }

    /// <summary>Strongest frequency, in Hz, of 0.5 s of <paramref name="samples"/> from <paramref name="start"/>.</summary>
    internal static double Pitch(short[] samples, int start, int rate = 44100)
    {
        // Counts upward zero crossings over half a second and doubles the count. For example, 440
        // Hz gives 220 crossings, which returns 440. The samples must reach start + rate/2.
        var crossings = 0;
        for (var i = start + 1; i < start + rate / 2; i++)
            if (samples[i - 1] < 0 && samples[i] >= 0) crossings++;
        return crossings * 2.0;
    }

    [Fact]
    public async Task ADroppedSampleRegionEndingAtZeroPlaysTheWholeSampleAtItsPitch()
    {
        var pcm = await SongRender.ToPcmAsync(ToneSong());

        // The clip starts at frame 88200, so everything before frame 80000 must be exactly zero.
        Assert.All(pcm.Left[..80000], v => Assert.Equal(0, v));
        Assert.InRange(pcm.Left[100000..170000].Max(), 3000, 32767);
        Assert.InRange(Pitch(pcm.Left, 100000), 436, 444);
        Assert.Equal(pcm.Left[120000..121000], pcm.Right[120000..121000]);
    }

    [Fact]
    public void ASteadyToneHearsNoTempoFadedOrNotWhileALoopOfClicksKeepsItsTwoBars()
    {
        static SampleTempoResult Heard(Func<int, double> wave, int seconds = 4)
        {
            var pcm = Enumerable.Range(0, seconds * 44100).Select(i => (short)(16000 * wave(i))).ToArray();
            // The same mono array serves as left and right, with 120 BPM passed in.
            return SampleTempo.Detect(new SampleTempoInput(SampleTempo.MonoHead(pcm, pcm, pcm.Length, 44100), 44100, pcm.Length, 120));
        }

        Assert.False(Heard(i => Math.Sin(2 * Math.PI * 440 * i / 44100)).HasTempo);
        // A one-second tone with 220.5-frame (5 ms) fades at each end.
        Assert.False(Heard(i => Math.Min(1, Math.Min(i, 44100 - i) / 220.5) * Math.Sin(2 * Math.PI * 440 * i / 44100), 1).HasTempo);
        // A decaying click every 22050 frames is two a second, which is 120 BPM. Four seconds hold
        // eight beats, or two 4-beat bars.
        var clicks = Heard(i => i % 22050 < 2000 ? Math.Exp(-(i % 22050) / 300.0) * Math.Sin(i / 7.0) : 0);
        Assert.Equal((120.0, 2.0), (clicks.Bpm, clicks.Bars));
    }
}
