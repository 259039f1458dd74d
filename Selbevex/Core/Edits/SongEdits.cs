/*
 * Undoable edits to the rest of a song: automation and trigger-effect lanes, the wave bank and
 * sample tempo, SoundFonts and their credits, content references, module definitions, loop packs
 * and the follow-up settings of a clip. Each edit either records in its own fields what Do
 * displaced, for Undo to put back, or passes old and new values to SetValueEdit through Read and
 * Write overrides that look the target up by id. Edits that remove an item also take the items
 * that point to it and restore them with their indexes. ImportPackLoopEdit builds a list of other
 * edits, runs them in order and undoes them in reverse.
 */
namespace Selbevex.Core;

public sealed class AddAutomationLaneEdit(Guid channelId, AutomationLane lane) : IEdit
{
    public Guid ChannelId { get; } = channelId;
    public AutomationLane Lane { get; } = lane;
    public string Description => "add automation lane";

    /// <summary>
    /// Adds the given lane object, and Undo removes that same object from the channel.
    /// </summary>
    public void Do(Song song) => EditTargets.Channel(song, ChannelId).AutomationLanes.Add(Lane);
    public void Undo(Song song) => EditTargets.Channel(song, ChannelId).AutomationLanes.Remove(Lane);
}

public sealed class RemoveAutomationLaneEdit(Guid channelId, Guid laneId) : IEdit
{
    /// <summary>
    /// The lane Do took out and its index, which Undo restores together.
    /// </summary>
    private AutomationLane? removed;
    private int index;

    public Guid ChannelId { get; } = channelId;
    public Guid LaneId { get; } = laneId;
    public string Description => "remove automation lane";

    public void Do(Song song)
    {
        removed = EditTargets.Lane(song, ChannelId, LaneId);
        index = EditTargets.Take(EditTargets.Channel(song, ChannelId).AutomationLanes, removed);
    }

    public void Undo(Song song) => EditTargets.Restore(EditTargets.Channel(song, ChannelId).AutomationLanes, removed!, index);
}

/// <summary>Replaces an automation lane's points; the lists are copied. A drag on the same lane coalesces.</summary>
public sealed class SetAutomationLanePointsEdit(Guid channelId, Guid laneId, IEnumerable<AutomationPoint> before, IEnumerable<AutomationPoint> after)
    : SetValueEdit<List<AutomationPoint>>(Copy(before), Copy(after))
{
    public Guid ChannelId { get; } = channelId;
    public Guid LaneId { get; } = laneId;
    public override string Description => "edit automation";
    /// <summary>
    /// Read and Write both copy, so the list the lane holds is never one the edit or a caller
    /// holds, and a later change to either can't alter this step.
    /// </summary>
    protected override List<AutomationPoint> Read(Song song) => Copy(EditTargets.Lane(song, ChannelId, LaneId).Points);
    protected override void Write(Song song, List<AutomationPoint> value) => EditTargets.Lane(song, ChannelId, LaneId).Points = Copy(value);
    /// <summary>
    /// Matches the same lane on the same channel; Coalesces keeps the setting SetValueEdit gives
    /// it, unlike the renames.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<List<AutomationPoint>> other) =>
        other is SetAutomationLanePointsEdit o && o.ChannelId == ChannelId && o.LaneId == LaneId;

    /// <summary>
    /// Copies Beats, Value, Shape and Curve into new points.
    /// </summary>
    private static List<AutomationPoint> Copy(IEnumerable<AutomationPoint> points) =>
        points.Select(p => new AutomationPoint { Beats = p.Beats, Value = p.Value, Shape = p.Shape, Curve = p.Curve }).ToList();
}

/// <summary>Replaces an automation lane's trick regions; the lists are copied. A drag on the same lane coalesces.</summary>
public sealed class SetAutomationLaneTrickRegionsEdit(Guid channelId, Guid laneId, IEnumerable<TrickRegion> before, IEnumerable<TrickRegion> after)
    : SetValueEdit<List<TrickRegion>>(Copy(before), Copy(after))
{
    public Guid ChannelId { get; } = channelId;
    public Guid LaneId { get; } = laneId;
    public override string Description => "edit tricks";
    /// <summary>
    /// Copies on both Read and Write, as the points edit does, so the lane and the edit never share
    /// a list.
    /// </summary>
    protected override List<TrickRegion> Read(Song song) => Copy(EditTargets.Lane(song, ChannelId, LaneId).TrickRegions);
    protected override void Write(Song song, List<TrickRegion> value) => EditTargets.Lane(song, ChannelId, LaneId).TrickRegions = Copy(value);
    protected override bool SameTarget(SetValueEdit<List<TrickRegion>> other) =>
        other is SetAutomationLaneTrickRegionsEdit o && o.ChannelId == ChannelId && o.LaneId == LaneId;

    /// <summary>
    /// Copies each listed field into a new region.
    /// </summary>
    private static List<TrickRegion> Copy(IEnumerable<TrickRegion> regions) =>
        regions.Select(r => new TrickRegion
        {
            StartBeats = r.StartBeats, EndBeats = r.EndBeats, Type = r.Type, Speed = r.Speed,
            DepthStart = r.DepthStart, DepthEnd = r.DepthEnd, Pos = r.Pos,
        }).ToList();
}

