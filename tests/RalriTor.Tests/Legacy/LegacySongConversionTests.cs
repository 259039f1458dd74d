/*
 * Opens legacy .eez JSON the way the program does: bytes decoded as UTF-8, parsed by
 * LegacySongReader, converted by LegacySongConversion. The first test checks how channels, packs
 * and loop clips map, then renders the result with a four-bar loop to hear which bars play. The
 * second feeds values the model cannot hold and expects each to be clamped or dropped with a
 * conversion note marked as lost.
 */
using System.Text;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Legacy;
using Xunit;

namespace RalriTor.Tests;

public class LegacySongConversionTests
{
    /// <summary>
    /// Fixed ids, so the tests can check that they pass through conversion unchanged.
    /// </summary>
    private static readonly Guid Product = new("0ff733a5-10ba-4542-a28d-d598edb7078c");
    private static readonly Guid Loop = new("11111111-2222-3333-4444-555555555555");
    private static readonly Guid Pack = new("66666666-7777-8888-9999-000000000000");

    /// <summary>The song as the program opens a .eez: its bytes read as UTF-8 text, parsed, converted.</summary>
    private static Song Open(string json, bool byteOrderMark = false)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        // Encoding.GetString keeps a leading byte order mark as U+FEFF, so the parser has to cope
        // with it.
        if (byteOrderMark) bytes = [0xEF, 0xBB, 0xBF, .. bytes];
        // The second argument is the name used when the JSON has none, as the second test shows.
        return LegacySongConversion.ToSong(LegacySongReader.Parse(Encoding.UTF8.GetString(bytes)), "3f2a9c");
    }

    [Fact]
    public void LegacyChannelsBecomeTypedChannelsWhoseLoopClipsPlayTheLegacyLoops()
    {
        var song = Open($$"""
            { "name": "Night Drive", "author": "kim", "bpm": 120, "channels": [
              { "name": "Low end", "format": "HPHP_Bass@{{Product}}", "loops": [
                { "bar": 0, "loopId": "{{Loop}}", "packId": "{{Pack}}" },
                { "bar": 4, "loopId": "{{Loop}}", "packId": "{{Pack}}", "quarter": 2 } ] },
              { "name": "Drums", "format": "HPHP_Drums", "muted": true, "volume": 0.5 } ] }
            """, byteOrderMark: true);

        // LengthBars is 5: a four-bar clip at bar 0 plus a one-bar quarter clip at bar 4.
        Assert.Equal(("Night Drive", "kim", 120, 5), (song.Name, song.Author, song.Bpm, song.LengthBars));
        Assert.True(song.Channels[0].IsMaster);
        var bass = song.Channels[1];
        // The format's text before '@' becomes the source channel type, and its label "Bass"
        // becomes the name. The legacy name "Low end" is kept as the custom name. A master channel
        // is placed ahead, so this is Channels[1].
        Assert.Equal(("Bass", "Low end", "HPHP_Bass", 0), (bass.Name, bass.CustomName, bass.SourceChannelType, bass.Position));
        // The id after '@' in the format becomes the pack id.
        Assert.Equal((Product, "HPHP_Bass"), (bass.Pack!.PackId, bass.Pack.Group));
        // A whole loop becomes a four-bar clip with slice -1. Quarter 2 becomes a one-bar clip
        // with slice 2.
        Assert.Equal([(0, 4, -1), (4, 1, 2)], bass.Clips.Select(c => (c.Bar, c.LengthBars, c.Slice)));
        Assert.All(bass.Clips, c => Assert.Equal((Loop, Pack), (c.LoopId, c.PackId)));
        var drums = song.Channels[2];
        // With no '@' in the format there is no pack, and the name matches the type, so there is
        // no custom name.
        Assert.Equal(("Drums", null, true, null), (drums.Name, drums.CustomName, drums.IsMuted, drums.Pack));
        Assert.True(drums.MixerVolume < bass.MixerVolume);
        Assert.Empty(song.ConversionNotes!);
        Assert.True(song.ConversionJustHappened);

        // The renderer asks for the legacy loop; given its audio (each bar louder than the last), the whole clip
        // plays the loop from its start and the quarter clip plays the loop's third bar.
        var renderer = new NaiveSongRenderer(song, 8000) { SampleClipCacheSynchronous = true, Loop = TransportLoop.Off };
        Assert.Equal([Loop], renderer.NeededLoops);
        var bar = renderer.BarFrames;
        // Bar b of the loop holds a constant 3000 × (b + 1): 3000, 6000, 9000 and 12000.
        var loop = Enumerable.Range(0, 4 * bar).Select(i => (short)(3000 * (i / bar + 1))).ToArray();
        renderer.SetLoopPcm(Loop, loop, loop);
        var output = new float[5 * bar * 2];
        renderer.Play(0);
        renderer.Render(output, 5 * bar);
        // Reads the left sample, at index × 2 in the interleaved output, at the middle of bar b.
        float Middle(int b) => output[(b * bar + bar / 2) * 2];
        // Bars 0 to 3 play the loop's four bars. Bar 4 plays slice 2, the loop's third bar, hence
        // 9000.
        Assert.Equal([3000, 6000, 9000, 12000, 9000], Enumerable.Range(0, 5).Select(b => MathF.Round(Middle(b) * 32768 / 100) * 100));
    }

    [Fact]
    public void WhatTheModelHasNoPlaceForIsANoteOfLoss()
    {
        // No name, 400 BPM, volume 4, and three loops: one with no loop id, one before bar 0 and
        // one valid at bar 1. The second channel has a name but no format.
        var song = Open($$"""
            { "bpm": 400, "channels": [
              { "format": "HPHP_Lead", "volume": 4, "loops": [ { "bar": 2 }, { "bar": -1, "loopId": "{{Loop}}" }, { "bar": 1, "loopId": "{{Loop}}" } ] },
              { "name": "Voice" } ] }
            """);

        // The name falls back to the passed id, the tempo is clamped to MaxBpm and volume 4 is
        // capped at 1.
        Assert.Equal(("3f2a9c", NewSongSettings.MaxBpm, 1f), (song.Name, song.Bpm, song.Channels[1].MixerVolume));
        // Only the valid loop at bar 1 survives.
        Assert.Equal(1, song.Channels[1].Clips.Single().Bar);
        Assert.Equal(("Voice", null), (song.Channels[2].Name, song.Channels[2].SourceChannelType));
        var notes = song.ConversionNotes!;
        Assert.All(notes, n => Assert.True(n.Lost));
        // One song-level note for the tempo and three for the lead channel, which takes its name
        // from the format.
        Assert.Equal(["Song", "Lead", "Lead", "Lead"], notes.Select(n => n.Channel));
        Assert.Contains("400 BPM", notes[0].Text);
        Assert.Contains("names no loop", notes[2].Text);
        Assert.Contains("before the song's start", notes[3].Text);
    }
}
