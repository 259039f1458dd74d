using Selbevex.Audio;

namespace Selbevex.Core;

/// <summary>
/// Placing a loop pack's loops in a song: the pack's group folder channels, the instrument channels copied from
/// the pack song under them, and the loops' patterns played by clips on those instruments.
/// </summary>
public static class LoopPackImport
{
    /// <summary>The song's folder channel for one group of the pack, or null when it has none.</summary>
    public static Channel? FindGroupFolder(Song song, Guid packId, string group) =>
        song.Channels.Find(c => !c.IsMaster && c.Pack is { } p && p.PackId == packId && p.SourceChannelId == Guid.Empty
            && string.Equals(p.Group, group, StringComparison.OrdinalIgnoreCase));

    /// <summary>A new folder channel for one group of the pack, locked to the pack, inside <paramref name="parentId"/>.</summary>
    public static Channel NewGroupFolder(LoopPackManifest manifest, string group, Guid parentId) => new()
    {
        Name = manifest.Group(group)?.Name is { Length: > 0 } name ? name : LoopPackGroup.NameFor(group),
        ParentId = parentId,
        Pack = new PackBinding { PackId = manifest.Id, Group = group, Locked = true, Version = manifest.Version },
    };

    /// <summary>
    /// The edit that places one loop of the pack at <paramref name="bar"/>: its group folder and its instrument
    /// channel where the song lacks them, its pattern where the song lacks it, and the clip. Null, with the reason in
    /// <paramref name="error"/>, when the loop can't be placed.
    /// </summary>
    public static ImportPackLoopEdit? Plan(Song song, LoopPackManifest manifest, Song packSong, Guid loopId, int bar, out string error)
    {
        error = "";
        var loop = manifest.Loop(loopId);
        if (loop is null || loop.Tombstone) { error = "That loop is no longer in the pack"; return null; }
        var source = packSong.Patterns.Find(p => p.Id == loop.PatternId);
        if (source is null) { error = $"The pack has no notes for \"{loop.Name}\""; return null; }
        var sourceChannel = packSong.Channels.Find(c => c.Id == loop.ChannelId);
        if (sourceChannel is null) { error = $"The pack has no instrument for \"{loop.Name}\""; return null; }

        var position = song.Channels.Count == 0 ? 0 : song.Channels.Max(c => c.Position);
        var folder = FindGroupFolder(song, manifest.Id, loop.Group);
        Channel? newFolder = null;
        if (folder is null)
        {
            var parent = ChannelTreeMath.Master(song.Channels)?.Id ?? Guid.Empty;
            newFolder = folder = NewGroupFolder(manifest, loop.Group, parent);
            if (parent == Guid.Empty) folder.ParentId = null;
            folder.Position = ++position;
        }

        var instrument = song.Channels.Find(c => c.Pack is { } p && p.PackId == manifest.Id && p.SourceChannelId == loop.ChannelId);
        Channel? newInstrument = null;
        if (instrument is null)
        {
            newInstrument = instrument = SongSerializer.CloneValue(sourceChannel);
            instrument.Id = Guid.NewGuid();
            instrument.ParentId = folder.Id;
            instrument.IsMaster = false;
            instrument.Position = ++position;
            instrument.Clips = [];
            instrument.Pack = new PackBinding { PackId = manifest.Id, Group = loop.Group, SourceChannelId = loop.ChannelId, Version = manifest.Version };
        }

        var lengthBars = Math.Max(1, (int)Math.Ceiling((loop.Bars > 0 ? loop.Bars : source.LengthBars) - 1e-9));
        var start = Math.Max(0, bar) * LoopClip.TicksPerBar;
        var end = start + lengthBars * LoopClip.TicksPerBar;
        if (instrument.Clips.Any(c => ClipPlacementMath.EffectiveStartTick(c) < end && start < ClipPlacementMath.EffectiveEndTick(c)))
        {
            error = $"\"{instrument.Name}\" already has a clip there";
            return null;
        }

        Pattern? pattern = null;
        if (!song.Patterns.Exists(p => p.Id == source.Id))
        {
            pattern = SongSerializer.CloneValue(source);
            pattern.PackId = manifest.Id;
            pattern.LoopId = loop.Id;
        }
        var clip = new LoopClip { Bar = Math.Max(0, bar), LengthBars = lengthBars, PatternId = source.Id };
        return new ImportPackLoopEdit(instrument.Id, clip, pattern, newFolder, newInstrument, "place \"" + loop.Name + "\"",
            newInstrument is null ? [] : Resources(song, packSong, sourceChannel));
    }

    /// <summary>
    /// What the pack instrument's chain reads from its song that <paramref name="song"/> lacks: the SoundFonts its
    /// players name, the module definitions its devices were built from, and, for a module picking waves by slot,
    /// the pack song's waves in their order.
    /// </summary>
    private static List<IEdit> Resources(Song song, Song packSong, Channel channel)
    {
        var devices = SongModules.Walk(channel.Chain).ToList();
        var components = devices.SelectMany(d => d.Components).Concat(channel.Modules).ToList();
        var edits = new List<IEdit>();
        foreach (var font in packSong.SoundFonts)
            if (components.Exists(m => m.SoundFontId == font.Id) && !song.SoundFonts.Exists(f => f.Id == font.Id))
                edits.Add(new AddSoundFontEntryEdit(SongSerializer.CloneValue(font)));
        foreach (var definition in packSong.ModuleDefinitions)
            if (devices.Exists(d => d.SourceDefinitionId == definition.Id) && !song.ModuleDefinitions.Exists(d => d.Id == definition.Id))
                edits.Add(new AddModuleDefinitionEdit(SongSerializer.CloneValue(definition)));
        if (components.Exists(m => WaveBankPruning.SlotPickers.Contains(m.ModuleTypeId)))
            foreach (var wave in packSong.WaveBank.Entries.Take(WaveBankPruning.SlotsPicked))
                if (!song.WaveBank.Entries.Exists(e => e.Id == wave.Id))
                    edits.Add(new AddWaveBankEntryEdit(SongSerializer.CloneValue(wave)));
        return edits;
    }
}