public sealed class AddTfxLaneEdit(Guid channelId, TfxLane lane) : IEdit
{
    public Guid ChannelId { get; } = channelId;
    public TfxLane Lane { get; } = lane;
    public string Description => "add trigger-effect lane";

    public void Do(Song song) => EditTargets.Channel(song, ChannelId).TfxLanes.Add(Lane);
    public void Undo(Song song) => EditTargets.Channel(song, ChannelId).TfxLanes.Remove(Lane);
}

public sealed class AddTfxSlotEdit(Guid channelId, Guid laneId, TfxSlot slot) : IEdit
{
    public Guid ChannelId { get; } = channelId;
    public Guid LaneId { get; } = laneId;
    public TfxSlot Slot { get; } = slot;
    /// <summary>
    /// The description names the effect by its preset name.
    /// </summary>
    public string Description => "add " + Slot.PresetName;

    public void Do(Song song) => EditTargets.TfxLane(song, ChannelId, LaneId).Slots.Add(Slot);
    public void Undo(Song song) => EditTargets.TfxLane(song, ChannelId, LaneId).Slots.Remove(Slot);
}

/// <summary>Takes an effect out of a trigger-effect lane, with every region that plays it.</summary>
public sealed class RemoveTfxSlotEdit(Guid channelId, Guid laneId, TfxSlot slot) : IEdit
{
    private int index;
    private List<(int Index, TfxRegion Item)> regions = [];

    public Guid ChannelId { get; } = channelId;
    public Guid LaneId { get; } = laneId;
    public TfxSlot Slot { get; } = slot;
    public string Description => "remove " + Slot.PresetName;

    public void Do(Song song)
    {
        var lane = EditTargets.TfxLane(song, ChannelId, LaneId);
        // The slot is found by id in the live lane, and a missing id throws before anything
        // changes.
        var slot = lane.Slots.Find(s => s.Id == Slot.Id) ?? throw EditTargets.Missing("trigger effect", Slot.Id);
        // The regions that play the slot are taken first, with their indexes, and then the slot
        // itself.
        regions = EditTargets.TakeAll(lane.Regions, r => r.SlotId == slot.Id);
        index = EditTargets.Take(lane.Slots, slot);
    }

    public void Undo(Song song)
    {
        var lane = EditTargets.TfxLane(song, ChannelId, LaneId);
        // Undo restores the edit's Slot object at the slot's old index, then the regions at
        // theirs.
        EditTargets.Restore(lane.Slots, Slot, index);
        EditTargets.RestoreAll(lane.Regions, regions);
    }
}

/// <summary>Replaces a trigger-effect lane's regions; the lists are copied.</summary>
public sealed class SetTfxRegionsEdit(Guid channelId, Guid laneId, IEnumerable<TfxRegion> before, IEnumerable<TfxRegion> after)
    : SetValueEdit<List<TfxRegion>>(Copy(before), Copy(after))
{
    public Guid ChannelId { get; } = channelId;
    public Guid LaneId { get; } = laneId;
    public override string Description => "edit trigger effects";
    /// <summary>
    /// Region edits don't coalesce, and SameTarget compares the lane id alone.
    /// </summary>
    protected override bool Coalesces => false;
    protected override List<TfxRegion> Read(Song song) => Copy(EditTargets.TfxLane(song, ChannelId, LaneId).Regions);
    protected override void Write(Song song, List<TfxRegion> value) => EditTargets.TfxLane(song, ChannelId, LaneId).Regions = Copy(value);
    protected override bool SameTarget(SetValueEdit<List<TfxRegion>> other) => other is SetTfxRegionsEdit o && o.LaneId == LaneId;

    /// <summary>
    /// Copies start, length and slot id into new regions.
    /// </summary>
    private static List<TfxRegion> Copy(IEnumerable<TfxRegion> regions) =>
        regions.Select(r => new TfxRegion { StartBeats = r.StartBeats, LengthBeats = r.LengthBeats, SlotId = r.SlotId }).ToList();
}

