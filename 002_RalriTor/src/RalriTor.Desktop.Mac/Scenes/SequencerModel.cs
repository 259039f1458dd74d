/*
 * Turns a song into the flat data the sequencer view draws: per-row names and colours plus a list
 * of block rectangles, or a fixed twelve-row demo layout while the repository's song is not Ready.
 * FromSong creates one block per clip through CreateBlockVm, which names the block and binds its
 * waveform sources. It then adds two kinds of render-only blocks: hoisted copies placed on a hoist
 * target's row, and ghost blocks that summarise a subtree's clips on ancestor rows. Hoisted blocks
 * must exist before ghosts are planned, because the ghost pass counts them as the target row's own
 * spans. Positions are kept in bars, with 192 ticks to a bar where tick precision matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RalriTor.Data;
using Selbevex.Core;
using Selbevex.Audio;
using Selbevex.Legacy.Packs;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// View-model the studio renders from: the loaded song as channel rows and
/// block rectangles, or demo data while the song is not Ready.
/// </summary>
public class SequencerModel
{
    public string Title;
    public int ChannelCount;
    /// <summary>Arrangement length in bars.</summary>
    public int Bars;
    public string[] ChannelNames;
    public Color[] RowColors;
    /// <summary>
    /// Clip blocks come first in channel order, followed by hoisted copies and then ghosts; IsGhost
    /// and IsHoisted mark the render-only entries.
    /// </summary>
    public List<SequencerBlockVm> Blocks;
    /// <summary>
    /// Taken from SongTiming for a song and fixed at 2.0 for demo data.
    /// </summary>
    public double BarsPerSecond;
    /// <summary>
    /// True for song-backed models and false for demo data.
    /// </summary>
    public bool HasAudio;
    /// <summary>Backing song; null for demo data.</summary>
    public Song Song;

    public static SequencerModel Current()
    {
        // Anything short of Ready yields the demo model, whose Song is null.
        if (SongRepository.State != SongRepository.LoadState.Ready)
            return FromDemo();
        return FromSong(SongRepository.Song);
    }

    /// <summary>
    /// Rebuilds the model state from the backing song.
    /// </summary>
    public void Refresh()
    {
        // Demo models have no song, so there is nothing to rebuild.
        if (Song == null)
            return;
        // Builds a complete new model and copies its fields into this one, so code holding this
        // instance sees the rebuilt rows and blocks; Song itself is kept.
        var fresh = FromSong(Song);
        Title = fresh.Title;
        ChannelCount = fresh.ChannelCount;
        Bars = fresh.Bars;
        ChannelNames = fresh.ChannelNames;
        RowColors = fresh.RowColors;
        Blocks = fresh.Blocks;
        BarsPerSecond = fresh.BarsPerSecond;
        HasAudio = fresh.HasAudio;
    }

    public static SequencerModel FromSong(Song song)
    {
        var model = new SequencerModel
        {
            Title = string.Format(CultureInfo.CurrentCulture,
                        "{0} — {1} ({2} BPM)", song.Name, song.Author, song.Bpm),
            Song = song,
            ChannelCount = song.Channels.Count,
            ChannelNames = new string[song.Channels.Count],
            RowColors = new Color[song.Channels.Count],
            Blocks = new List<SequencerBlockVm>(),
            BarsPerSecond = SongTiming.BarsPerSecond(song),
            HasAudio = true,
        };
        int bars = BarsOf(song);

        for (int row = 0; row < song.Channels.Count; row++)
        {
            var channel = song.Channels[row];
            model.ChannelNames[row] = ChannelDisplayName(channel, row);
            model.RowColors[row] = ChannelColor(channel);
            // Every clip gets a block on its own channel's row, so the clip blocks appear in row
            // order before any hoisted or ghost block.
            foreach (var clip in channel.Clips)
                model.Blocks.Add(CreateBlockVm(row, clip));
        }
        model.Bars = bars;

        // Hoisted copies of clips on the row of their hoist target.
        AddHoistedBlocks(model, song);

        // Ghost rectangles on ancestor rows.
        AddGhostBlocks(model, song);
        return model;
    }

    /// <summary>End bar of the last clip in the song, at least 1.</summary>
    public static int BarsOf(Song song)
    {
        if (song == null)
            return 1;
        int bars = 1;
        foreach (var channel in song.Channels)
        {
            foreach (var clip in channel.Clips)
            {
                // A clip with zero or negative length still counts as one bar. For example, a clip
                // at bar 4 with LengthBars 0 ends at 5. An empty or null song gives 1.
                int end = clip.Bar + Math.Max(1, clip.LengthBars);
                if (end > bars)
                    bars = end;
            }
        }
        return bars;
    }

    public void SyncBars()
    {
        // Recomputes only the length; rows and blocks are left as they are. A null Song gives 1.
        Bars = BarsOf(Song);
    }

    /// <summary>Drops and rebuilds only the hoisted and ghost blocks.</summary>
    public void RefreshGhosts()
    {
        if (Song == null)
            return;
        // Hoisted copies must be removed as well, or AddHoistedBlocks would add a second copy for
        // every hoisted clip.
        Blocks.RemoveAll(b => b.IsGhost || b.IsHoisted);
        // Uses the same order as FromSong: hoisted copies come first so the ghost pass counts them
        // as native spans.
        AddHoistedBlocks(this, Song);
        AddGhostBlocks(this, Song);
    }

    /// <summary>
    /// Copies every clip whose hoist target is another channel onto that
    /// channel's row (IsHoisted, placement unchanged, source row kept).
    /// </summary>
    private static void AddHoistedBlocks(SequencerModel model, Song song)
    {
        // Maps each channel Id to its row index; if an Id appears twice, the later row wins.
        var channelOf = new Dictionary<Guid, int>();
        for (int i = 0; i < song.Channels.Count; i++)
            channelOf[song.Channels[i].Id] = i;

        // Iterates over a snapshot because the loop appends to model.Blocks, and changing a List
        // during a live enumeration throws.
        foreach (var block in new List<SequencerBlockVm>(model.Blocks))
        {
            if (block.IsGhost || block.IsHoisted)
                continue; // ghosts/hoists are render-only — never hoisted again
            if (block.Channel < 0 || block.Channel >= song.Channels.Count)
                continue;
            var channel = song.Channels[block.Channel];
            // A channel with no other target gets itself back, and that case is skipped below.
            var target = HoistMath.HoistTargetOf(song.Channels, channel);
            if (ReferenceEquals(target, channel))
                continue; // nothing to hoist into

            // A target that is not in the channel list has no row to draw on.
            if (!channelOf.TryGetValue(target.Id, out int targetRow))
                continue;
            // The copy keeps the clip, waveform bindings and selection state, so it draws and
            // selects like the original. HoistSourceRow points back to the clip's real row.
            model.Blocks.Add(new SequencerBlockVm
            {
                Channel = targetRow,
                Bar = block.Bar,
                LengthBars = block.LengthBars,
                IsHoisted = true,
                HoistSourceRow = block.Channel,
                Clip = block.Clip,
                Name = block.Name,
                LoopKey = block.LoopKey,
                WaveSource = block.WaveSource,
                TileLengthBars = block.TileLengthBars,
                TailWaveSource = block.TailWaveSource,
                IntroWaveSource = block.IntroWaveSource,
                Selected = block.Selected,
            });
        }
    }

    /// <summary>
    /// For each non-master ancestor row, plans ghost runs from the clips in
    /// its subtree against the row's own spans; clipped copies are added as
    /// whole-clip ghosts.
    /// </summary>
    private static void AddGhostBlocks(SequencerModel model, Song song)
    {
        var channelOf = new Dictionary<Guid, int>();
        for (int i = 0; i < song.Channels.Count; i++)
            channelOf[song.Channels[i].Id] = i;

        // Per-row spans of every non-ghost block.
        var nativeSpans = new Dictionary<int, List<(int, int)>>();
        // Keyed by ancestor row: every non-hoisted clip block that sits anywhere under that
        // ancestor, gathered across all descendant rows.
        var subtreeClips = new Dictionary<int, List<SequencerBlockVm>>();
        foreach (var block in model.Blocks)
        {
            if (block.IsGhost)
                continue;
            (int blockStart, int blockEnd) = TickSpanOf(block);
            if (!nativeSpans.TryGetValue(block.Channel, out var spans))
                nativeSpans[block.Channel] = spans = new List<(int, int)>();
            // Native spans include hoisted copies, so clips that hoisting already shows on a row
            // count as that row's own content when ghosts are planned.
            spans.Add((blockStart, blockEnd));

            // Hoisted copies feed only native spans. Their clip is collected through its real row,
            // so it is not gathered twice.
            if (block.IsHoisted)
                continue;
            if (block.Channel < 0 || block.Channel >= song.Channels.Count)
                continue;
            var clipChannel = song.Channels[block.Channel];
            foreach (var ancestor in
                     ChannelTreeMath.AncestorsOf(song.Channels, clipChannel))
            {
                // Master rows never receive ghosts; masterRow here is the ancestor's row index.
                if (ancestor.IsMaster || !channelOf.TryGetValue(ancestor.Id, out int masterRow))
                    continue;
                if (ancestor.HoistsDescendantClips && ancestor.IsCollapsed)
                    continue; // hoisted copies already serve this row
                if (!subtreeClips.TryGetValue(masterRow, out var clips))
                    subtreeClips[masterRow] = clips = new List<SequencerBlockVm>();
                clips.Add(block);
            }
        }

        foreach (var pair in subtreeClips)
        {
            int masterRow = pair.Key;
            var clips = pair.Value;
            // Children are built in the same order as clips, so the indices that Plan returns can
            // index straight into clips.
            var children = new List<GroupGhostMath.ChildSpan>(clips.Count);
            foreach (var clip in clips)
            {
                (int start, int end) = TickSpanOf(clip);
                children.Add(new GroupGhostMath.ChildSpan(clip.Channel, start, end));
            }
            // An ancestor row with no blocks of its own is planned against an empty span list.
            var native = nativeSpans.TryGetValue(masterRow, out var own) ? own : new List<(int, int)>();
            (List<GroupGhostMath.Run> runs, List<int> clippedIndices) = GroupGhostMath.Plan(children, native);
            foreach (var run in runs)
            {
                // Bar fields round outward so the rectangle covers the whole run. For example,
                // ticks 200 to 500 give 200/192 = 1 and (500+191)/192 = 3, so Bar is 1 and
                // LengthBars is 2, while GhostStartTick and GhostLengthTicks keep the exact 200
                // and 300.
                int startBar = run.StartTick / 192;
                int endBar = ((run.EndTick + 191) / 192);
                model.Blocks.Add(new SequencerBlockVm
                {
                    Channel = masterRow,
                    Bar = startBar,
                    LengthBars = Math.Max(1, endBar - startBar),
                    IsGhost = true,
                    IsGhostRun = true,
                    GhostSourceRow = run.SourceRow,
                    GhostStartTick = run.StartTick,
                    GhostLengthTicks = run.EndTick - run.StartTick,
                    Name = null,
                });
            }
            // Clipped copies: whole-clip ghosts.
            foreach (int childIndex in clippedIndices)
            {
                // Uses the clip's own bar placement and carries its source clip and waveform
                // sources, so its content can be drawn on the ancestor row.
                var clip = clips[childIndex];
                (int start, int end) = TickSpanOf(clip);
                model.Blocks.Add(new SequencerBlockVm
                {
                    Channel = masterRow,
                    Bar = clip.Bar,
                    LengthBars = clip.LengthBars,
                    IsGhost = true,
                    GhostSourceRow = clip.Channel,
                    GhostStartTick = start,
                    GhostLengthTicks = end - start,
                    Name = null,
                    GhostSourceClip = clip.Clip,
                    // Content + tiling for waveform drawing
                    WaveSource = clip.WaveSource,
                    TileLengthBars = clip.TileLengthBars,
                    IntroWaveSource = clip.IntroWaveSource,
                });
            }
        }
    }

    private static (int start, int end) TickSpanOf(SequencerBlockVm block)
    {
        // Blocks backed by a clip, including whole-clip ghosts, use the clip's effective ticks
        // from ClipPlacementMath.
        LoopClip clip = block.Clip ?? block.GhostSourceClip;
        if (clip != null)
            return (ClipPlacementMath.EffectiveStartTick(clip),
                    ClipPlacementMath.EffectiveEndTick(clip));
        // Without a clip, the span comes from the bar fields. For example, Bar 3 with LengthBars 0
        // gives ticks 576 to 768.
        int start = block.Bar * 192;
        return (start, start + Math.Max(1, block.LengthBars) * 192);
    }

    /// <summary>
    /// Block for one clip, named after its wave bank entry, pattern or
    /// resolved loop.
    /// </summary>
    public static SequencerBlockVm CreateBlockVm(int channelRow, LoopClip clip)
    {
        // Sample clips are checked first, then pattern clips, then loop clips, so a clip carrying
        // both a sample and a pattern is treated as a sample.
        if (clip.Sample is { } sample)
        {
            // Names are looked up in SongRepository.Song, not in the song being built; with no
            // current song or no matching entry, the fallback name is used.
            var sampleEntry = SongRepository.Song?.WaveBank.Entries
                .Find(e => e.Id == sample.EntryId);
            var sampleBlock = new SequencerBlockVm
            {
                Channel = channelRow,
                Bar = clip.Bar,
                LengthBars = Math.Max(1, clip.LengthBars),
                Clip = clip,
                Name = sampleEntry != null && !string.IsNullOrWhiteSpace(sampleEntry.Name)
                    ? sampleEntry.Name
                    : "sample",
            };
            BindWaveSources(sampleBlock);
            return sampleBlock;
        }
        if (clip.PatternId is { } patternId)
        {
            var pattern = SongRepository.Song?.Patterns.Find(p => p.Id == patternId);
            var patternBlock = new SequencerBlockVm
            {
                Channel = channelRow,
                Bar = clip.Bar,
                LengthBars = Math.Max(1, clip.LengthBars),
                Clip = clip,
                Name = pattern != null && !string.IsNullOrWhiteSpace(pattern.Name)
                    ? pattern.Name
                    : "pattern",
            };
            BindWaveSources(patternBlock);
            return patternBlock;
        }
        // The channel type is looked up only when the row lies within the repository song's
        // channel list; otherwise ResolveLoop receives null.
        string sourceType = channelRow >= 0
                            && (SongRepository.Song?.Channels.Count ?? 0) > channelRow
            ? SongRepository.Song.Channels[channelRow].SourceChannelType
            : null;
        var loop = SongRepository.ResolveLoop(clip, sourceType);
        Guid? key = NaiveSongRenderer.LoopKey(clip);
        // The name falls back in steps: first the resolved loop's name, then "?" when a loop id is
        // set but did not resolve, then "fx" when the clip has trigger, effect or automation data,
        // and otherwise an empty string.
        var vm = new SequencerBlockVm
        {
            Channel = channelRow,
            Bar = clip.Bar,
            LengthBars = Math.Max(1, clip.LengthBars),
            Clip = clip,
            LoopKey = key,
            Name = loop != null ? loop.Name
                : clip.BetterLoopId != null || clip.LoopId != null ? "?"
                : clip.HasAnyTriggerFxOrAutomation() ? "fx" : "",
        };
        BindWaveSources(vm);
        return vm;
    }

    /// <summary>
    /// Waveform sources and tile length for a block: a sample clip's
    /// region (with intro), a pattern clip's face and tail, or a loop
    /// clip's rendered slice tiled once per bar.
    /// </summary>
    public static void BindWaveSources(SequencerBlockVm block)
    {
        var clip = block.Clip;
        // Cleared up front so that only sample clips end up with an intro source.
        block.IntroWaveSource = null;
        if (clip?.Sample is { } sample)
        {
            block.WaveSource = SongRepository.EnsureSampleClipWaveformSource(sample);
            block.TailWaveSource = null;
            block.IntroWaveSource = SongRepository.EnsureSampleIntroWaveformSource(sample);
            // The tile length in bars is the sample region in ticks over 192, scaled by the clip's
            // time scale and floored at 0.0001. For example, a 384-tick region at scale 1 tiles
            // every 2 bars.
            double entrySeconds = Math.Max(0.0001,
                SampleClipMath.RegionTicks(sample)
                / 192d
                * ClipPlacementMath.TimeScale(clip));
            block.TileLengthBars = entrySeconds;
        }
        else if (clip?.PatternId is { } patternId)
        {
            var pattern = SongRepository.Song?.Patterns.Find(p => p.Id == patternId);
            // Falls back to the pattern id as the key when the pattern is missing or the block's
            // row is outside the current song.
            Guid headerKey = patternId;
            if (pattern != null && block.Channel >= 0
                && (SongRepository.Song?.Channels.Count ?? 0) > block.Channel)
            {
                // InvalidatePatternFace supplies the key for this pattern as drawn on this channel
                // with this clip.
                headerKey = SongRepository.InvalidatePatternFace(
                    pattern, SongRepository.Song.Channels[block.Channel], clip);
            }
            block.WaveSource = new WaveformSourceId(headerKey, 0);
            Guid tailKey = patternId;
            if (block.Channel >= 0
                && (SongRepository.Song?.Channels.Count ?? 0) > block.Channel)
            {
                tailKey = PatternFaces.TailKey(
                    SongRepository.Song.Channels, patternId,
                    SongRepository.Song.Channels[block.Channel]);
            }
            block.TailWaveSource = PatternTailWaveformSource.TailId(tailKey);
            // A missing pattern tiles every bar; the clip's time scale stretches the tile and the
            // floor keeps it positive.
            double tileBars = pattern?.LengthBars ?? 1;
            block.TileLengthBars = Math.Max(0.0001,
                tileBars * ClipPlacementMath.TimeScale(clip));
        }
        else
        {
            block.TailWaveSource = null;
            // Loop blocks without a clip or a loop key draw no waveform and have no tiling.
            if (clip == null || block.LoopKey == null)
            {
                block.WaveSource = null;
                block.TileLengthBars = null;
                return;
            }
            // Slices are clamped to 0..3, so Slice 7 reads slice 3 and Slice -1 reads slice 0.
            int slice = Math.Clamp(clip.Slice, 0, 3);
            block.WaveSource = new WaveformSourceId(block.LoopKey.Value, slice);
            block.TileLengthBars = 1;
        }
    }

    /// <summary>
    /// Display name: own short name, with the custom name appended in
    /// brackets form when both exist; "Master" or "Ch n" otherwise.
    /// </summary>
    private static string ChannelDisplayName(Channel channel, int row)
    {
        // For example, own name "Bass" with custom name "Low" gives "[Bass] Low". A custom name
        // alone gives "Low". With neither, a non-master channel at row 2 gives "Ch 3". A
        // whitespace-only custom name counts as empty after Trim.
        string own = OwnName(channel);
        string custom = (channel.CustomName ?? "").Trim();
        if (custom.Length == 0)
            return own ?? (channel.IsMaster ? "Master" : $"Ch {row + 1}");
        return own != null ? $"[{own}] {custom}" : custom;
    }

    private static string OwnName(Channel channel)
    {
        if (!string.IsNullOrWhiteSpace(channel.Name))
            return ChannelNaming.ShortName(channel.Name);
        // An unnamed master falls back to "Master"; other unnamed channels return null so the
        // caller picks a fallback.
        return channel.IsMaster ? "Master" : null;
    }

    private static Color ChannelColor(Channel channel)
    {
        if (channel.IsMaster)
            return new Color(200, 200, 210);
        // A nonzero ColorArgb wins, and only its red, green and blue bytes are used. For example,
        // 0x00FF8040 gives (255, 128, 64), and any alpha byte is ignored.
        if (channel.ColorArgb != 0)
            return new Color(
                (int)((channel.ColorArgb >> 16) & 0xFF),
                (int)((channel.ColorArgb >> 8) & 0xFF),
                (int)(channel.ColorArgb & 0xFF));
        // Otherwise the first channel type whose name matches SourceChannelType, ignoring case,
        // supplies the colour; with no match the row is mid grey.
        foreach (var type in SongRepository.ChannelTypes)
            if (type.Name.Equals(channel.SourceChannelType, StringComparison.OrdinalIgnoreCase))
                return new Color(type.Color.R, type.Color.G, type.Color.B);
        return new Color(0x85, 0x85, 0x85);
    }

    public static SequencerModel FromDemo()
    {
        var model = new SequencerModel
        {
            Title = "Sequencer (demo data — song fetch unavailable)",
            ChannelCount = 12,
            Bars = 96,
            ChannelNames = new string[12],
            RowColors = new Color[12],
            Blocks = new List<SequencerBlockVm>(),
            BarsPerSecond = 2.0,
            HasAudio = false,
        };
        // Demo colours cycle through the palette when it has fewer than twelve entries.
        for (int row = 0; row < 12; row++)
        {
            model.ChannelNames[row] = "Ch " + (row + 1);
            model.RowColors[row] =
                SequencerDemoData.ChannelColors[row % SequencerDemoData.ChannelColors.Length];
        }
        // Demo blocks copy only the channel, bar and name; every other field keeps its default.
        foreach (var block in SequencerDemoData.Blocks)
            model.Blocks.Add(new SequencerBlockVm
            {
                Channel = block.Channel,
                Bar = block.Bar,
                Name = block.Name,
            });
        return model;
    }
}
