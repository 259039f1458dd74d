using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// Filing presets converted from elsewhere into the import folders: a converted preset (one carrying notes on what its
/// conversion changed) that sits outside an "Imported" folder moves to the same folder under "Imported", so imports
/// never ship with a module or go into a pack by mistake.
/// </summary>
public static class PresetImportMigration
{
    /// <summary>The folder imports are filed under.</summary>
    public const string ImportRoot = "Imported";

    /// <summary>One preset to move, and the folder it goes to.</summary>
    public sealed record Move(Preset Preset, string To);

    /// <summary>The moves that file the library's converted presets into import folders.</summary>
    public static List<Move> Plan(IEnumerable<Preset> library)
        => library.Where(p => p.ImportNotes.Count > 0 && !PresetFolders.IsImported(p))
            .Select(p => new Move(p, PresetFolders.Join(ImportRoot, PresetFolders.FolderOf(p))))
            .ToList();
}