/// <summary>Sets one parameter of a trigger effect.</summary>
public sealed class SetTfxSlotParamEdit(Guid channelId, Guid laneId, Guid slotId, string paramId, TfxSlot slot, float value)
    : SetValueEdit<float?>(slot.Params.TryGetValue(paramId, out var was) ? was : null, value)
{
    public Guid ChannelId { get; } = channelId;
    public Guid LaneId { get; } = laneId;
    public Guid SlotId { get; } = slotId;
    public string ParamId { get; } = paramId;
    public override string Description => "change " + ParamId;

    /// <summary>
    /// The live slot is found by id on every Read and Write, and a missing one throws; the slot
    /// passed to the constructor serves only to read the old value when the edit is built.
    /// </summary>
    private TfxSlot Target(Song song) =>
        EditTargets.TfxLane(song, ChannelId, LaneId).Slots.Find(s => s.Id == SlotId) ?? throw EditTargets.Missing("trigger effect", SlotId);

    protected override float? Read(Song song) => Target(song).Params.TryGetValue(ParamId, out var v) ? v : null;

    /// <summary>
    /// A null value removes the key, which is how undo returns a parameter that was unset before.
    /// Example: with no "rate" entry, setting it to 0.5 records null as the old value, so undo
    /// deletes "rate" rather than writing a number.
    /// </summary>
    protected override void Write(Song song, float? value)
    {
        var target = Target(song);
        if (value is { } v) target.Params[ParamId] = v;
        else target.Params.Remove(ParamId);
    }

    /// <summary>
    /// Matches the same parameter of the same slot in the same lane.
    /// </summary>
    protected override bool SameTarget(SetValueEdit<float?> other) =>
        other is SetTfxSlotParamEdit o && o.SlotId == SlotId && o.ParamId == ParamId && o.LaneId == LaneId;
}

public sealed class AddWaveBankEntryEdit(WaveBankEntry entry) : IEdit
{
    public WaveBankEntry Entry { get; } = entry;
    /// <summary>
    /// An empty name reads as "add sample".
    /// </summary>
    public string Description => "add " + (Entry.Name.Length > 0 ? Entry.Name : "sample");

    public void Do(Song song) => EditTargets.AddNew(song.WaveBank.Entries, Entry, e => e.Id, "wave bank entry");

    public void Undo(Song song) => song.WaveBank.Entries.Remove(Entry);
}

/// <summary>Takes a sample out of the wave bank, with the clips that play it and its credit.</summary>
public sealed class RemoveWaveBankEntryEdit(Guid entryId) : IEdit
{
    private WaveBankEntry? removed;
    private int index;
    private readonly List<(Channel Channel, List<(int Index, LoopClip Item)> Clips)> clips = [];
    private List<(int Index, WaveCredit Item)> credits = [];

    public Guid EntryId { get; } = entryId;
    public string Description => "remove sample";

    public void Do(Song song)
    {
        removed = EditTargets.WaveEntry(song, EntryId);
        clips.Clear();
        foreach (var channel in song.Channels)
        {
            // Pattern clips have no Sample, so the null-conditional comparison never matches them.
            var taken = EditTargets.TakeAll(channel.Clips, c => c.Sample?.EntryId == EntryId);
            if (taken.Count > 0) clips.Add((channel, taken));
        }
        // Credits tied to the entry leave with it, each kept with its index.
        credits = EditTargets.TakeAll(song.Credits, c => c.WaveBankEntryId == EntryId);
        index = EditTargets.Take(song.WaveBank.Entries, removed);
    }

    public void Undo(Song song)
    {
        // Undo puts the entry back before the credits and clips that name it.
        EditTargets.Restore(song.WaveBank.Entries, removed!, index);
        EditTargets.RestoreAll(song.Credits, credits);
        foreach (var (channel, taken) in clips) EditTargets.RestoreAll(channel.Clips, taken);
    }
}

public sealed class RenameWaveBankEntryEdit(Guid entryId, string oldName, string newName) : SetValueEdit<string>(oldName, newName)
{
    public Guid EntryId { get; } = entryId;
    public override string Description => "rename sample";
    protected override bool Coalesces => false;
    protected override string Read(Song song) => EditTargets.WaveEntry(song, EntryId).Name;
    protected override void Write(Song song, string value) => EditTargets.WaveEntry(song, EntryId).Name = value;
    protected override bool SameTarget(SetValueEdit<string> other) => other is RenameWaveBankEntryEdit o && o.EntryId == EntryId;
}

