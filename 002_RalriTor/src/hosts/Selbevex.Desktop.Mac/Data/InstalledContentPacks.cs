using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Services;

namespace RalriTor.Data;

/// <summary>
/// Installed content packs on desktop — soundfonts, kits and the like the app did
/// not ship. The index of installs is kept in LocalSettings; the bytes are blobs.
/// </summary>
public sealed class InstalledContentPacks
{
    /// <summary>
    /// Case-insensitive names let manifests written with any property casing load.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = false, PropertyNameCaseInsensitive = true };

    /// <summary>The setting the index of installed packs is kept under. The pack
    /// bytes themselves aren't here: every item is a service blob
    /// (<c>content/{pack}/{item}</c>).</summary>
    public const string IndexSettingKey = "selbevex.installedPacks.index";

    /// <summary>The name of a pack's manifest at the archive root.</summary>
    public const string ManifestFileName = "manifest.json";

    /// <summary>Largest picture a pack may carry as artwork.</summary>
    private const long MaxArtBytes = 2_097_152;

    /// <summary>The user's installs, the shared instance created on first use; creating
    /// it also installs the content hooks the audio side and the module installer call.</summary>
    public static InstalledContentPacks Current => current ??= CreateForHost();
    private static InstalledContentPacks? current;

    private static InstalledContentPacks CreateForHost()
    {
        // The factory runs on each use, so a BrowserCacheFactory assigned after creation still
        // takes effect.
        var packs = new InstalledContentPacks(() =>
            InstalledModules.BrowserCacheFactory?.Invoke() ?? ServiceHost.CacheFor("selbevex-central"),
            BrowserStore.Get, BrowserStore.Set);
        // These hooks are set only when Current is first read. Until then the content side has no
        // installed loader.
        ContentModules.InstalledLoader = packs.LoadItem;
        ContentModules.InstalledProbe = packs.HasItem;
        ContentModules.InstalledManifest = id => packs.Find(id)?.Manifest;
        InstalledModules.ContentPackInstaller = (fileName, zip, flc) =>
        {
            var installed = packs.InstallZip(fileName, zip, flc);
            return new InstalledModules.ContentPackInstall(installed.Manifest.Id, installed.Manifest.Items.Count,
                string.Join("/", installed.Manifest.Formats));
        };
        InstalledModules.ContentPackRemover = packs.Uninstall;
        return packs;
    }

    public InstalledContentPacks(Func<IServiceCache> cache, Func<string, string> readSetting, Action<string, string> writeSetting)
    {
        _cacheOf = cache ?? throw new ArgumentNullException(nameof(cache));
        _readSetting = readSetting ?? throw new ArgumentNullException(nameof(readSetting));
        _writeSetting = writeSetting ?? throw new ArgumentNullException(nameof(writeSetting));
    }

    private readonly Func<IServiceCache> _cacheOf;
    private readonly Func<string, string> _readSetting;
    private readonly Action<string, string> _writeSetting;

    /// <summary>
    /// Null until first use, and then loaded once from the setting.
    /// </summary>
    private List<InstalledContentPack>? index;

    public event Action? Changed;

    public IReadOnlyList<InstalledContentPack> All => Index;

    public InstalledContentPack? Find(Guid packId) =>
        Index.Find(p => p.Manifest.Id == packId);

    /// <summary>Packs that bring a format any of these accepts — what the Sounds
    /// browser's catalogue tail shows next to its per-module options.</summary>
    public IEnumerable<InstalledContentPack> Offering(IReadOnlyCollection<string> formats)
    {
        foreach (var pack in Index)
            foreach (var item in pack.Manifest.Items)
                if (ContentFormats.Accepts(formats, item.Format)) { yield return pack; break; }
    }

    /// <summary>The bytes of one installed item, or null when the read fails —
    /// the caller falls back.</summary>
    public byte[]? LoadItem(Guid packId, Guid itemId)
    {
        // The cache is fetched on every call. Any read error becomes null so the caller can fall
        // back.
        try { return _cacheOf().GetBlob(BlobKey(packId, itemId)); }
        catch (Exception ex) { Console.WriteLine($"[packs] read failed for {itemId}: {ex.Message}"); return null; }
    }

    /// <summary>Whether the item's pack is still here — a cheap probe that does not
    /// read the blob (a soundfont is megabytes).</summary>
    public bool HasItem(Guid packId, Guid itemId) =>
        Find(packId) is { } pack && pack.Manifest.Items.Exists(i => i.Id == itemId);

