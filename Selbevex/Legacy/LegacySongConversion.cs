using Selbevex.Core;
using Selbevex.Legacy.Expression;
using Selbevex.Legacy.Packs;

namespace Selbevex.Legacy;

/// <summary>
/// Turns a legacy song into a song of this studio: each legacy channel becomes a channel of its legacy channel type,
/// each placed loop a loop clip naming the legacy loop by id (it plays once its pack is on this computer), with the
/// song's name, author and tempo. What the song model has no place for is a note in the song's conversion report.
/// </summary>
public static class LegacySongConversion
{
    private const string SongNote = "Song";

    /// <summary>
    /// The song <paramref name="data"/> holds, named by its own name, else <paramref name="name"/> (the file's).
    /// </summary>
    public static Song ToSong(LegacySongData data, string name)
    {
        ArgumentNullException.ThrowIfNull(data);
        var notes = new List<ConversionNote>();
        var bpm = Math.Clamp(data.Bpm, NewSongSettings.MinBpm, NewSongSettings.MaxBpm);
        if (bpm != data.Bpm)
            Note(notes, SongNote, $"The song's tempo of {data.Bpm} BPM is outside the {NewSongSettings.MinBpm} to {NewSongSettings.MaxBpm} BPM this studio plays; it is {bpm} BPM here.");

        var song = new Song
        {
            Name = !string.IsNullOrWhiteSpace(data.Name) ? data.Name.Trim()
                : !string.IsNullOrWhiteSpace(name) ? name.Trim() : "Untitled",
            Author = (data.Author ?? "").Trim(),
            Bpm = bpm,
            Channels = { new Channel { Name = "Master", IsMaster = true, Position = -1 } },
        };
        foreach (var legacy in data.Channels)
            song.Channels.Add(ToChannel(legacy, song.Channels.Count - 1, notes));

        song.LengthBars = song.Channels.SelectMany(c => c.Clips)
            .Select(c => (c.EffectiveStartTick + c.EffectiveLengthTicks + LoopClip.TicksPerBar - 1) / LoopClip.TicksPerBar)
            .DefaultIfEmpty(0).Max();
        song.ConversionNotes = notes;
        song.ConversionJustHappened = true;
        return song;
    }

    /// <summary>
    /// A channel of the legacy channel's type (named by the short type, the legacy name its own), or of no type when
    /// its format names none; bound to the product its format carries the id of.
    /// </summary>
    private static Channel ToChannel(LegacySongChannel legacy, int position, List<ConversionNote> notes)
    {
        var format = (legacy.Format ?? "").Trim();
        var at = format.IndexOf('@');
        var typeName = (at >= 0 ? format[..at] : format).Trim();
        var shortType = typeName.Split('_')[^1];
        var ownName = (legacy.Name ?? "").Trim();
        var channel = new Channel
        {
            Name = typeName.Length > 0 ? shortType : ownName.Length > 0 ? ownName : "Channel",
            CustomName = typeName.Length > 0 && ownName.Length > 0 && !string.Equals(ownName, shortType, StringComparison.OrdinalIgnoreCase)
                ? ownName : null,
            SourceChannelType = typeName.Length > 0 ? typeName : null,
            Position = position,
            IsMuted = legacy.Muted,
            MixerVolume = FaderLaw.FromGain(legacy.Volume),
        };
        var product = LegacySongReader.GetPackProductId(format);
        if (product != Guid.Empty)
            channel.Pack = new PackBinding { PackId = product, Group = typeName };

        var where = ChannelNaming.Spoken(channel);
        var loudest = FaderLaw.ToGain(1);
        if (legacy.Volume > loudest)
            Note(notes, where, $"Its volume ({legacy.Volume:0.##}x) is above the fader's top ({loudest:0.##}x), so it plays at the top.");

        foreach (var loop in legacy.Loops)
        {
            if (loop.LoopId == Guid.Empty || loop.Bar < 0)
            {
                Note(notes, where, loop.LoopId == Guid.Empty
                    ? $"The loop at bar {loop.Bar + 1} names no loop, so it was left out."
                    : $"A loop sits before the song's start (bar {loop.Bar + 1}), so it was left out.");
                continue;
            }
            // A quarter of a legacy loop is one of its bars: the clip plays that bar alone.
            var quarter = loop.Quarter is >= 0 and < 4 ? loop.Quarter : -1;
            channel.Clips.Add(new LoopClip
            {
                Bar = loop.Bar,
                LengthBars = quarter >= 0 ? 1 : PackChannelBuild.LoopBars,
                Slice = quarter,
                LoopId = loop.LoopId,
                PackId = loop.PackId == Guid.Empty ? null : loop.PackId,
            });
        }
        return channel;
    }

    private static void Note(List<ConversionNote> notes, string channel, string text) =>
        notes.Add(new ConversionNote { At = DateTime.UtcNow, Channel = channel, Text = text, Lost = true });
}