/// <summary>Gives a wave bank entry new audio (16-bit stereo frames) at a rate; the clips that play it play the new audio.</summary>
public sealed class ReplaceWaveBankEntryAudioEdit(Guid entryId, byte[] pcm, int sampleRate, string description = "replace sample audio")
    : SetValueEdit<(byte[]? Pcm, byte[]? PcmWv, int Rate, long SourceFrames)>(default, (pcm, null, sampleRate, pcm.Length / 4))
{
    public Guid EntryId { get; } = entryId;
    public override string Description { get; } = description;
    /// <summary>
    /// Replacements never coalesce. The new value pairs the PCM with no PcmWv and a frame count of
    /// pcm.Length / 4, four bytes per 16-bit stereo frame. Example: 176,400 bytes give 44,100
    /// frames. Writing that value clears any PcmWv the entry had.
    /// </summary>
    protected override bool Coalesces => false;

    protected override (byte[]? Pcm, byte[]? PcmWv, int Rate, long SourceFrames) Read(Song song)
    {
        var entry = EditTargets.WaveEntry(song, EntryId);
        // Read and Write move all four fields together, so undo brings back the old audio, its
        // PcmWv, its rate and its length as one.
        return (entry.Pcm, entry.PcmWv, entry.SampleRate, entry.SourceLengthFrames);
    }

    protected override void Write(Song song, (byte[]? Pcm, byte[]? PcmWv, int Rate, long SourceFrames) value)
    {
        var entry = EditTargets.WaveEntry(song, EntryId);
        (entry.Pcm, entry.PcmWv, entry.SampleRate, entry.SourceLengthFrames) = value;
    }

    protected override bool SameTarget(SetValueEdit<(byte[]? Pcm, byte[]? PcmWv, int Rate, long SourceFrames)> other) =>
        other is ReplaceWaveBankEntryAudioEdit o && o.EntryId == EntryId;
}

/// <summary>A sample's tempo as read from its header, its source or the audio.</summary>
internal readonly record struct SampleTempoFields(double? DeclaredBars, double? SourceBpm, BpmSource BpmSource)
{
    /// <summary>
    /// Of and ApplyTo copy the same three fields, so a snapshot taken with Of is restored exactly
    /// by ApplyTo.
    /// </summary>
    public static SampleTempoFields Of(WaveBankEntry entry) => new(entry.DeclaredBars, entry.SourceBpm, entry.BpmSource);

    public void ApplyTo(WaveBankEntry entry) =>
        (entry.DeclaredBars, entry.SourceBpm, entry.BpmSource) = (DeclaredBars, SourceBpm, BpmSource);
}

/// <summary>Records a sample's tempo. With <c>onlyIfUnknown</c>, an entry whose tempo is already known keeps it (a late detection never overrules one).</summary>
public sealed class SetWaveBankEntryTempoEdit(Guid entryId, double? declaredBars, double? sourceBpm, BpmSource bpmSource, bool onlyIfUnknown = false) : IEdit
{
    private SampleTempoFields before;

    public Guid EntryId { get; } = entryId;
    public double? DeclaredBars { get; } = declaredBars;
    public double? SourceBpm { get; } = sourceBpm;
    public BpmSource BpmSource { get; } = bpmSource;
    public bool OnlyIfUnknown { get; } = onlyIfUnknown;
    public string Description => "set sample tempo";

    public void Do(Song song)
    {
        var entry = EditTargets.WaveEntry(song, EntryId);
        // The snapshot is taken before the skip check, so when the write is skipped Undo rewrites
        // the very values Do left alone.
        before = SampleTempoFields.Of(entry);
        // Any source other than None counts as known. Example: an entry whose BpmSource is not
        // None keeps its tempo when an edit with onlyIfUnknown set arrives.
        if (OnlyIfUnknown && entry.BpmSource != BpmSource.None) return;
        new SampleTempoFields(DeclaredBars, SourceBpm, BpmSource).ApplyTo(entry);
    }

    public void Undo(Song song) => before.ApplyTo(EditTargets.WaveEntry(song, EntryId));
}