    /// <summary>
    /// Installs a pack from its zip bytes. Every item the manifest names ends up in
    /// the pack's blobs; <c>manifest.json</c> is the pack's identity when the zip
    /// carries one, and synthesised from the contents when it doesn't — a SoundFont
    /// the author saved as a zip installs just the same. Re-installing replaces the
    /// pack's index record.
    /// </summary>
    public InstalledContentPack InstallZip(string fileName, byte[] zipBytes, string? source = null)
    {
        ArgumentNullException.ThrowIfNull(zipBytes);
        using var buffer = new MemoryStream(zipBytes);
        using var zip = new ZipArchive(buffer, ZipArchiveMode.Read);
        // Only a manifest.json at the archive root counts. A nested one such as
        // "pack/manifest.json" is passed over, and the zip is then installed through Synthesise as
        // if it had no manifest.
        var manifestEntry = zip.Entries.FirstOrDefault(e =>
            string.Equals(e.Name, ManifestFileName, StringComparison.OrdinalIgnoreCase) &&
            (e.FullName.Length == e.Name.Length || !e.FullName.TrimEnd('/').Contains('/')));
        ContentPackManifest manifest;
        if (manifestEntry is not null)
        {
            using var reader = new StreamReader(manifestEntry.Open(), Encoding.UTF8);
            // A manifest of JSON null is refused here. A malformed one throws JsonException out of
            // the install.
            manifest = JsonSerializer.Deserialize<ContentPackManifest>(reader.ReadToEnd(), Json)
                ?? throw new InvalidDataException("The pack's manifest.json is empty.");
        }
        else
            manifest = Synthesise(fileName, zip, zipBytes);
        // Also reached by a manifest-less zip holding no file with a playable extension.
        if (manifest.Items.Count == 0)
            throw new InvalidDataException("The pack has no items the app can play (sf2, sfz, wav).");

        var cache = _cacheOf();
        long bytes = 0;
        foreach (var item in manifest.Items)
        {
            // Paths are compared with backslashes turned into slashes and case ignored. The first
            // matching entry is taken.
            var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.FullName.Replace('\\', '/'), item.Path.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException($"The manifest names \"{item.Path}\" but the archive has no such file.");
            var data = ReadAll(entry);
            item.Bytes = data.Length;
            // A hash the manifest supplies is kept as given. Only a missing one is computed from
            // the bytes, as lowercase hex.
            if (string.IsNullOrEmpty(item.Sha256))
                item.Sha256 = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
            FillFromFile(item, data);
            bytes += data.Length;
            // Item blobs are written before the index record. If a later item or a piece of art
            // throws, the index never names this pack.
            cache.PutBlob(BlobKey(manifest.Id, item.Id), data, true);
        }
        // Art is stored after all the items. A missing, non-image or oversized picture throws and
        // fails the whole install.
        bytes += StoreArt(zip, cache, manifest.Art, ArtBlobKey(manifest.Id, null),
            "the pack's art");
        foreach (var item in manifest.Items)
            bytes += StoreArt(zip, cache, item.Art, ArtBlobKey(manifest.Id, item.Id), $"the art for \"{item.Name}\"");

        var installed = new InstalledContentPack
        {
            Manifest = manifest, InstalledAt = DateTimeOffset.UtcNow, Bytes = bytes,
            Source = source ?? (manifestEntry is not null ? "zip+manifest" : "zip"),
        };
        // RemoveAll followed by Add keeps at most one record per pack id, so a reinstall replaces
        // the old record.
        Index.RemoveAll(p => p.Manifest.Id == manifest.Id);
        Index.Add(installed);
        PersistIndex();
        Console.WriteLine($"[packs] installed \"{manifest.Name}\" ({manifest.Id}): {manifest.Items.Count} item(s), {bytes} bytes, formats {string.Join("/", manifest.Formats)}");
        // Raised only after the index is persisted, so listeners read the new state.
        Changed?.Invoke();
        return installed;
    }

    /// <summary>
    /// Opens a zip's <c>manifest.json</c> without installing anything. Null, with
    /// <paramref name="problem"/> set, when the archive has no root manifest, the
    /// manifest lists no items, or the archive can't be read.
    /// </summary>
    public static ContentPackManifest? PeekManifest(byte[] zipBytes, out string? problem)
    {
        problem = null;
        try
        {
            using var buffer = new MemoryStream(zipBytes);
            using var zip = new ZipArchive(buffer, ZipArchiveMode.Read);
            var entry = zip.Entries.FirstOrDefault(e =>
                string.Equals(e.Name, ManifestFileName, StringComparison.OrdinalIgnoreCase) &&
                (e.FullName.Length == e.Name.Length || !e.FullName.TrimEnd('/').Contains('/')));
            // Unlike InstallZip, this never builds a manifest, so a zip without one is reported as
            // a problem.
            if (entry is null)
            {
                problem = "no manifest.json at the root — export the pack with a manifest, or write one (docs/content-packs-design.md)";
                return null;
            }
            using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
            var manifest = JsonSerializer.Deserialize<ContentPackManifest>(reader.ReadToEnd(), Json);
            if (manifest is null || manifest.Items.Count == 0)
            {
                problem = "the manifest lists no items";
                return null;
            }
            return manifest;
        }
        catch (Exception ex) { problem = ex.Message; return null; }
    }

