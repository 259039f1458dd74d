using System.Text.Json;
using Selbevex.Core;
using Selbevex.Services;

namespace RalriTor.Data;

/// <summary>
/// The store modules installed on this computer: sealed packages (modules, preset packs, content packs)
/// kept as files under the data root with an index of what each is. A package is opened (decrypted with the
/// account key) when it is first needed or when <see cref="PrepareAsync"/> runs; an opened module seeds its
/// definitions, panel and images into <see cref="PackageSeeds"/>, a preset pack its presets.
/// </summary>
public sealed class InstalledModules
{
    /// <summary>What installing a content pack produced: the pack's id, its item count and its formats.</summary>
    public sealed record ContentPackInstall(Guid PackId, int Items, string Formats);

    /// <summary>The blob cache the browser build keeps packages in; null on the desktop.</summary>
    public static Func<IServiceCache>? BrowserCacheFactory { get; set; }

    /// <summary>Installs a content pack's zip (file name, bytes, store code); set by the content pack store.</summary>
    public static Func<string, byte[], string?, ContentPackInstall>? ContentPackInstaller { get; set; }

    /// <summary>Removes an installed content pack by its id; set by the content pack store.</summary>
    public static Action<Guid>? ContentPackRemover { get; set; }

    /// <summary>The installs of this computer.</summary>
    public static InstalledModules Current => current ??= new InstalledModules(AppDataRoot.Folder("modules"));
    private static InstalledModules? current;

    private const string IndexFile = "index.json";
    private const string RemovedKey = "selbevex.modules.removedOnPurpose";
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly string folder;
    /// <summary>
    /// Store codes are matched without regard to case here, as they are in RowOf.
    /// </summary>
    private readonly Dictionary<string, OpenedModule> opened = new(StringComparer.OrdinalIgnoreCase);
    private List<Row>? rows;

    /// <summary>One installed package: its entry, the key version it was sealed for, and its file.</summary>
    private sealed class Row
    {
        public InstalledModuleEntry Entry { get; set; } = new();
        public int KeyVersion { get; set; }
        public string File { get; set; } = "";
    }

    public InstalledModules(string folder) => this.folder = folder ?? throw new ArgumentNullException(nameof(folder));

    /// <summary>Raised after a package is installed, removed or the list is read again.</summary>
    public event Action? Changed;

    /// <summary>Every installed package, in the order installed.</summary>
    public IReadOnlyList<InstalledModuleEntry> Entries => Rows.Select(r => r.Entry).ToList();

    /// <summary>Whether any installed module still has to be opened before it can play.</summary>
    public bool NeedsPreparing => Rows.Any(r => !r.Entry.IsContentPack && !opened.ContainsKey(r.Entry.Flc));

    /// <summary>The installed package with store code <paramref name="flc"/>, or null.</summary>
    public InstalledModuleEntry? Find(string? flc) => RowOf(flc)?.Entry;

    public bool IsInstalled(string? flc) => RowOf(flc) != null;

    /// <summary>Whether the package has been opened this session.</summary>
    public bool IsOpen(string? flc) => !string.IsNullOrWhiteSpace(flc) && opened.ContainsKey(flc);

    /// <summary>Whether the user removed this package themselves, so an entitlement does not bring it straight back.</summary>
    public bool WasRemovedOnPurpose(string? flc) => !string.IsNullOrWhiteSpace(flc) && RemovedOnPurpose().Contains(flc);

    /// <summary>The installed preset packs.</summary>
    public IReadOnlyList<InstalledModuleEntry> PresetPacks() => Rows.Where(r => r.Entry.IsPresetPack).Select(r => r.Entry).ToList();

    /// <summary>The installed preset packs for the device type <paramref name="targetTypeId"/>.</summary>
    public IReadOnlyList<InstalledModuleEntry> PresetPacksFor(string targetTypeId)
        => PresetPacks().Where(e => string.Equals(e.TargetTypeId, targetTypeId, StringComparison.Ordinal)).ToList();

    /// <summary>Installs a sealed package now. Throws <see cref="SealedPackageException"/> for one that will not open.</summary>
    public InstalledModuleEntry Install(byte[] package)
    {
        ArgumentNullException.ThrowIfNull(package);
        var (sealedPackage, keyVersion) = Unseal(package);
        return Add(package, sealedPackage, keyVersion);
    }

    /// <summary>Installs a sealed package, opening it off the calling thread.</summary>
    public async Task<InstalledModuleEntry> InstallAsync(byte[] package)
    {
        ArgumentNullException.ThrowIfNull(package);
        // This resumes on the calling context, so Add changes the rows and raises Changed there.
        var (sealedPackage, keyVersion) = await Task.Run(() => Unseal(package)).ConfigureAwait(true);
        return Add(package, sealedPackage, keyVersion);
    }