/// <summary>Records a dropped sample's tempo and fits its clip to it: the ticks its region lasts, and the clip's length.</summary>
public sealed class FitSampleToTempoEdit(Guid channelId, Guid clipId, Guid entryId, double? declaredBars, double? sourceBpm, BpmSource bpmSource,
    double regionTicks, int lengthBars, int lengthTicks) : IEdit
{
    private SampleTempoFields tempoBefore;
    private (double RegionTicks, int LengthBars, int LengthTicks) clipBefore;

    public Guid ChannelId { get; } = channelId;
    public Guid ClipId { get; } = clipId;
    public Guid EntryId { get; } = entryId;
    public string Description => "fit sample to tempo";

    public void Do(Song song)
    {
        var clip = EditTargets.Clip(EditTargets.Channel(song, ChannelId), ClipId);
        // A clip without a sample throws here, before either the entry or the clip is touched.
        var sample = clip.Sample ?? throw new InvalidOperationException("the clip plays no sample");
        var entry = EditTargets.WaveEntry(song, EntryId);
        // The entry's tempo and the clip's region and length are both captured before either is
        // written, and Undo restores both.
        tempoBefore = SampleTempoFields.Of(entry);
        clipBefore = (sample.RegionTicks, clip.LengthBars, clip.LengthTicks);
        new SampleTempoFields(declaredBars, sourceBpm, bpmSource).ApplyTo(entry);
        (sample.RegionTicks, clip.LengthBars, clip.LengthTicks) = (regionTicks, lengthBars, lengthTicks);
    }

    public void Undo(Song song)
    {
        var clip = EditTargets.Clip(EditTargets.Channel(song, ChannelId), ClipId);
        tempoBefore.ApplyTo(EditTargets.WaveEntry(song, EntryId));
        (clip.Sample!.RegionTicks, clip.LengthBars, clip.LengthTicks) = clipBefore;
    }
}

/// <summary>Adds a SoundFont to the song.</summary>
public sealed class AddSoundFontEntryEdit(SoundFontEntry entry) : IEdit
{
    public SoundFontEntry Entry { get; } = entry;
    public string Description => "add SoundFont " + Entry.Name;

    public void Do(Song song) => EditTargets.AddNew(song.SoundFonts, Entry, f => f.Id, "SoundFont");

    public void Undo(Song song) => song.SoundFonts.Remove(Entry);
}

/// <summary>Sets the credit and licence of one of the song's SoundFonts.</summary>
public sealed class SetSoundFontCreditEdit(Guid fontId, SoundFontCredit credit) : IEdit
{
    private SoundFontCredit? before;

    public Guid FontId { get; } = fontId;
    public SoundFontCredit Credit { get; } = credit;
    public string Description => "credit SoundFont";

    /// <summary>
    /// Finds the font by id, and a missing id throws.
    /// </summary>
    private SoundFontEntry Target(Song song) => song.SoundFonts.Find(f => f.Id == FontId) ?? throw EditTargets.Missing("SoundFont", FontId);

    public void Do(Song song)
    {
        var font = Target(song);
        // The font's credit before Do, taken with Of and written back by Undo through the same
        // WriteTo.
        before = SoundFontCredit.Of(font);
        Credit.WriteTo(font);
    }

    public void Undo(Song song) => before!.WriteTo(Target(song));
}

/// <summary>Records a content-pack item in the song, when it is not there yet.</summary>
public sealed class AddContentRefEdit(ContentRef reference) : IEdit
{
    private bool added;

    public ContentRef Reference { get; } = reference;
    public string Description => "use " + Reference.Name;

    public void Do(Song song)
    {
        // An item counts as present when both its pack id and its item id match. Undo removes the
        // reference only when this Do added it, so a reference already in the song stays.
        added = !song.Content.Exists(r => r.PackId == Reference.PackId && r.ItemId == Reference.ItemId);
        if (added) song.Content.Add(Reference);
    }

    public void Undo(Song song)
    {
        if (added) song.Content.Remove(Reference);
    }
}

/// <summary>Adds a module definition to the song's catalogue.</summary>
public sealed class AddModuleDefinitionEdit(ModuleDefinition definition) : IEdit
{
    public ModuleDefinition Definition { get; } = definition;
    public string Description => "save module " + Definition.Name;

    public void Do(Song song) => EditTargets.AddNew(song.ModuleDefinitions, Definition, d => d.Id, "module definition");

    public void Undo(Song song) => song.ModuleDefinitions.Remove(Definition);
}

/// <summary>Puts a new version of a module definition in place of the one in the song's catalogue.</summary>
public sealed class ReplaceModuleDefinitionEdit(ModuleDefinition current, ModuleDefinition replacement) : IEdit
{
    private int index;

    public ModuleDefinition Current { get; } = current;
    public ModuleDefinition Replacement { get; } = replacement;
    public string Description => "update module " + Replacement.Name;

