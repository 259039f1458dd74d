using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Turning a melodic sample clip into one sample and a pattern: a sampler (Bifrost with its sample player on) carrying
/// the note cut from the loop, and a pattern clip that plays the notes where the clip played, in place of the clip.
/// </summary>
public static class MelodicLoopConversion
{
    /// <summary>A note to sequence: its frames in the wave bank entry, its pitch and velocity (0..1).</summary>
    public readonly record struct ClipNote(long Start, long End, int Midi, float Velocity);

    /// <summary>The conversion worked out: the edit that makes it, and a line saying what it makes.</summary>
    public sealed class Plan(IEdit edit, string summary)
    {
        public string Summary { get; } = summary;

        /// <summary>The conversion as one undoable step.</summary>
        public IEdit ToEdit() => edit;
    }

    /// <summary>True when the channel plays a sampler a melody's sample can go into: a sampler device with its sample player on.</summary>
    public static bool CanRetarget(Channel channel) => SamplePlayer(channel) is not null;

    /// <summary>
    /// Works out the conversion of <paramref name="clip"/> (on <paramref name="channel"/>, its entry
    /// <paramref name="frames"/> long): the instrument's sample into <paramref name="target"/>'s sampler, or a new
    /// sampler channel below the clip's; a pattern of the notes over one pass of the clip's region, played by a clip
    /// where the sample clip was; and the sample clip removed. Null, with the reason, when it can't be done.
    /// </summary>
    public static Plan? PrepareForClip(Song song, Channel channel, LoopClip clip, long frames, int sampleRate,
        MelodicLoopDecomposer.InstrumentSample instrument, IReadOnlyList<ClipNote> notes, Channel? target,
        MelodicLoopDecomposer.Result? detection, out string? reason)
    {
        reason = null;
        if (clip.Sample is not { } source || frames <= 0)
        {
            reason = "That clip plays no sample";
            return null;
        }
        if (notes.Count == 0)
        {
            reason = "There are no notes to sequence";
            return null;
        }
        if (target is not null && SamplePlayer(target) is null)
        {
            reason = $"\"{target.Name}\" has no sample player to take the melody";
            return null;
        }

        var regionStart = SampleClipMath.ResolvedRegionStart(source, frames);
        var regionFrames = Math.Max(1, SampleClipMath.RegionFrames(source, frames));
        var ratio = ClipPlacementMath.TempoRatio(clip);
        // One pass of the region on the timeline, in ticks; the pattern repeats through the clip as the region did.
        var passTicks = SampleClipMath.RegionTicks(source) / ratio;
        var ticksPerBeat = LoopClip.TicksPerBar / (double)SongTiming.BeatsPerBar(song);
        var entryName = song.WaveBank.Entries.Find(e => e.Id == source.EntryId)?.Name;
        var name = string.IsNullOrWhiteSpace(entryName) ? "Melody" : entryName + " melody";
        var pattern = new Pattern { Name = name, LengthBars = passTicks / LoopClip.TicksPerBar };
        foreach (var note in notes.OrderBy(n => n.Start))
        {
            var start = (note.Start - regionStart) / (double)regionFrames * passTicks;
            var end = (note.End - regionStart) / (double)regionFrames * passTicks;
            if (end <= 0 || start >= passTicks) continue;
            start = Math.Max(0, start);
            pattern.Notes.Add(new Note
            {
                Pitch = note.Midi,
                StartBeats = start / ticksPerBeat,
                LengthBeats = Math.Max(1e-3, (Math.Min(passTicks, end) - start) / ticksPerBeat),
                Velocity = Math.Clamp(note.Velocity, 0, 1),
            });
        }
        if (pattern.Notes.Count == 0)
        {
            reason = "None of the notes falls inside the clip's loop";
            return null;
        }

        // Where the clip was into its content, past any intro, as pattern ticks.
        var introTicks = 0.0;
        if (SampleClipMath.HasIntro(source, frames))
            introTicks = SampleClipMath.RegionTicks(source) * (regionStart - SampleClipMath.ResolvedIntroStart(source, frames)) / regionFrames;
        var offset = (int)Math.Round(Math.Max(0, clip.ContentOffsetTicks - introTicks) / ratio);
        var patternClip = new LoopClip
        {
            Bar = clip.Bar,
            LengthBars = clip.LengthBars,
            StartTick = clip.StartTick,
            LengthTicks = clip.LengthTicks,
            ContentOffsetTicks = pattern.LengthTicks > 0 ? offset % pattern.LengthTicks : 0,
            PatternId = pattern.Id,
        };

        var file = new LuaComponentFile
        {
            Name = name + ".wav",
            Format = "wav",
            Data = WavEncoder.EncodeStereo16(instrument.Left, instrument.Right, instrument.SampleRate),
        };
        var edits = new List<IEdit>();
        Channel into;
        if (target is not null)
        {
            into = target;
            var player = SamplePlayer(target)!.Value;
            edits.Add(new SetSamplePlayerEdit(target.Id, player.Device.Id, player.Component.Id, file, instrument.RootMidi));
        }
        else
        {
            into = new Channel
            {
                Name = name,
                ColorArgb = channel.ColorArgb,
                ParentId = channel.ParentId,
                Chain = [BuildSampler(file, instrument.RootMidi)],
            };
            var siblings = song.Channels.Where(c => c.ParentId == channel.ParentId && c.Id != channel.ParentId).ToList();
            edits.Add(new AddChannelEdit(into, "add melody channel"));
            edits.Add(new ReorderChannelEdit(into.Id, siblings.IndexOf(channel) + 1));
        }
        edits.Add(new AddPatternClipEdit(into.Id, pattern, patternClip));
        edits.Add(new DeleteClipEdit(clip.Id, channel.Id));

        var summary = pattern.Notes.Count + (pattern.Notes.Count == 1 ? " note" : " notes")
            + " on one sample (" + ValueUnits.NoteName(instrument.RootMidi) + ")"
            + (detection?.Verdict == MelodicLoopDecomposer.Trust.PitchesDisagree ? ", some pitches unsure," : "");
        return new Plan(new CompositeEdit("make melody", edits), summary);
    }

