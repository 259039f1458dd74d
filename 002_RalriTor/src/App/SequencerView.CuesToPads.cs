using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

public partial class SequencerView
{
    /// <summary>
    /// Cuts a sample clip at its cues (or at <paramref name="cuts"/>) and plays the pieces from drum pads: each pad
    /// a wave of its own made from its first piece, on a Capacitor kit on a new channel right below the clip's, with a
    /// pattern clip that strikes the pads where the pieces played. The sample clip goes; a piece given no pad stays as
    /// a sample clip of its own. One undo step. By default piece n plays on pad n; <paramref name="assign"/> chooses
    /// otherwise. Returns the error, or the kit (the status line says what was made, then <paramref name="undoHint"/>).
    /// </summary>
    private Task<(string? Error, SampleCuePads.Result? Result)> RunCuesToPadsAsync(Channel channel, LoopClip clip, string undoHint,
        IReadOnlyList<SampleCue>? cuts = null, Func<SampleClipSlicing.Piece, SampleCuePads.PadAssignment?>? assign = null)
    {
        (string?, SampleCuePads.Result?) Fail(string why) => (why, null);

        Song? song = model.Song;
        if (song is null || editHistory is null) return Task.FromResult(Fail("no song is open"));
        if (clip.Sample is not { } sample || song.WaveBank.Entries.Find(e => e.Id == sample.EntryId) is not { } entry)
            return Task.FromResult(Fail("That clip plays no wave from the bank"));
        if (entry.Pcm is not { } pcm || entry.Frames <= 0)
            return Task.FromResult(Fail("The clip's audio is not loaded yet — try again in a moment"));

        List<SampleClipSlicing.Piece> pieces = SampleClipSlicing.Pieces(clip, entry.Frames, cuts);
        if (pieces.Count < 2 && cuts is null)
            return Task.FromResult(Fail("The clip has no cues inside what it plays: add some first"));

        // Each pad takes the first piece assigned to it; the song's samples past the kit's reach stay off the pads.
        int firstSlot = song.WaveBank.Entries.Count;
        var pads = new SortedDictionary<int, (WaveBankEntry Wave, string Name)>();
        var hits = new List<(SampleClipSlicing.Piece Piece, int Pad)>();
        var leftovers = new List<SampleClipSlicing.Piece>();
        foreach (var piece in pieces)
        {
            SampleCuePads.PadAssignment? given = assign is null
                ? piece.Index < CapacitorModule.Pads ? new SampleCuePads.PadAssignment(piece.Index, piece.Name) : null
                : assign(piece);
            if (given is not { } pad || pad.Pad < 0 || pad.Pad >= CapacitorModule.Pads)
            {
                leftovers.Add(piece);
                continue;
            }
            if (!pads.ContainsKey(pad.Pad))
            {
                if (firstSlot + pads.Count >= SampleSlotMath.CapacitorSlots)
                {
                    leftovers.Add(piece);
                    continue;
                }
                string name = !string.IsNullOrWhiteSpace(pad.Name) ? pad.Name!
                    : $"{(string.IsNullOrWhiteSpace(entry.Name) ? "Slice" : entry.Name)} {pad.Pad + 1}";
                pads[pad.Pad] = (PieceWave(entry, pcm, piece, name), name);
            }
            hits.Add((piece, pad.Pad));
        }
        if (pads.Count == 0) return Task.FromResult(Fail("No piece was given a pad"));

        // The kit: a Capacitor whose pads pick the new waves, on a channel beside the clip's.
        var device = CapacitorModule.BuildDevice();
        int slot = firstSlot;
        var edits = new List<IEdit>();
        foreach (var (pad, (wave, name)) in pads)
        {
            edits.Add(new AddWaveBankEntryEdit(wave));
            if (device.Components.Find(c => c.Name == $"Drum {pad + 1} Sample") is { } picker)
                picker.Params["value"] = (slot + 0.5f) / SampleSlotMath.CapacitorSlots;
            slot++;
        }
        var kit = new Channel { Name = (string.IsNullOrWhiteSpace(channel.Name) ? "Drum" : channel.Name) + " kit", ParentId = channel.ParentId, Chain = [device] };
        edits.Add(new AddChannelEdit(kit, "add the kit's channel"));
        int sibling = song.Channels.Where(c => c.ParentId == channel.ParentId).ToList().FindIndex(c => c.Id == channel.Id);
        if (sibling >= 0) edits.Add(new ReorderChannelEdit(kit.Id, sibling + 1));

        // The pattern strikes each pad where its pieces played.
        int start = ClipPlacementMath.EffectiveStartTick(clip);
        int length = ClipPlacementMath.EffectiveLengthTicks(clip);
        double ticksPerBeat = LoopClip.TicksPerBar / (double)Math.Max(1, PatternBeats.PerBar);
        var pattern = new Pattern
        {
            Name = kit.Name,
            LengthBars = length / (double)LoopClip.TicksPerBar,
            Notes = hits.Select(hit => new Note
            {
                Pitch = CapacitorModule.FirstNote + hit.Pad,
                StartBeats = (hit.Piece.StartTick - start) / ticksPerBeat,
                LengthBeats = Math.Max(1, hit.Piece.LengthTicks) / ticksPerBeat,
            }).ToList(),
        };
        var patternClip = new LoopClip
        {
            Bar = start / LoopClip.TicksPerBar,
            LengthBars = Math.Max(1, (int)Math.Ceiling(length / (double)LoopClip.TicksPerBar)),
            StartTick = start,
            LengthTicks = length,
            PatternId = pattern.Id,
        };
        edits.Add(new AddPatternClipEdit(kit.Id, pattern, patternClip));

        // The sample clip goes; its pieces without a pad stay as clips of their own.
        edits.Add(new DeleteClipEdit(clip.Id, channel.Id));
        foreach (var piece in leftovers)
        {
            var rest = new LoopClip
            {
                Bar = piece.StartTick / LoopClip.TicksPerBar,
                LengthBars = Math.Max(1, (int)Math.Ceiling(piece.LengthTicks / (double)LoopClip.TicksPerBar)),
                StartTick = piece.StartTick,
                LengthTicks = piece.LengthTicks,
                ContentOffsetTicks = piece.ContentOffsetTicks,
                TempoRatio = clip.TempoRatio,
                Sample = SongSerializer.CloneValue(sample),
            };
            edits.Add(new AddClipEdit(channel.Id, rest));
        }

        string summary = $"{Count(pads.Count, "pad")} and {Count(hits.Count, "hit")} on the new \"{kit.Name}\" channel"
            + (leftovers.Count > 0 ? $"; {Count(leftovers.Count, "slice")} without a pad stay as clips" : "");
        editHistory.BreakCoalescing();
        if (!editHistory.Do(new CompositeEdit("send cues to pads", edits)))
            return Task.FromResult(Fail("The kit could not be made"));
        editHistory.BreakCoalescing();

        var made = new SampleCuePads.Result(pads.Count, hits.Count, leftovers.Count, leftovers.Count, kit.Id, patternClip.Id, summary);
        SelectCuesToPadsResult(made);
        StatusBar.ShowTransient(summary + undoHint);
        return Task.FromResult<(string?, SampleCuePads.Result?)>((null, made));

        static string Count(int n, string noun) => n + " " + noun + (n == 1 ? "" : "s");
    }

    /// <summary>A new wave of one piece of <paramref name="entry"/>'s audio (16-bit stereo, four bytes a frame).</summary>
    private static WaveBankEntry PieceWave(WaveBankEntry entry, byte[] pcm, SampleClipSlicing.Piece piece, string name)
    {
        long from = Math.Clamp(piece.StartFrame, 0, entry.Frames);
        long to = Math.Clamp(piece.EndFrame, from, entry.Frames);
        var bytes = new byte[(to - from) * 4];
        Array.Copy(pcm, from * 4, bytes, 0, bytes.Length);
        return new WaveBankEntry
        {
            Name = name,
            Pcm = bytes,
            SampleRate = entry.SampleRate,
            DerivedFrom = entry.Id,
            SourceLengthFrames = to - from,
        };
    }
}