    public void Do(Song song)
    {
        // IndexOf locates Current in the catalogue and the replacement takes that index, so the
        // catalogue keeps its order, and Undo puts Current back at the same index.
        index = song.ModuleDefinitions.IndexOf(Current);
        if (index < 0) throw EditTargets.Missing("module definition", Current.Id);
        song.ModuleDefinitions[index] = Replacement;
    }

    public void Undo(Song song) => song.ModuleDefinitions[index] = Current;
}

/// <summary>
/// Makes a store-module device the user's own: the prepared definition joins the song, and the device is built from
/// it under its name, referring to <c>own</c> (the user's own product, for an edit of it) or to no product (a remix).
/// </summary>
public sealed class ForkModuleForRemixEdit(Guid channelId, Guid deviceId, ModuleDefinition definition, string name, ModuleRef? own) : IEdit
{
    private bool addedDefinition;
    private (Guid? Source, ModuleRef? Ref, string Name) before;

    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public ModuleDefinition Definition { get; } = definition;
    public string Name { get; } = name;
    public ModuleRef? Own { get; } = own;
    public string Description => Own is null ? "make remix" : "edit own module";

    public void Do(Song song)
    {
        var device = EditTargets.Device(song, ChannelId, DeviceId);
        // The device's source definition, product reference and name before Do, which Undo
        // restores together.
        before = (device.SourceDefinitionId, device.Ref, device.Name);
        // The definition joins the catalogue only when its id is absent, and Undo removes it only
        // in that case.
        addedDefinition = !song.ModuleDefinitions.Exists(d => d.Id == Definition.Id);
        if (addedDefinition) song.ModuleDefinitions.Add(Definition);
        device.SourceDefinitionId = Definition.Id;
        // A null Own leaves the device with no product reference, which is the remix case.
        device.Ref = Own;
        device.Name = Name;
    }

    public void Undo(Song song)
    {
        var device = EditTargets.Device(song, ChannelId, DeviceId);
        (device.SourceDefinitionId, device.Ref, device.Name) = before;
        if (addedDefinition) song.ModuleDefinitions.Remove(Definition);
    }
}

/// <summary>Sets one parameter of a component inside a module definition, which every device built from it plays.</summary>
public sealed class SetDefinitionParamEdit(Guid definitionId, Guid innerComponentId, string paramId, float? fromValue, float toValue)
    : SetValueEdit<float?>(fromValue, toValue)
{
    /// <summary>
    /// fromValue is the old value as the caller gives it, and null means the parameter was unset.
    /// </summary>
    public Guid DefinitionId { get; } = definitionId;
    public Guid InnerComponentId { get; } = innerComponentId;
    public string ParamId { get; } = paramId;
    public override string Description => "change " + ParamId;

    /// <summary>
    /// Finds the component by id inside the definition, and a missing component throws.
    /// </summary>
    private ModuleInstance Target(Song song) =>
        EditTargets.Definition(song, DefinitionId).Components.Find(c => c.Id == InnerComponentId)
        ?? throw EditTargets.Missing("component", InnerComponentId);

    protected override float? Read(Song song) => Target(song).Params.TryGetValue(ParamId, out var v) ? v : null;

    /// <summary>
    /// Null removes the parameter, so undoing a first-time set leaves it unset again.
    /// </summary>
    protected override void Write(Song song, float? value)
    {
        var target = Target(song);
        if (value is { } v) target.Params[ParamId] = v;
        else target.Params.Remove(ParamId);
    }

    protected override bool SameTarget(SetValueEdit<float?> other) =>
        other is SetDefinitionParamEdit o && o.DefinitionId == DefinitionId && o.InnerComponentId == InnerComponentId && o.ParamId == ParamId;
}

/// <summary>Makes a song the source of a new loop pack.</summary>
public sealed class StartPackSourceEdit(PackSource source) : IEdit
{
    public PackSource Source { get; } = source;
    public string Description => "start a loop pack";

    public void Do(Song song) => song.PackSource = Source;

    public void Undo(Song song) => song.PackSource = null;
}

