using System.Text.Json;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The loop packs (.ezlp) installed on this computer. Each pack's file is kept under the program's data
/// root, one file a version, and an index of what is installed is kept beside them; a newer version of a
/// pack keeps the older files so songs built on them still open.
/// </summary>
public sealed class InstalledLoopPacks
{
    private const string IndexFile = "index.json";

    private readonly string folder;
    private readonly Dictionary<(Guid, int), LoopPackContents> opened = new();
    private List<InstalledLoopPack>? index;

    /// <summary>The installs of this computer, under the data root.</summary>
    public static InstalledLoopPacks Current => current ??= new InstalledLoopPacks(AppDataRoot.Folder("loop-packs"));
    private static InstalledLoopPacks? current;

    public InstalledLoopPacks(string folder)
    {
        this.folder = folder ?? throw new ArgumentNullException(nameof(folder));
    }

    /// <summary>Every installed pack, in the order installed.</summary>
    public IReadOnlyList<InstalledLoopPack> All => Index;

    /// <summary>The installed pack with this id, or null.</summary>
    public InstalledLoopPack? Find(Guid id) => Index.Find(p => p.Id == id);

    /// <summary>The contents of the installed pack <paramref name="id"/> (its newest version), or null when it is not installed or will not read.</summary>
    public LoopPackContents? Open(Guid id) => Find(id) is { } pack ? Open(id, pack.Version) : null;

    /// <summary>
    /// The contents of version <paramref name="version"/> of the installed pack <paramref name="id"/>: its newest, or an
    /// older one whose file was kept. Null when that version is not here or will not read.
    /// </summary>
    public LoopPackContents? Open(Guid id, int version)
    {
        var pack = Find(id);
        if (pack == null || (version != pack.Version && !pack.KeptVersions.Contains(version))) return null;
        // Only a successful read is cached, so a pack that failed to read is tried again on the
        // next call.
        if (opened.TryGetValue((id, version), out var contents)) return contents;
        try
        {
            contents = LoopPackFile.Read(File.ReadAllBytes(FileFor(id, version)));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[loop-packs] \"{pack.Name}\" v{version} did not open: {ex.Message}");
            return null;
        }
        opened[(id, version)] = contents;
        return contents;
    }

    /// <summary>Installs a pack from a file on this computer.</summary>
    public InstalledLoopPack InstallFile(string path, string? replaceExisting)
        => Install(Path.GetFileName(path), File.ReadAllBytes(path), replaceExisting);

    /// <summary>
    /// Installs a pack from its file's bytes, replacing the record of the same pack; an older version's file is
    /// kept. <paramref name="replaceExisting"/> is the store listing the pack comes from (null for a file from
    /// outside the store). Throws <see cref="InvalidDataException"/> for a file that is not a loop pack.
    /// </summary>
    public InstalledLoopPack Install(string fileName, byte[] bytes, string? replaceExisting)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var contents = LoopPackFile.Read(bytes);
        var manifest = contents.Manifest;
        // An empty id is refused before anything is written, because the file name and every
        // lookup are keyed on the id.
        if (manifest.Id == Guid.Empty) throw new InvalidDataException("That loop pack has no id.");

        Directory.CreateDirectory(folder);
        // An install of a version already present overwrites that version's file.
        File.WriteAllBytes(FileFor(manifest.Id, manifest.Version), bytes);

        var previous = Find(manifest.Id);
        var kept = new List<int>();
        if (previous != null)
        {
            // Kept versions are the old kept ones plus the old current one, minus the version
            // being installed. For example, if v3 is current with [1, 2] kept, installing v2 gives
            // [1, 3].
            kept.AddRange(previous.KeptVersions);
            if (previous.Version != manifest.Version) kept.Add(previous.Version);
            kept.Remove(manifest.Version);
            // The new record goes to the end of the index, so All lists packs in the order they
            // were last installed.
            Index.Remove(previous);
        }
        var installed = new InstalledLoopPack
        {
            Id = manifest.Id,
            Version = manifest.Version,
            Name = manifest.Name.Length > 0 ? manifest.Name : Path.GetFileNameWithoutExtension(fileName ?? ""),
            Author = manifest.Author,
            Bpm = manifest.Bpm,
            LoopCount = manifest.Loops.Count(l => !l.Tombstone),
            Groups = manifest.Groups.Select(g => g.Type).ToList(),
            Source = replaceExisting ?? "file",
            KeptVersions = kept.Distinct().OrderBy(v => v).ToList(),
            InstalledAt = DateTime.UtcNow,
            Bytes = bytes.LongLength,
        };
        Index.Add(installed);
        // This caches the bytes already parsed, so Open does not read the file again.
        opened[(manifest.Id, manifest.Version)] = contents;
        Persist();
        Console.WriteLine($"[loop-packs] installed \"{installed.Name}\" v{installed.Version}: {installed.LoopCount} loop(s)");
        SongRepository.NotifyPacksChanged();
        return installed;
    }

    /// <summary>Removes an installed pack and its files. Songs built from it keep the audio they carry.</summary>
    public void Uninstall(Guid id)
    {
        var pack = Find(id);
        if (pack == null) return;
        Index.Remove(pack);
        // The current version's file goes along with every kept one.
        foreach (int version in pack.KeptVersions.Append(pack.Version))
        {
            opened.Remove((id, version));
            try { File.Delete(FileFor(id, version)); }
            catch (Exception ex) { Console.WriteLine($"[loop-packs] could not delete a file of \"{pack.Name}\": {ex.Message}"); }
        }
        Persist();
        SongRepository.NotifyPacksChanged();
    }

    /// <summary>
    /// The id is written as 32 hex digits with no dashes. Version 3 gives "&lt;id&gt;.v3" plus the
    /// pack extension.
    /// </summary>
    private string FileFor(Guid id, int version) => Path.Combine(folder, $"{id:N}.v{version}{LoopPackFile.Extension}");

    private List<InstalledLoopPack> Index
    {
        get
        {
            // If the read threw for a reason other than bad JSON, index stays null and a throwaway
            // list is returned. The next access reads again, and Persist refuses to write. If the
            // JSON was bad, the empty list is kept and the next write replaces that file.
            if (index != null) return index;
            index = new List<InstalledLoopPack>();
            string file = Path.Combine(folder, IndexFile);
            try
            {
                if (File.Exists(file))
                    index = JsonSerializer.Deserialize<List<InstalledLoopPack>>(File.ReadAllText(file)) ?? index;
            }
            catch (Exception ex) when (ex is not JsonException)
            {
                Console.WriteLine("[loop-packs] the index did not read: " + ex.Message);
                index = null;
                return new List<InstalledLoopPack>();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[loop-packs] the index did not read: " + ex.Message);
            }
            return index;
        }
    }

    private void Persist()
    {
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, IndexFile);
        string temp = file + ".tmp";
        // An index that failed to read is never written, so one session's installs cannot replace
        // a list that is still on disk.
        if (index == null) throw new IOException("The loop pack index did not read, so it was not written.");
        // The new index is written beside the old one and then moved over it, so a write cut short
        // leaves the old index whole.
        File.WriteAllText(temp, JsonSerializer.Serialize(index));
        File.Move(temp, file, overwrite: true);
    }
}