    /// <summary>
    /// Opens every installed module and preset pack not yet open, off the calling thread, reporting packages
    /// done, packages in all, bytes done and bytes in all. A package that will not open is logged and left.
    /// </summary>
    public async Task PrepareAsync(Action<int, int, long, long>? progress = null)
    {
        // The list is snapshotted before any await. Content packs are left out because they are
        // never opened.
        var waiting = Rows.Where(r => !r.Entry.IsContentPack && !opened.ContainsKey(r.Entry.Flc)).ToList();
        long totalBytes = waiting.Sum(r => r.Entry.PackageBytes), doneBytes = 0;
        for (int i = 0; i < waiting.Count; i++)
        {
            // Progress is reported before each package, starting at (0, n, 0, total), and once
            // more at the end with everything done. The byte counts come from the index, not from
            // the files.
            progress?.Invoke(i, waiting.Count, doneBytes, totalBytes);
            var row = waiting[i];
            try
            {
                var sealedPackage = await Task.Run(() => Unseal(File.ReadAllBytes(PathOf(row))).Package).ConfigureAwait(true);
                Register(row.Entry, sealedPackage);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[modules] {row.Entry.Name} ({row.Entry.Flc}) did not open: {ex.Message}");
            }
            // A package that failed still counts its bytes, so the byte progress always reaches
            // the total.
            doneBytes += row.Entry.PackageBytes;
        }
        progress?.Invoke(waiting.Count, waiting.Count, doneBytes, totalBytes);
    }

    /// <summary>Opens every installed preset pack not yet open, seeding its presets; returns how many opened.</summary>
    public int OpenPresetPacks()
    {
        int count = 0;
        foreach (var row in Rows.Where(r => r.Entry.IsPresetPack && !opened.ContainsKey(r.Entry.Flc)).ToList())
        {
            try
            {
                Open(row.Entry.Flc);
                count++;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[presets] {row.Entry.Name} ({row.Entry.Flc}) did not open: {ex.Message}");
            }
        }
        return count;
    }

    /// <summary>The opened package <paramref name="flc"/>, opening it now if need be. Throws when it is not installed or will not open.</summary>
    public OpenedModule Open(string flc)
    {
        // A blank code falls through to RowOf, which returns null, so the next line throws.
        if (!string.IsNullOrWhiteSpace(flc) && opened.TryGetValue(flc, out var module)) return module;
        var row = RowOf(flc) ?? throw new InvalidOperationException($"No module {flc} is installed.");
        // The key version is ignored here; the row keeps the one from install.
        var (sealedPackage, _) = Unseal(File.ReadAllBytes(PathOf(row)));
        return Register(row.Entry, sealedPackage);
    }

    /// <summary>A new device playing installed module <paramref name="flc"/>, at <paramref name="version"/> or its newest.</summary>
    public ChainDevice CreateDevice(string flc, int? version = null)
    {
        var module = Open(flc);
        var entry = module.Entry;
        int number = version ?? entry.LatestCompatible;
        var definition = module.Definition(number)
            ?? throw new InvalidOperationException($"{entry.Name} has no version {number} installed.");
        var device = new ChainDevice
        {
            Name = entry.Name,
            Kind = entry.Kind,
            Category = entry.Category,
            MaxVoices = definition.MaxVoices,
            SourceDefinitionId = entry.ModuleId,
            Ref = entry.ToRef(number),
        };
        ModuleMaterializer.Materialize(device, definition);
        return device;
    }

    /// <summary>
    /// Makes a device that references an installed module real, at the version its reference resolves to;
    /// the reference is rewritten to that version and its permissions. False, with the reason, when it cannot.
    /// </summary>
    public bool TryMaterialize(ChainDevice device, out string? reason)
    {
        ArgumentNullException.ThrowIfNull(device);
        reason = null;
        if (device.Ref is not { } moduleRef)
        {
            reason = "The device does not reference a store module.";
            return false;
        }
        if (Find(moduleRef.ProductCode) is not { } entry)
        {
            reason = $"{moduleRef.Name} is not installed.";
            return false;
        }
        OpenedModule module;
        try
        {
            module = Open(entry.Flc);
        }
        catch (Exception ex)
        {
            reason = $"{entry.Name} did not open: {ex.Message}";
            return false;
        }
        // The version is resolved under the reference's pin policy. The reference is rewritten
        // only when the resolved version differs or the permissions recorded for it have changed.
        if (entry.ResolveVersion(moduleRef.Version, moduleRef.PinPolicy) is not { } number
            || module.Definition(number) is not { } definition)
        {
            reason = $"{entry.Name} has no version {moduleRef.Version} installed.";
            return false;
        }
        ModuleMaterializer.Materialize(device, definition);
        if (number != moduleRef.Version || moduleRef.Permissions != entry.FindVersion(number)?.Permissions)
            device.Ref = entry.ToRef(number, moduleRef.PinPolicy);
        return true;
    }

