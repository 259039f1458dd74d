/*
 * Renders the tone song, or a held synth note, with an automation trick or a trigger-effect lane
 * added to one channel. It then compares peak levels inside and outside the region. Lane builds a
 * single-slot lane with one region pointing at that slot, and Peak measures a beat span of the
 * rendered left channel.
 */
using Selbevex.Audio;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests.Audio;

/// <summary>Trick regions and trigger-effect regions heard in the export: the tone song's bar 1 is beats 4..8, a beat 22050 frames.</summary>
public class TriggerFxAndTricksTests
{
    /// <summary>
    /// Half a second at 44100 Hz, which is one beat at 120 BPM.
    /// </summary>
    private const int Beat = 22050;

    /// <summary>
    /// Trims 2000 frames from each end so changes at region edges are not counted. For example,
    /// beats 4 to 5 read frames 90200 to 108250.
    /// </summary>
    private static int Peak(short[] samples, double fromBeat, double toBeat) =>
        samples[(int)(fromBeat * Beat + 2000)..(int)(toBeat * Beat - 2000)].Max(v => Math.Abs((int)v));

    /// <summary>
    /// The module type id also serves as the preset name. Each key-value pair becomes a slot
    /// parameter, and the region refers to the slot by its id.
    /// </summary>
    private static TfxLane Lane(Channel channel, TfxPlacement placement, string moduleTypeId, double start, double length, params (string, float)[] values)
    {
        var slot = new TfxSlot { PresetName = moduleTypeId, ModuleTypeId = moduleTypeId, Code = "T" };
        foreach (var (key, value) in values) slot.Params[key] = value;
        var lane = new TfxLane { Placement = placement, Slots = [slot], Regions = [new TfxRegion { StartBeats = start, LengthBeats = length, SlotId = slot.Id }] };
        channel.TfxLanes.Add(lane);
        return lane;
    }

    [Fact]
    public async Task ASquareTrickOnAGainSwingsItByItsDepthOfTheRangeInsideItsRegionOnly()
    {
        var song = SampleClipTests.ToneSong();
        var channel = song.Channels[1];
        var gain = EffectTemplate.BuildDevice(BuiltInEffects.Gain);
        // The gain is appended to the end of the tone channel's chain.
        channel.Chain.Add(gain);
        // A tenth of the gain's 90 dB range: +4.5 dB for the first half of each cycle, -4.5 dB for the second; two cycles a bar.
        channel.AutomationLanes.Add(new AutomationLane
        {
            ModuleInstanceId = gain.Components[0].Id, ParamId = "gain",
            TrickRegions = [new TrickRegion { StartBeats = 4, EndBeats = 6, Type = 5, Speed = 2, DepthStart = 0.1f, DepthEnd = 0.1f }],
        });

        var pcm = await SongRender.ToPcmAsync(song);

        // +4.5 dB on the 16000 tone gives 16000 × 1.679 ≈ 26860.
        Assert.InRange(Peak(pcm.Left, 4, 5), 26000, 27500);
        // -4.5 dB gives 16000 × 0.596 ≈ 9530.
        Assert.InRange(Peak(pcm.Left, 5, 6), 9000, 10000);
        // Beats 6 to 8 lie past the trick region, so the tone keeps its own 16000 peak.
        Assert.InRange(Peak(pcm.Left, 6, 8), 15500, 16500);
    }

    [Fact]
    public async Task APostTfxRegionRunsItsEffectOnTheChannelsSoundInsideTheRegionOnly()
    {
        var song = SampleClipTests.ToneSong();
        // The -20 dB gain runs from beat 5 for two beats, ending at beat 7.
        Lane(song.Channels[1], TfxPlacement.PostTfx, "fx.gain", 5, 2, ("gain", -20));

        var pcm = await SongRender.ToPcmAsync(song);

        var dry = Peak(pcm.Left, 4, 5);
        // -20 dB is a factor of 0.1, so the ratio is checked within 5% of that.
        Assert.InRange(Peak(pcm.Left, 5, 7) / (double)dry, 0.095, 0.105);
        Assert.InRange(Peak(pcm.Left, 7, 8), dry - 200, dry + 200);
    }

    [Fact]
    public async Task AnNrtReverserPlaysItsRegionsAudioBackToFront()
    {
        var song = SampleClipTests.ToneSong();
        // The tone swells over its bar, so played backwards it fades.
        var pcm16 = song.WaveBank.Entries[0].Pcm;
        for (var i = 0; i < pcm16.Length / 4; i++)
        {
            // Scales frame i by i/N, so the amplitude ramps from 0 at the start of the bar to
            // about 16000 at its end.
            var v = (short)(BitConverter.ToInt16(pcm16, i * 4) * (i / (float)(pcm16.Length / 4)));
            BitConverter.TryWriteBytes(pcm16.AsSpan(i * 4), v);
            BitConverter.TryWriteBytes(pcm16.AsSpan(i * 4 + 2), v);
        }
        // The reverser covers the whole bar, beats 4 to 8.
        Lane(song.Channels[1], TfxPlacement.NrtTfx, "fx.reverser", 4, 4);

        var pcm = await SongRender.ToPcmAsync(song);

        // Reversed, beats 4.2 to 5 hold the sample's last fifth, around 12000 to 15000, while
        // beats 7 to 7.8 hold its first fifth, under about 4000.
        Assert.True(Peak(pcm.Left, 4.2, 5) > 3 * Peak(pcm.Left, 7, 7.8));
        Assert.InRange(Peak(pcm.Left, 4.2, 5), 12000, 16000);
    }

    [Fact]
    public async Task AnNrtRegionHearsTheNoteStruckBeforeIt()
    {
        var pattern = new Pattern { LengthBars = 4, Notes = [new Note { Pitch = 60, LengthBeats = 16 }] };
        var synth = new Channel { Name = "Synth", Chain = [FactoryDevices.Find("Basic synth")!.Create()], Clips = [new LoopClip { Bar = 0, LengthBars = 4, PatternId = pattern.Id }] };
        var song = new Song { Bpm = 120, LengthBars = 4, Patterns = [pattern], Channels = [new Channel { Name = "Master", IsMaster = true }, synth] };
        // The note is struck at beat 0 and held for 16 beats, while the region starts at beat 8.
        // No slot parameter is set.
        Lane(synth, TfxPlacement.NrtTfx, "fx.gain", 8, 4);

        var pcm = await SongRender.ToPcmAsync(song);

        // The level inside the region must stay within 10% of the level before it, so the region's
        // audio carries the earlier note.
        Assert.InRange(Peak(pcm.Left, 9, 11) / (double)Peak(pcm.Left, 5, 7), 0.9, 1.1);
    }
}