/// <summary>
/// Places a loop of a loop pack: the pack's group folder and instrument channel where the song lacks them, the loop's
/// pattern, and the clip that plays it on <see cref="ClipChannelId"/>.
/// </summary>
public sealed class ImportPackLoopEdit(Guid clipChannelId, LoopClip clip, Pattern? pattern, Channel? folder, Channel? instrument,
    string description = "place pack loop", IReadOnlyList<IEdit>? resources = null) : IEdit
{
    /// <summary>
    /// The edits Do ran, in order; the list is rebuilt on each Do and undone last-first.
    /// </summary>
    private readonly List<IEdit> steps = [];

    public Guid ClipChannelId { get; } = clipChannelId;
    public LoopClip Clip { get; } = clip;
    public Pattern? Pattern { get; } = pattern;
    /// <summary>The group folder channel the placement adds; null when the song has it.</summary>
    public Channel? Folder { get; } = folder;
    /// <summary>The instrument channel the placement adds; null when the song has it.</summary>
    public Channel? Instrument { get; } = instrument;
    public string Description { get; } = description;
    /// <summary>What the added instrument reads from its song that the song lacks (SoundFonts, waves, module definitions).</summary>
    public IReadOnlyList<IEdit> Resources { get; } = resources ?? [];

    public void Do(Song song)
    {
        steps.Clear();
        // Resources come first, so the SoundFonts, waves and definitions the added instrument
        // reads are in the song before it; the folder follows, then the instrument, then the clip.
        steps.AddRange(Resources);
        if (Folder is not null) steps.Add(new AddChannelEdit(Folder));
        if (Instrument is not null) steps.Add(new AddChannelEdit(Instrument));
        // With a pattern, one edit adds both the pattern and the clip; without one, only the clip
        // is added.
        steps.Add(Pattern is not null ? new AddPatternClipEdit(ClipChannelId, Pattern, Clip) : new AddClipEdit(ClipChannelId, Clip));
        steps.DoAll(song);
    }

    public void Undo(Song song)
    {
        // The reverse order undoes each step against the song as that step left it.
        for (var i = steps.Count - 1; i >= 0; i--) steps[i].Undo(song);
    }
}

/// <summary>Brings patterns of a pack up to a newer version of the pack: each given pattern's notes and length replace those of the song's pattern with its id.</summary>
public sealed class UpdatePackContentEdit(IEnumerable<Pattern> patterns, string description = "update pack content") : IEdit
{
    /// <summary>
    /// The given patterns are copied into a new list, but the Pattern objects are the caller's; Do
    /// takes only their notes and length.
    /// </summary>
    private readonly List<Pattern> patterns = [.. patterns];
    private readonly List<(Pattern Pattern, List<Note> Notes, double LengthBars)> before = [];

    public string Description { get; } = description;

    public void Do(Song song)
    {
        // Every target is found before any is changed, so a lookup that throws stops Do before any
        // pattern changes.
        var targets = patterns.Select(p => EditTargets.Pattern(song, p.Id)).ToList();
        before.Clear();
        foreach (var (update, pattern) in patterns.Zip(targets))
        {
            // The old Notes list object is kept whole, because Do assigns a new list instead of
            // changing it, so Undo can put the same list back.
            before.Add((pattern, pattern.Notes, pattern.LengthBars));
            // The notes come from SongSerializer.CloneValue of the update, not from the update's
            // own list.
            pattern.Notes = [.. SongSerializer.CloneValue(update).Notes];
            pattern.LengthBars = update.LengthBars;
        }
    }

    public void Undo(Song song)
    {
        foreach (var (pattern, notes, length) in before) (pattern.Notes, pattern.LengthBars) = (notes, length);
    }
}

/// <summary>What the sample-clip follow-up edits share: the clip, found on its channel, and its sample.</summary>
public abstract class SampleClipFollowUpEdit(Guid channelId, Guid clipId) : IEdit
{
    public Guid ChannelId { get; } = channelId;
    public Guid ClipId { get; } = clipId;
    public abstract string Description { get; }

    /// <summary>
    /// Both helpers look the clip up again on each call, and Sample throws for a clip with no
    /// Sample.
    /// </summary>
    protected LoopClip Clip(Song song) => EditTargets.Clip(EditTargets.Channel(song, ChannelId), ClipId);

    protected SampleClipSource Sample(Song song) => Clip(song).Sample ?? throw new InvalidOperationException("the clip plays no sample");

    public abstract void Do(Song song);
    public abstract void Undo(Song song);
}

/// <summary>Sets where in its pattern's notes a pattern clip starts playing.</summary>
public sealed class SetNotesOffsetEdit(Guid channelId, Guid clipId, int offsetTicks) : SampleClipFollowUpEdit(channelId, clipId)
{
    private int before;

    public int OffsetTicks { get; } = offsetTicks;
    public override string Description => "offset notes";

    public override void Do(Song song)
    {
        // Uses Clip rather than Sample, so it works on clips that have no sample.
        var clip = Clip(song);
        before = clip.ContentOffsetTicks;
        clip.ContentOffsetTicks = OffsetTicks;
    }

    public override void Undo(Song song) => Clip(song).ContentOffsetTicks = before;
}

