using RalriTor.Data;
using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// A remix of a module you published yourself is really that module again: publishing it as a new version makes it
/// so on this machine too, once, so the song's devices play your module rather than a remix of it.
/// </summary>
public static class OwnRemixRepair
{
    /// <summary>Your own published module a definition is a remix of; null when it is no remix of yours.</summary>
    public static ModuleRef? OwnParentOf(ModuleDefinition? definition)
        => ModuleRemix.ParentOf(definition) is { } parent && ModuleRemix.IsOwn(parent) ? parent : null;

    /// <summary>
    /// Puts <paramref name="version"/> (the remix <paramref name="remix"/> prepared as your module's next version) in
    /// the song in the remix's place: the definition is replaced, and every device built from the remix is built from
    /// the module again. Returns the line the status bar shows.
    /// </summary>
    public static string Apply(ModuleDefinition remix, ModuleDefinition version, Song? song)
    {
        if (song is null) return $"{version.Name} is your module again";
        song.ModuleDefinitions.RemoveAll(d => d.Id == version.Id && d.Id != remix.Id);
        int at = song.ModuleDefinitions.FindIndex(d => d.Id == remix.Id);
        if (at >= 0) song.ModuleDefinitions[at] = version;
        else song.ModuleDefinitions.Add(version);

        int moved = 0;
        foreach (var device in song.Channels.SelectMany(c => c.Chain))
        {
            if (device.SourceDefinitionId != remix.Id) continue;
            device.SourceDefinitionId = version.Id;
            device.Name = version.Name;
            moved++;
        }
        return moved == 0
            ? $"{version.Name} is your module again, no longer a remix of it"
            : $"{version.Name} is your module again: {moved} device{(moved == 1 ? "" : "s")} now play{(moved == 1 ? "s" : "")} it";
    }
}