    /// <summary>The sampler device and its sample player a melody can go into, when the channel has one.</summary>
    private static (ChainDevice Device, ModuleInstance Component)? SamplePlayer(Channel channel)
    {
        foreach (var device in channel.Chain)
        {
            if (device.Kind != ChainDeviceKind.Sampler) continue;
            var player = device.Components.Find(c => c.ModuleTypeId == "osc.sample" && c.Params.GetValueOrDefault("on") > 0);
            if (player is not null) return (device, player);
        }
        return null;
    }

    /// <summary>A sampler: Bifrost with its oscillators off, the sample player on at the sample's root, a quick envelope.</summary>
    private static ChainDevice BuildSampler(LuaComponentFile file, int rootMidi)
    {
        var device = ModuleRegistry.DeviceFromDefinition(BifrostModule.BuildDefinition());
        device.Kind = ChainDeviceKind.Sampler;
        foreach (var component in device.Components)
        {
            switch (component.ModuleTypeId)
            {
                case "osc.wave":
                case "osc.noise":
                    component.Params["on"] = 0;
                    break;
                case "osc.sample":
                    component.Params["on"] = 1;
                    component.Params["level"] = 1;
                    component.Params["root"] = rootMidi;
                    component.LuaFile = file;
                    break;
                case "env.adsr" when component.Name == "Amp Env":
                    component.Params["attack"] = 0.001f;
                    component.Params["sustain"] = 1;
                    component.Params["release"] = 0.03f;
                    break;
            }
        }
        return device;
    }

    /// <summary>Puts a sample and its root note into a sample player, restoring the old ones on undo.</summary>
    private sealed class SetSamplePlayerEdit(Guid channelId, Guid deviceId, Guid componentId, LuaComponentFile file, int rootMidi) : IEdit
    {
        private LuaComponentFile? oldFile;
        private float? oldRoot;

        public string Description => "set the sampler's sample";

        public void Do(Song song)
        {
            var component = Component(song);
            oldFile = component.LuaFile;
            oldRoot = component.GetCurrent("root");
            component.LuaFile = file;
            component.Params["root"] = rootMidi;
        }

        public void Undo(Song song)
        {
            var component = Component(song);
            component.LuaFile = oldFile;
            if (oldRoot is { } root) component.Params["root"] = root;
            else component.Params.Remove("root");
        }

        private ModuleInstance Component(Song song) =>
            EditTargets.Device(song, channelId, deviceId).Components.Find(c => c.Id == componentId)
            ?? throw EditTargets.Missing("component", componentId);
    }
}