/// <summary>Makes a clip play its content a number of times over: its length becomes that many lengths of its region or pattern.</summary>
public sealed class SetClipRepeatEdit(Guid channelId, Guid clipId, int repeats) : SampleClipFollowUpEdit(channelId, clipId)
{
    private (int Bars, int Ticks) before;

    public int Repeats { get; } = repeats;
    public override string Description => "repeat clip";

    public override void Do(Song song)
    {
        var clip = Clip(song);
        // The content length is the sample's region in ticks or the pattern's length in ticks; a
        // clip with neither throws before anything is captured.
        var content = clip.Sample is { } sample ? sample.RegionTicks
            : clip.PatternId is { } id ? EditTargets.Pattern(song, id).LengthTicks
            : throw new InvalidOperationException("the clip plays nothing to repeat");
        before = (clip.LengthBars, clip.LengthTicks);
        // Repeats below 1 count as 1, and the rounded result is at least 1 tick.
        var ticks = Math.Max(1, (int)Math.Round(content * Math.Max(1, Repeats)));
        // Whole bars store -1 in LengthTicks, and any remainder stores the exact ticks. Example: a
        // region of 1.5 bars repeated twice fills 3 bars and stores -1, while 0.75 bars repeated
        // three times gives 2.25 bars and stores its ticks.
        clip.LengthTicks = ticks % LoopClip.TicksPerBar == 0 ? -1 : ticks;
        // Rounds the ticks up to whole bars, with at least 1. Example: 2.25 bars of ticks gives 3.
        clip.LengthBars = Math.Max(1, (ticks + LoopClip.TicksPerBar - 1) / LoopClip.TicksPerBar);
    }

    public override void Undo(Song song) => (Clip(song).LengthBars, Clip(song).LengthTicks) = before;
}

/// <summary>Sets the region of its entry a sample clip loops, in frames (an end of -1 is the entry's end).</summary>
public sealed class SetLoopRegionEdit(Guid channelId, Guid clipId, long regionStart, long regionEnd) : SampleClipFollowUpEdit(channelId, clipId)
{
    private (long Start, long End) before;

    public long RegionStart { get; } = regionStart;
    public long RegionEnd { get; } = regionEnd;
    public override string Description => "set loop region";

    public override void Do(Song song)
    {
        var sample = Sample(song);
        // The start and end are captured and set as a pair, and Sample throws for a clip without a
        // sample.
        before = (sample.RegionStart, sample.RegionEnd);
        (sample.RegionStart, sample.RegionEnd) = (RegionStart, RegionEnd);
    }

    public override void Undo(Song song)
    {
        var sample = Sample(song);
        (sample.RegionStart, sample.RegionEnd) = before;
    }
}

/// <summary>Adds a cue to a sample clip, in frame order.</summary>
public sealed class AddCueEdit(Guid channelId, Guid clipId, SampleCue cue) : SampleClipFollowUpEdit(channelId, clipId)
{
    private List<SampleCue>? before;

    public SampleCue Cue { get; } = cue;
    public override string Description => "add cue";

    public override void Do(Song song)
    {
        var sample = Sample(song);
        // before holds the clip's old list object, null included. Do builds a new list instead of
        // inserting into it, so Undo gets the unchanged list back.
        before = sample.Cues;
        var cues = new List<SampleCue>(sample.Cues ?? []);
        // The cue goes before the first cue with a later frame, or at the end, so a cue at an
        // existing frame lands after the cues already there. Example: adding a cue at 100 to
        // frames [0, 100, 200] inserts it at index 2.
        var at = cues.FindIndex(c => c.Frame > Cue.Frame);
        cues.Insert(at < 0 ? cues.Count : at, Cue);
        sample.Cues = cues;
    }

    public override void Undo(Song song) => Sample(song).Cues = before;
}

/// <summary>Removes a sample clip's cue at a frame.</summary>
public sealed class RemoveCueEdit(Guid channelId, Guid clipId, long frame) : SampleClipFollowUpEdit(channelId, clipId)
{
    private List<SampleCue>? before;

    public long Frame { get; } = frame;
    public override string Description => "remove cue";

    public override void Do(Song song)
    {
        var sample = Sample(song);
        // A null cue list also throws, since the comparison with true fails when the lookup yields
        // null.
        if (sample.Cues?.Exists(c => c.Frame == Frame) != true) throw new InvalidOperationException("no cue at that frame");
        before = sample.Cues;
        // Every cue at that frame is dropped into a new list, so before stays intact for Undo.
        sample.Cues = sample.Cues.Where(c => c.Frame != Frame).ToList();
    }

    public override void Undo(Song song) => Sample(song).Cues = before;
}