    /// <summary>One artwork's bytes — a pack's cover (<paramref name="itemId"/>
    /// null) or one item's picture; null when the pack isn't installed, has none
    /// at that id, or the blob is gone.</summary>
    public byte[]? LoadArt(Guid packId, Guid? itemId)
    {
        var pack = Find(packId);
        if (pack is null)
            return null;
        // An item id the manifest doesn't list resolves to "", which returns null.
        var referenced = itemId is { } id ? pack.Manifest.FindItem(id)?.Art ?? "" : pack.Manifest.Art;
        if (string.IsNullOrEmpty(referenced))
            return null;
        try
        {
            var bytes = _cacheOf().GetBlob(ArtBlobKey(packId, itemId));
            // An empty blob is the mark Uninstall leaves, so it counts as no art.
            return bytes is { Length: > 0 } ? bytes : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Copies one artwork into the pack's blobs — PNG/JPEG only and capped
    /// in size, so nothing oversized is carried.</summary>
    private static long StoreArt(ZipArchive zip, IServiceCache cache, string? path, string key, string what)
    {
        if (string.IsNullOrWhiteSpace(path))
            return 0;
        var entry = zip.Entries.FirstOrDefault(e => string.Equals(
            e.FullName.Replace('\\', '/'), path.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"The manifest names \"{path}\" as {what} but the archive has no such file.");
        if (!ContentFormats.IsImage(entry.Name))
            throw new InvalidDataException($"\"{path}\" is named as {what} but is not a png or jpeg.");
        if (entry.Length > MaxArtBytes)
            throw new InvalidDataException($"\"{path}\" is {entry.Length / 1_048_576.0:0.0} MB; art is capped at 2 MB.");
        var bytes = ReadAll(entry);
        cache.PutBlob(key, bytes, true);
        return bytes.Length;
    }

    public void Uninstall(Guid packId)
    {
        // An id that isn't installed is a no-op and raises no Changed.
        var pack = Find(packId);
        if (pack is null)
            return;
        // Tombstone exactly the blobs the install wrote — the manifest names every
        // item, so nothing else under the same ids is touched.
        var cache = _cacheOf();
        // Each drop is tried on its own, so one failed write doesn't stop the rest.
        foreach (var item in pack.Manifest.Items)
        {
            try
            {
                // Uninstall overwrites with an empty blob rather than deleting. LoadArt treats a
                // zero-length blob as absent.
                cache.PutBlob(BlobKey(packId, item.Id), Array.Empty<byte>(), true);
                if (!string.IsNullOrEmpty(item.Art))
                    cache.PutBlob(ArtBlobKey(packId, item.Id), Array.Empty<byte>(), true);
            }
            catch (Exception ex) { Console.WriteLine($"[packs] could not drop {item.Id}: {ex.Message}"); }
        }
        if (!string.IsNullOrEmpty(pack.Manifest.Art))
            try { cache.PutBlob(ArtBlobKey(packId, null), Array.Empty<byte>(), true); }
            catch (Exception ex) { Console.WriteLine($"[packs] could not drop the art of {packId}: {ex.Message}"); }
        // Removes by reference, which is the record Find returned.
        Index.Remove(pack);
        PersistIndex();
        // A sound already chosen from this pack must fall back now, and the next use
        // must look again — so both fonts caches drop, and the built-in fonts forget too.
        ContentModules.LoadedFonts.Clear();
        ContentModules.LoadedWaves.Clear();
        BuiltInSoundFonts.Forget();
        Changed?.Invoke();
    }

    /// <summary>The content-pack reference a member of an installed pack becomes
    /// when the user picks it in the Sounds browser.</summary>
    public static ContentRef RefFor(InstalledContentPack pack, ContentItem item) => new()
    {
        ItemId = item.Id, PackId = pack.Manifest.Id,
        Format = ContentFormats.Normalise(item.Format), Name = item.Name, PackName = pack.Manifest.Name,
    };

    // ----- Blob keys ---------------------------------------------------------------

    /// <remarks>
    /// <c>content/{packId}/{itemId}</c> per member, <c>content/{packId}/{itemId}/art</c>
    /// for a member's picture and <c>content/{packId}/art</c> for the pack's own art.
    /// </remarks>
    internal static string BlobKey(Guid packId, Guid itemId) => "content/" + packId.ToString("N") + "/" + itemId.ToString("N");
    internal static string ArtBlobKey(Guid packId, Guid? itemId) =>
        "content/" + packId.ToString("N") + "/" + (itemId is { } id ? id.ToString("N") + "/art" : "art");

    private static void FillFromFile(ContentItem item, byte[] bytes)
    {
        // Only what the file declares: a SoundFont names itself and credits its
        // author in its own INFO chunk. Manifest text, once written, is never
        // overwritten from the file.
        if (ContentFormats.Normalise(item.Format) != "sf2" ||
            (!string.IsNullOrWhiteSpace(item.Name) && !string.IsNullOrWhiteSpace(item.Attribution)))
            return;
        try
        {
            var soundFont = SoundFontFile.Parse(bytes);
            if (string.IsNullOrWhiteSpace(item.Name) && !string.IsNullOrWhiteSpace(soundFont.Name))
                item.Name = soundFont.Name.Trim();
            if (string.IsNullOrWhiteSpace(item.Attribution) && !string.IsNullOrWhiteSpace(soundFont.Info))
                item.Attribution = soundFont.Info.Trim();
        }
        catch (Exception ex)
        {
            // The bytes stay installed as sent: a parse failure does not refuse
            // the install.
            Console.WriteLine($"[packs] {item.Id} is not a SoundFont the parser reads: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds a manifest for a package that has none — a SoundFont the author saved
    /// as a zip. The pack is the archive itself, so its identity is a hash of the
    /// archive bytes: re-installing the same zip is an upgrade, a different zip of
    /// the same name is a different pack. Item names are the file names without
    /// their extensions; item ids hash the archive together with the entry path.
    /// </summary>
    private static ContentPackManifest Synthesise(string? fileName, ZipArchive zip, byte[] zipBytes)
    {
        // The pack id is the first 16 bytes of the archive's SHA-256, so byte-identical zips share
        // an id and reinstalling one replaces its record.
        var archiveHash = SHA256.HashData(zipBytes);
        var manifest = new ContentPackManifest
        {
            Id = GuidFrom(archiveHash, 0),
            Name = Path.GetFileNameWithoutExtension(fileName ?? "pack"),
            Author = "",
            Version = 1,
        };
        // Artwork too: author zips carry pictures beside files, and a manifest-less
        // package has no other way to say which hangs on which. Oversized pictures
        // are left out without failing the install — the file still plays.
        var all = zip.Entries.Where(e => !e.FullName.EndsWith("/", StringComparison.Ordinal) && e.Length > 0)
            .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase).ToList();
        // Pictures over the cap are left out here without an error, unlike StoreArt, which refuses
        // them.
        var pictures = all.Where(e => ContentFormats.IsImage(e.Name) && e.Length <= MaxArtBytes).ToList();
        foreach (var entry in all)
        {
            var format = ContentFormats.FromExtension(entry.Name);
            // An empty format means the extension is not one the app plays.
            if (format.Length == 0)
                continue;                                    // text beside the fonts: ignorable
            var pathBytes = Encoding.UTF8.GetBytes(entry.FullName.Replace('\\', '/').ToLowerInvariant());
            // The item id is SHA-256 over the archive hash followed by the lowercased,
            // slash-normalised path. "Fonts\Piano.SF2" and "fonts/piano.sf2" give the same id
            // within one zip, and the same zip always gives the same ids.
            var id = GuidFrom(SHA256.HashData(archiveHash.Concat(pathBytes).ToArray()), 0);
            manifest.Items.Add(new ContentItem
            {
                Id = id,
                Name = Path.GetFileNameWithoutExtension(entry.Name),
                Format = format,
                Path = entry.FullName.Replace('\\', '/'),
                Bytes = entry.Length,
                Art = ArtBeside(entry, pictures),
            });
        }
        manifest.Art = CoverAmong(pictures, manifest.Items);
        return manifest;
    }

    /// <summary>The picture (by path) that hangs on one file entry, or "": a picture
    /// with the same stem in the same folder wins, then a picture that is the
    /// folder's only one.</summary>
    private static string ArtBeside(ZipArchiveEntry file, List<ZipArchiveEntry> pictures)
    {
        var folder = Folder(file.FullName);
        var stem = Path.GetFileNameWithoutExtension(file.Name);
        var same = pictures.FirstOrDefault(p => Folder(p.FullName) == folder &&
            string.Equals(Path.GetFileNameWithoutExtension(p.Name), stem, StringComparison.OrdinalIgnoreCase));
        if (same is not null)
            return same.FullName.Replace('\\', '/');
        var inFolder = pictures.Where(p => Folder(p.FullName) == folder).ToList();
        // A lone picture at the root is never hung on a root file. It stays loose, so CoverAmong
        // can take it as the pack's cover.
        return inFolder.Count == 1 && folder.Length > 0 ? inFolder[0].FullName.Replace('\\', '/') : "";
    }

    /// <summary>The pack's own picture among the root-level pictures not already
    /// hanging on a file: the one named cover/art/front/folder, else the only one.</summary>
    private static string CoverAmong(List<ZipArchiveEntry> pictures, List<ContentItem> items)
    {
        // Pictures already hung on an item are excluded, so one picture is never both an item's
        // art and the cover.
        var claimed = new HashSet<string>(items.Select(i => i.Art), StringComparer.OrdinalIgnoreCase);
        var loose = pictures.Where(p => Folder(p.FullName).Length == 0 && !claimed.Contains(p.FullName.Replace('\\', '/'))).ToList();
        // "Cover", "art", "front" and "folder" all rank alike. The first in path order wins, and
        // without one a single loose picture is used.
        var named = loose.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p.Name).ToLowerInvariant() is "cover" or "art" or "front" or "folder");
        return (named ?? (loose.Count == 1 ? loose[0] : null))?.FullName.Replace('\\', '/') ?? "";
    }

    private static string Folder(string fullName)
    {
        var path = fullName.Replace('\\', '/');
        var slash = path.LastIndexOf('/');
        // For "a/b/c.sf2" this gives "a/b". For a root entry such as "c.sf2" it gives "".
        return slash >= 0 ? path[..slash] : "";
    }

    private static Guid GuidFrom(byte[] hash, int offset)
    {
        var bytes = new byte[16];
        // Needs at least offset + 16 bytes. A SHA-256 hash has 32.
        Array.Copy(hash, offset, bytes, 0, 16);
        // RFC 4122 version and variant bits on a stable, hash-derived id.
        bytes[7] = (byte)((bytes[7] & 0x0f) | 0x40);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        return new Guid(bytes);
    }

    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        // Presizes the buffer when the entry reports a length that fits an int. Otherwise it
        // starts at 0 and grows as data is copied.
        using var ms = new MemoryStream(entry.Length > 0 && entry.Length < int.MaxValue ? (int)entry.Length : 0);
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    // ----- Index storage, same shape as the module one --------------------------

    private List<InstalledContentPack> Index => index ??= ReadIndex();

    /// <summary>Set when the stored index could not be read, so it is never overwritten with a partial list.</summary>
    private bool indexUnreadable;

    private List<InstalledContentPack> ReadIndex()
    {
        try
        {
            var raw = _readSetting(IndexSettingKey);
            // A missing or blank setting means nothing is installed yet. It is not a read failure.
            return string.IsNullOrWhiteSpace(raw)
                ? new List<InstalledContentPack>()
                : JsonSerializer.Deserialize<List<InstalledContentPack>>(raw, Json) ?? new List<InstalledContentPack>();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[packs] installed index read failed: {ex.Message}");
            // The list returned is empty, but the flag keeps PersistIndex from writing it back.
            indexUnreadable = true;
            return new List<InstalledContentPack>();
        }
    }

    private void PersistIndex()
    {
        // After a failed read, writes are skipped so the stored index is not replaced by the empty
        // list. Installs and removals from then on stay in memory only.
        try { if (!indexUnreadable) _writeSetting(IndexSettingKey, JsonSerializer.Serialize(Index, Json)); }
        catch (Exception ex) { Console.WriteLine($"[packs] installed index write failed: {ex.Message}"); }
    }

    internal static Func<string, string> SettingReader => BrowserStore.Get;
    internal static Action<string, string> SettingWriter => BrowserStore.Set;

    static class BrowserStore
    {
        public static string Get(string key) => DesktopStore.Get(key);
        public static void Set(string key, string value) => DesktopStore.Set(key, value);
    }
}

/// <summary>One pack as stored: the manifest plus what installing it recorded.</summary>
public sealed class InstalledContentPack
{
    public ContentPackManifest Manifest { get; set; } = new();
    public DateTimeOffset InstalledAt { get; set; }
    public long Bytes { get; set; }
    /// <summary>Where the pack came from — "zip", "zip+manifest", or what the
    /// installing caller passed.</summary>
    public string Source { get; set; } = "";
}
