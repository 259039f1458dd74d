using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Core.Midi;
using RalriTor.Data;

namespace RalriTor.Audio;

/// <summary>
/// Routes an incoming MIDI value to a parameter the user has mapped.
/// Every target (`send.level`, chain device mix and module parameters) goes through the *edit* path,
/// so each change lands in the song's undo history.
/// </summary>
internal static class MidiLearnTargets
{
    /// <summary>
    /// False when the song has no history, the target cannot be found, or a user-type definition or
    /// inner module is missing.
    /// </summary>
    public static bool Apply(Song song, MidiMapping mapping, float value)
    {
        var history = SongRepository.GetOrCreateHistory(song);
        if (history == null) return false;

        // For send.level, ModuleInstanceId names the send rather than a module.
        if (mapping.ParamId == "send.level")
        {
            var found = SendMath.Find(song, mapping.ModuleInstanceId);
            if (found is not { Item1: { } ch, Item2: { } send }) return false;
            // Send levels are clamped to 0..2, while device mix is clamped to 0..1; module
            // parameters take the raw value.
            history.Do(new SetSendLevelEdit(ch.Id, send.Id, send.Level,
                System.Math.Clamp(value, 0f, 2f)));
            return true;
        }

        // Built-in chain devices: edit-based.
        foreach (var ch in song.Channels)
            foreach (var d in ch.Chain)
            {
                // A device.mix mapping never reaches the component lookup, even on devices whose
                // Id does not match.
                if (mapping.ParamId == "device.mix")
                {
                    if (d.Id != mapping.ModuleInstanceId) continue;
                    history.Do(new SetChainDeviceMixEdit(ch.Id, d.Id, d.Mix,
                        System.Math.Clamp(value, 0f, 1f)));
                    return true;
                }
                // The first channel and device holding a matching component wins.
                var c = d.Components.Find(c => c.Id == mapping.ModuleInstanceId);
                if (c != null)
                {
                    // A user type is edited once, in the definition — nested devices of the same
                    // type all reflect it. The mapping points at this component's inner module.
                    if (ModuleRegistry.IsUserType(c.ModuleTypeId)
                        && ChainMath.TryParseParamPortId(mapping.ParamId, out var innerId, out var innerParam))
                    {
                        var def = ModuleRegistry.FindDefinition(c.ModuleTypeId, song.ModuleDefinitions);
                        var inner = def?.Components.Find(x => x.Id == innerId);
                        if (def == null || inner == null) return false;
                        history.Do(new SetDefinitionParamEdit(def.Id, inner.Id, innerParam,
                            inner.Params.TryGetValue(innerParam, out var o) ? o : null, value));
                        return true;
                    }
                    history.Do(new SetModuleParamEdit(ch.Id, c.Id, mapping.ParamId,
                        c.Params.TryGetValue(mapping.ParamId, out var old) ? old : null, value,
                        d.Id));
                    return true;
                }
            }
        return false;
    }
}