    /// <summary>Removes an installed package, what it seeded and its file; false when it is not installed.</summary>
    public bool Uninstall(string? flc)
    {
        var row = RowOf(flc);
        if (row == null) return false;
        Rows.Remove(row);
        opened.Remove(row.Entry.Flc);
        // Seeds are filed under the upper-cased code. A content pack is also removed through the
        // store's hook, and only when that hook is set.
        PackageSeeds.Clear(OwnerOf(row.Entry));
        if (row.Entry.IsContentPack) ContentPackRemover?.Invoke(row.Entry.ModuleId);
        // A file that cannot be deleted is only logged. The row is already gone from the index.
        try { File.Delete(PathOf(row)); }
        catch (Exception ex) { Console.WriteLine($"[modules] could not delete {row.File}: {ex.Message}"); }
        // The store code is kept in a comma-joined list so that an entitlement does not install
        // the package again. Add removes it.
        var removed = RemovedOnPurpose();
        removed.Add(row.Entry.Flc);
        DesktopStore.Set(RemovedKey, string.Join(",", removed));
        Persist();
        Console.WriteLine($"[modules] uninstalled {row.Entry.Name} ({row.Entry.Flc})");
        Changed?.Invoke();
        return true;
    }

    /// <summary>Reads the installed list again from disk, closing every opened package.</summary>
    public void Reload()
    {
        // Seeds are cleared while the rows still name their owners. After rows is dropped, those
        // owners are no longer known.
        foreach (var row in Rows) PackageSeeds.Clear(OwnerOf(row.Entry));
        opened.Clear();
        rows = null;
        Changed?.Invoke();
    }

    // ---- installing and opening ----

    /// <summary>Opens a sealed package with the account key; throws when there is no key or the package will not open.</summary>
    private static (OpenedSealedPackage Package, int KeyVersion) Unseal(byte[] package)
    {
        // There is no install without the account key.
        var key = ModuleKeyStore.Current.Get()
            ?? throw new SealedPackageException("Sign in to selbevex central first: store modules open with your account key.");
        var sealedPackage = SealedPackage.Open(package, key.Key, key.SigningPublicKey, SealingCrypto.Platform);
        // A listen grant opens fine but is refused here.
        if (sealedPackage.Header.Grant.IsListen)
            throw new SealedPackageException("That package is a listen grant for one song, not an install.");
        return (sealedPackage, key.KeyVersion);
    }

    private InstalledModuleEntry Add(byte[] package, OpenedSealedPackage sealedPackage, int keyVersion)
    {
        var header = sealedPackage.Header;
        var entry = InstalledModuleEntry.FromHeader(header, DateTimeOffset.UtcNow, package.LongLength);
        if (header.IsContentPack)
        {
            // The installs of content packs are made on first use, and making them hooks up their installer.
            _ = InstalledContentPacks.Current;
            var installer = ContentPackInstaller
                ?? throw new InvalidOperationException("Content packs cannot be installed here.");
            // The content pack is installed before the package file and row are written. If the
            // installer throws, nothing is recorded.
            installer(header.Name + ".zip", sealedPackage.Bundle, header.Flc);
        }

        Directory.CreateDirectory(folder);
        var row = new Row { Entry = entry, KeyVersion = keyVersion, File = FileName(entry.Flc) };
        // The file is written before the index. Any earlier row with the same store code, in any
        // case, is replaced, and the new row moves to the end.
        File.WriteAllBytes(PathOf(row), package);
        Rows.RemoveAll(r => string.Equals(r.Entry.Flc, entry.Flc, StringComparison.OrdinalIgnoreCase));
        Rows.Add(row);
        Persist();

        // Installing again lifts the removed-on-purpose mark. The store is written only when a
        // mark was there.
        var removed = RemovedOnPurpose();
        if (removed.Remove(entry.Flc)) DesktopStore.Set(RemovedKey, string.Join(",", removed));

        // Content packs are never registered, so they never enter opened. NeedsPreparing and
        // PrepareAsync skip them for that reason.
        if (!header.IsContentPack) Register(entry, sealedPackage);
        Console.WriteLine($"[modules] installed {entry.Name} ({entry.Flc}) v{entry.LatestCompatible} by {entry.AuthorName}");
        Changed?.Invoke();
        return entry;
    }

    /// <summary>Holds an opened package and seeds what it carries.</summary>
    private OpenedModule Register(InstalledModuleEntry entry, OpenedSealedPackage sealedPackage)
    {
        var header = sealedPackage.Header;
        var bundle = SealedBundle.Read(sealedPackage.Bundle);
        var byVersion = new Dictionary<int, IReadOnlyList<ModuleDefinition>>();
        foreach (var version in bundle.Versions)
        {
            // Bundle versions the header does not list are skipped and get no definitions.
            if (header.FindVersion(version.N) is null) continue;
            var published = entry.ToRef(version.N);
            foreach (var definition in version.Definitions)
            {
                // Each definition is stamped with the reference it was published as.
                definition.Origin ??= new ModuleOrigin();
                definition.Origin.PublishedAs = published;
            }
            byVersion[version.N] = version.Definitions;
        }
        var module = new OpenedModule(entry, header, bundle, byVersion);
        opened[entry.Flc] = module;
        Seed(module);
        return module;
    }

    /// <summary>Seeds a module's definitions, and its newest version's panel and images; a preset pack's presets.</summary>
    private static void Seed(OpenedModule module)
    {
        var entry = module.Entry;
        string owner = OwnerOf(entry);
        // Clearing first means that opening the package again does not seed everything twice.
        PackageSeeds.Clear(owner);
        // The newest version is the latest compatible one, or the bundle's last version, or null
        // when the bundle has none.
        var newest = module.Bundle.FindVersion(entry.LatestCompatible)
            ?? (module.Bundle.Versions.Count > 0 ? module.Bundle.Versions[^1] : null);
        if (entry.IsPresetPack)
        {
            foreach (var preset in newest?.Presets ?? [])
                PackageSeeds.Presets.Add(owner, preset);
            PackageSeeds.NotifyChanged(owner);
            return;
        }
        // Definitions are seeded from every version. The panel, images and presets come only from
        // the newest.
        foreach (var definitions in module.DefinitionsByVersion.Values)
            foreach (var definition in definitions)
                PackageSeeds.Definitions.Add(owner, definition);
        if (newest != null)
        {
            if (newest.Layout is not null) PackageSeeds.Layouts.Add(owner, newest.Layout);
            foreach (var image in newest.Images)
                if (module.Bundle.Asset(image.Sha256) is { } bytes)
                    PackageSeeds.Images.Add(owner, new PackageImage { Id = image.Id, Name = image.Name, Bytes = bytes });
            foreach (var preset in newest.Presets)
                PackageSeeds.Presets.Add(owner, preset);
        }
        PackageSeeds.NotifyChanged(owner);
    }

    /// <summary>The owner an installed package's seeds are filed under: its store code, which preset grouping reads back.</summary>
    private static string OwnerOf(InstalledModuleEntry entry) => entry.Flc.ToUpperInvariant();

    // ---- the index ----

    private Row? RowOf(string? flc)
        => string.IsNullOrWhiteSpace(flc) ? null : Rows.Find(r => string.Equals(r.Entry.Flc, flc, StringComparison.OrdinalIgnoreCase));

    private string PathOf(Row row) => Path.Combine(folder, row.File);

    private static string FileName(string flc)
    {
        // Characters a file name cannot hold become '_', and the result is upper-cased. For
        // example, "ab/c" becomes "AB_C.ezmod".
        foreach (var c in Path.GetInvalidFileNameChars()) flc = flc.Replace(c, '_');
        return flc.ToUpperInvariant() + ".ezmod";
    }

    /// <summary>
    /// Blank entries are dropped, and codes are matched without regard to case.
    /// </summary>
    private static HashSet<string> RemovedOnPurpose()
        => new((DesktopStore.Get(RemovedKey) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);

    private List<Row> Rows
    {
        get
        {
            // If the read threw for a reason other than bad JSON, rows stays null and a throwaway
            // list is returned. The next access retries, and Persist refuses to write. If the JSON
            // was bad, the empty list stands and later replaces that file.
            if (rows != null) return rows;
            rows = new List<Row>();
            string file = Path.Combine(folder, IndexFile);
            try
            {
                if (File.Exists(file)) rows = JsonSerializer.Deserialize<List<Row>>(File.ReadAllText(file), Json) ?? rows;
            }
            catch (Exception ex) when (ex is not JsonException)
            {
                Console.WriteLine("[modules] the installed list did not read: " + ex.Message);
                rows = null;
                return new List<Row>();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[modules] the installed list did not read: " + ex.Message);
            }
            return rows;
        }
    }

    private void Persist()
    {
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, IndexFile);
        // A list that failed to read is never written, so it is not replaced by only the rows
        // added this session.
        if (rows == null) throw new IOException("The installed module list did not read, so it was not written.");
        // The list is written to a temp file and then moved into place, so a write cut short
        // leaves the old list.
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(rows, Json));
        File.Move(file + ".tmp", file, overwrite: true);
    }
}
