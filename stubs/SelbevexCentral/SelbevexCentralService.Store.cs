// Stand-in for: selbevex central's store (catalogue, purchases, licences, downloads, reviews) and its publishing
// of modules, preset packs, content packs and loop packs. See SelbevexCentralService.cs.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selbevex.Core;
using Selbevex.Legacy.Audio;

namespace Selbevex.Services.Providers.SelbevexCentral;

public sealed partial class SelbevexCentralService : IPackStore
{
    // ---- packs: the catalogue and licences -----------------------------------------------------------

    /// <summary>The legacy product central sells to a signed-in account beside what accounts publish: the one whose demo ships.</summary>
    private static readonly PackProduct[] LegacyProducts =
        [new() { Id = new("0ff733a5-10ba-4542-a28d-d598edb7078c"), Name = "selbevex 2.0", FourLetterCode = "SBTW", CreatorName = "selbevex" }];

    /// <summary>The store's packs: the legacy product (signed in) and the loop packs every account published (nothing else is stood in for).</summary>
    public Task<IReadOnlyList<PackProduct>> GetProductsAsync(CancellationToken cancellationToken)
    {
        var state = Load();
        IReadOnlyList<PackProduct> products = (Me is null ? Array.Empty<PackProduct>() : LegacyProducts).Concat(state.LoopPacks.Select(pack => new PackProduct
        {
            Id = pack.ProductId,
            Name = pack.Name,
            FourLetterCode = pack.Flc,
            CreatorName = NameOf(state, pack.OwnerId),
            Pitch = pack.Description,
            Price = PriceLabel(pack.Price),
            Licensed = false,
        })).ToList();
        return Task.FromResult(products);
    }

    public Task<IReadOnlyList<PackProduct>> GetProductsAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
        => GetProductsAsync(cancellationToken);

    /// <summary>The packs the account holds a licence for: none, since nothing can be bought here.</summary>
    public Task<IReadOnlyList<PackProduct>> GetLicensedPacksAsync(CancellationToken cancellationToken = default)
    {
        RequireAccount();
        return Task.FromResult<IReadOnlyList<PackProduct>>([]);
    }

    public Task<IReadOnlyList<PackProduct>> GetLicensedProductsAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
        => GetLicensedPacksAsync(cancellationToken);

    /// <summary>Whether a licensed pack's bytes are stored on this computer.</summary>
    public bool HasCachedPack(Guid productId) => File.Exists(CachedPackPath(productId));

    /// <summary>The checksum of the stored copy of a pack; null when none is stored.</summary>
    public string? CachedPackChecksum(Guid productId)
    {
        var path = CachedPackPath(productId);
        return File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant() : null;
    }

    /// <summary>The checksum of a licensed pack's current bytes: none, as no pack is licensed here.</summary>
    public Task<string?> GetPackChecksumAsync(Guid productId, CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);

    /// <summary>Drops the stored copy of a pack, so it is fetched again.</summary>
    public void InvalidatePack(Guid productId)
    {
        var path = CachedPackPath(productId);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>Downloads a licensed pack: refused, with the reason in <see cref="ServiceBase.LastError"/>, as nothing is licensed here.</summary>
    public Task<byte[]?> DownloadPackAsync(Guid productId, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        LastError = "You hold no licence for that pack. " + NoPurchases;
        return Task.FromResult<byte[]?>(null);
    }

    private string CachedPackPath(Guid productId)
        => StateFolder() is { } folder ? Path.Combine(folder, "packs", productId.ToString("N") + ".pack") : "";

    // ---- studio loop packs --------------------------------------------------------------------------

    /// <summary>The studio loop packs in the store: the ones every account published.</summary>
    public Task<IReadOnlyList<LoopPackProduct>> GetLoopPacksAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<LoopPackProduct>>(Load().LoopPacks.Select(p => new LoopPackProduct
        {
            Flc = p.Flc,
            ProductId = p.ProductId,
            Name = p.Name,
            Price = p.Price,
            Loops = p.Loops,
            Bpm = p.Bpm,
            Groups = p.Groups,
            ServesLegacy = p.ServesLegacy,
            Validated = true,
        }).ToList());

    /// <summary>A studio loop pack's file. A free pack is handed over; a paid one is refused, as nothing can be bought here.</summary>
    public Task<byte[]> DownloadLoopPackAsync(string flc, CancellationToken cancellationToken = default)
    {
        var pack = Load().LoopPacks.Find(p => SameFlc(p.Flc, flc))
                   ?? throw new ModuleStoreRefusedException("selbevex central has no loop pack " + flc + ".");
        if (pack.Price > 0) throw new ModuleStoreRefusedException("\"" + pack.Name + "\" is not free. " + NoPurchases);
        return File.ReadAllBytesAsync(PathIn("looppacks", pack.Flc + ".ezlp"), cancellationToken);
    }

    /// <summary>
    /// Publishes a studio loop pack (.ezlp), with its legacy twin (table of contents and checksum) when there is
    /// one. A pack already published under the same pack id becomes a new version of it.
    /// </summary>
    public Task<LoopPackOutcome> UploadLoopPackAsync(byte[] ezlp, string fileName, decimal price, byte[]? toc, byte[]? checksum,
        string name, string description, CancellationToken cancellationToken = default)
    {
        if (Me is not { } me) return Task.FromResult(new LoopPackOutcome(false, null, false, "Sign in to selbevex central first."));
        LoopPackContents contents;
        try
        {
            contents = LoopPackFile.Read(ezlp);
        }
        catch (Exception e) when (e is InvalidDataException or JsonException or IOException)
        {
            return Task.FromResult(new LoopPackOutcome(false, null, false, "That is not a loop pack: " + Describe(e)));
        }
        var manifest = contents.Manifest;
        bool dual = toc is { Length: > 0 };
        var stored = Update(s =>
        {
            // A studio pack's product is the pack itself: its id is the pack's own, as installs know it by.
            var pack = s.LoopPacks.Find(p => p.ProductId == manifest.Id && manifest.Id != Guid.Empty);
            if (pack is not null && pack.OwnerId != me.Id)
                return null;
            if (pack is null)
            {
                pack = new StoredLoopPack { Flc = NewFlc(s, name), ProductId = manifest.Id != Guid.Empty ? manifest.Id : Guid.NewGuid(), OwnerId = me.Id };
                s.LoopPacks.Add(pack);
            }
            pack.Name = string.IsNullOrWhiteSpace(name) ? manifest.Name : name.Trim();
            pack.Description = description ?? "";
            pack.Price = Math.Max(0, price);
            pack.Loops = manifest.Loops.Count(l => !l.Tombstone);
            pack.Bpm = manifest.Bpm;
            pack.Groups = string.Join(",", manifest.Groups.Select(g => g.Type));
            pack.ServesLegacy = dual;
            pack.Version++;
            return pack;
        });
        if (stored is null) return Task.FromResult(new LoopPackOutcome(false, null, false, "Another account published that loop pack."));
        File.WriteAllBytes(PathIn("looppacks", stored.Flc + ".ezlp"), ezlp);
        if (dual)
        {
            File.WriteAllBytes(PathIn("looppacks", stored.Flc + ".legacy-toc"), toc!);
            if (checksum is { Length: > 0 }) File.WriteAllBytes(PathIn("looppacks", stored.Flc + ".legacy-checksum"), checksum);
        }
        return Task.FromResult(new LoopPackOutcome(true, stored.Flc, dual, null));
    }

    // ---- content packs ------------------------------------------------------------------------------

    /// <summary>The content packs this account published, drafts included.</summary>
    public Task<IReadOnlyList<ContentPackProduct>> GetMyContentPacksAsync(CancellationToken cancellationToken = default)
    {
        var me = RequireAccount().Id;
        return Task.FromResult<IReadOnlyList<ContentPackProduct>>(Load().ContentPacks.Where(p => p.OwnerId == me).Select(p => new ContentPackProduct
        {
            Flc = p.Flc,
            PackId = p.PackId,
            Name = p.Name,
            CurrentVersion = p.Version,
            Status = p.Published ? "published" : "draft",
        }).ToList());
    }

    /// <summary>
    /// Uploads a content pack (a zip with manifest.json): a new draft product, or a new version of
    /// <paramref name="flc"/>. A version that drops items songs may use is taken with a warning.
    /// </summary>
    public Task<ContentPackOutcome> UploadContentPackAsync(byte[] zip, string fileName, decimal price, string? changelog, string? flc,
        string name, string description, CancellationToken cancellationToken = default)
    {
        if (Me is not { } me) return Task.FromResult(new ContentPackOutcome(false, null, "Sign in to selbevex central first."));
        ContentPackManifest? manifest;
        try
        {
            manifest = ReadContentManifest(zip);
        }
        catch (Exception e) when (e is InvalidDataException or JsonException or IOException)
        {
            return Task.FromResult(new ContentPackOutcome(false, null, "That is not a content pack: " + Describe(e)));
        }
        var itemIds = manifest?.Items.Select(i => i.Id.ToString()).ToList() ?? [];
        StoredContentPack? existing = flc is null ? null : Load().ContentPacks.Find(p => SameFlc(p.Flc, flc) && p.OwnerId == me.Id);
        if (flc is not null && existing is null)
            return Task.FromResult(new ContentPackOutcome(false, flc, "You have no content pack " + flc + " to add a version to."));
        var dropped = existing?.ItemIds.Except(itemIds).Count() ?? 0;
        var stored = Update(s =>
        {
            var pack = existing is null ? null : s.ContentPacks.Find(p => SameFlc(p.Flc, existing.Flc));
            if (pack is null)
            {
                pack = new StoredContentPack { Flc = NewFlc(s, name), PackId = manifest?.Id ?? Guid.Empty, OwnerId = me.Id };
                s.ContentPacks.Add(pack);
            }
            pack.Name = string.IsNullOrWhiteSpace(name) ? manifest?.Name ?? fileName : name.Trim();
            pack.Description = description ?? "";
            pack.Price = Math.Max(0, price);
            pack.ItemIds = itemIds;
            pack.Version++;
            pack.Changelog = changelog ?? "";
            return pack;
        });
        File.WriteAllBytes(PathIn("contentpacks", stored.Flc, "v" + stored.Version + ".zip"), zip);
        return Task.FromResult(new ContentPackOutcome(true, stored.Flc, null, stored.Version, dropped == 0,
            dropped == 0 ? null : dropped + (dropped == 1 ? " item" : " items") + " of the last version are gone; songs that use them lose them."));
    }

    /// <summary>Changes a content pack's listing: its name, description and price.</summary>
    public Task<ContentPackOutcome> UpdateContentPackAsync(string flc, string name, string description, decimal price,
        CancellationToken cancellationToken = default)
    {
        var me = RequireAccount().Id;
        bool found = Update(s =>
        {
            var pack = s.ContentPacks.Find(p => SameFlc(p.Flc, flc) && p.OwnerId == me);
            if (pack is null) return false;
            if (!string.IsNullOrWhiteSpace(name)) pack.Name = name.Trim();
            pack.Description = description ?? "";
            pack.Price = Math.Max(0, price);
            return true;
        });
        return Task.FromResult(found ? new ContentPackOutcome(true, flc, null)
            : new ContentPackOutcome(false, flc, "You have no content pack " + flc + "."));
    }

    /// <summary>Lists a content pack in the store.</summary>
    public Task<ContentPackOutcome> PublishContentPackAsync(string flc, CancellationToken cancellationToken = default)
    {
        if (Me is not { } me) return Task.FromResult(new ContentPackOutcome(false, flc, "Sign in to selbevex central first."));
        var pack = Update(s =>
        {
            var found = s.ContentPacks.Find(p => SameFlc(p.Flc, flc) && p.OwnerId == me.Id);
            if (found is not null) found.Published = true;
            return found;
        });
        return Task.FromResult(pack is null
            ? new ContentPackOutcome(false, flc, "You have no content pack " + flc + ".")
            : new ContentPackOutcome(true, pack.Flc, null, pack.Version));
    }

    private static ContentPackManifest? ReadContentManifest(byte[] zip)
    {
        using var archive = new ZipArchive(new MemoryStream(zip, writable: false), ZipArchiveMode.Read);
        var entry = archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, "manifest.json", StringComparison.OrdinalIgnoreCase));
        if (entry is null) return null;
        using var stream = entry.Open();
        return JsonSerializer.Deserialize<ContentPackManifest>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    // ---- preset packs -------------------------------------------------------------------------------

    /// <summary>The preset packs listed in the store.</summary>
    public Task<IReadOnlyList<PresetPackProduct>> GetPresetPacksAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<PresetPackProduct>>(Load().PresetPacks.Where(p => p.Published).Select(ToProduct).ToList());

    /// <summary>The listed preset packs for one module (its type id).</summary>
    public async Task<IReadOnlyList<PresetPackProduct>> GetPresetPacksAsync(string targetTypeId, CancellationToken cancellationToken = default)
        => (await GetPresetPacksAsync(cancellationToken).ConfigureAwait(false))
            .Where(p => string.Equals(p.TargetTypeId, targetTypeId, StringComparison.Ordinal)).ToList();

    /// <summary>One of this account's preset packs, drafts included; null when it has none by that code.</summary>
    public Task<PresetPackProduct?> GetPresetPackAsync(string flc, CancellationToken cancellationToken = default)
        => Task.FromResult(Load().PresetPacks.Find(p => SameFlc(p.Flc, flc) && p.OwnerId == Me?.Id) is { } pack ? ToProduct(pack) : null);

    /// <summary>
    /// Uploads a preset pack (a module bundle of presets): a new draft, or a new version of <paramref name="flc"/>
    /// for the same module. A version sent with price 0 keeps the listing's price.
    /// </summary>
    public Task<PublishOutcome> UploadPresetPackAsync(byte[] bundle, string fileName, decimal price, string? changelog,
        string? flc = null, CancellationToken cancellationToken = default)
    {
        if (Me is not { } me) return Task.FromResult(new PublishOutcome(false, flc, "Sign in to selbevex central first."));
        ModuleBundleContent content;
        try
        {
            content = ModuleBundle.Read(bundle);
        }
        catch (Exception e) when (e is InvalidDataException or JsonException or IOException)
        {
            return Task.FromResult(new PublishOutcome(false, flc, "That is not a preset pack: " + Describe(e)));
        }
        var target = content.Manifest.TargetTypeId ?? "";
        var existing = flc is null ? null : Load().PresetPacks.Find(p => SameFlc(p.Flc, flc) && p.OwnerId == me.Id);
        if (flc is not null && existing is null)
            return Task.FromResult(new PublishOutcome(false, flc, "You have no preset pack " + flc + " to add a version to."));
        if (existing is not null && !string.Equals(existing.TargetTypeId, target, StringComparison.Ordinal))
            return Task.FromResult(new PublishOutcome(false, flc, existing.Name + " is for " + existing.TargetName + "; these presets are for another module."));
        var stored = Update(s =>
        {
            var pack = existing is null ? null : s.PresetPacks.Find(p => SameFlc(p.Flc, existing.Flc));
            if (pack is null)
            {
                var name = string.IsNullOrWhiteSpace(content.Manifest.Name) ? Path.GetFileNameWithoutExtension(fileName) : content.Manifest.Name;
                pack = new StoredPresetPack { Flc = NewFlc(s, name), Name = name, Price = Math.Max(0, price), OwnerId = me.Id };
                s.PresetPacks.Add(pack);
            }
            else if (price > 0) pack.Price = price;
            pack.Description = content.Manifest.Description;
            pack.TargetTypeId = target;
            pack.TargetName = content.Manifest.TargetName ?? "";
            pack.PresetCount = content.Presets.Count;
            pack.Version++;
            pack.Changelog = changelog ?? "";
            return pack;
        });
        File.WriteAllBytes(PathIn("presetpacks", stored.Flc, "v" + stored.Version + ModuleBundle.Extension), bundle);
        return Task.FromResult(new PublishOutcome(true, stored.Flc, null));
    }

    /// <summary>Stores a preset pack's preview audio.</summary>
    public Task<PublishOutcome> UploadPresetPackPreviewAsync(string flc, byte[] audio, string fileName, string mime,
        CancellationToken cancellationToken = default)
        => Task.FromResult(StoreExtra(s => s.PresetPacks.Exists(p => SameFlc(p.Flc, flc) && p.OwnerId == Me?.Id), flc, "preset pack", "previews", audio, fileName));

    /// <summary>Stores a preset pack's art.</summary>
    public Task<PublishOutcome> SetPresetPackArtAsync(string flc, byte[] art, string fileName, CancellationToken cancellationToken = default)
        => Task.FromResult(StoreExtra(s => s.PresetPacks.Exists(p => SameFlc(p.Flc, flc) && p.OwnerId == Me?.Id), flc, "preset pack", "art", art, fileName));

    /// <summary>Lists a preset pack in the store.</summary>
    public Task<PublishOutcome> PublishPresetPackAsync(string flc, CancellationToken cancellationToken = default)
    {
        if (Me is not { } me) return Task.FromResult(new PublishOutcome(false, flc, "Sign in to selbevex central first."));
        bool found = Update(s =>
        {
            var pack = s.PresetPacks.Find(p => SameFlc(p.Flc, flc) && p.OwnerId == me.Id);
            if (pack is not null) pack.Published = true;
            return pack is not null;
        });
        return Task.FromResult(found ? new PublishOutcome(true, flc, null) : new PublishOutcome(false, flc, "You have no preset pack " + flc + "."));
    }

    private PresetPackProduct ToProduct(StoredPresetPack pack) => new()
    {
        Flc = pack.Flc,
        Name = pack.Name,
        AuthorName = NameOf(Load(), pack.OwnerId),
        Description = pack.Description,
        TargetTypeId = pack.TargetTypeId,
        TargetName = pack.TargetName,
        PresetCount = pack.PresetCount,
        CurrentVersion = pack.Version,
        Price = pack.Price,
        PriceLabel = PriceLabel(pack.Price),
        Owned = false,
    };

    // ---- modules ------------------------------------------------------------------------------------

    /// <summary>The modules this account published, listed or not.</summary>
    public Task<IReadOnlyList<ModuleProduct>> GetMyModulesAsync(CancellationToken cancellationToken = default)
    {
        var me = RequireAccount().Id;
        return Task.FromResult<IReadOnlyList<ModuleProduct>>(Load().Modules.Where(m => m.OwnerId == me).Select(m => new ModuleProduct
        {
            Flc = m.Flc,
            ModuleId = m.ModuleId.ToString("N"),
            Name = m.Name,
            CurrentVersion = m.Version,
            Listed = m.Listed,
        }).ToList());
    }

    /// <summary>
    /// Creates a module product from its bundle, art and listing (JSON: name, description, category, price),
    /// unlisted until <see cref="SetModuleListedAsync"/>. Refused when the module is on the store already.
    /// </summary>
    public Task<ModuleProduct> CreateModuleAsync(byte[] bundle, string fileName, byte[]? art, string payloadJson,
        CancellationToken cancellationToken = default)
    {
        var account = Me ?? throw new ModuleStoreRefusedException("Sign in to selbevex central first.");
        var manifest = ReadBundle(bundle).Manifest;
        if (Load().Modules.Find(m => m.ModuleId == manifest.ModuleId && manifest.ModuleId != Guid.Empty) is { } already)
            throw new ModuleStoreRefusedException("This module is on the store already, as " + already.Flc + ". Publish a new version of it instead.");
        var stored = Update(s =>
        {
            var module = new StoredModule
            {
                ModuleId = manifest.ModuleId,
                Name = manifest.Name,
                Kind = manifest.Kind,
                Description = manifest.Description,
                Category = manifest.Category,
                MaxVoices = manifest.MaxVoices,
                Version = 1,
                Versions = [new() { N = 1, PublishedAt = DateTimeOffset.UtcNow }],
                OwnerId = account.Id,
            };
            ApplyListing(module, payloadJson);
            module.Flc = NewFlc(s, module.Name);
            s.Modules.Add(module);
            return module;
        });
        File.WriteAllBytes(PathIn("modules", stored.Flc, "v1" + ModuleBundle.Extension), bundle);
        if (art is { Length: > 0 }) File.WriteAllBytes(PathIn("modules", stored.Flc, "art.png"), art);
        HostEnvironment?.Log($"[central] {account.Name} published {stored.Name} as {stored.Flc}");
        return Task.FromResult(new ModuleProduct { Flc = stored.Flc, ModuleId = stored.ModuleId.ToString("N"), Name = stored.Name, CurrentVersion = 1 });
    }

    /// <summary>
    /// Checks (and unless <paramref name="checkOnly"/>, stores) a new version of a module: what changed from the
    /// last version that songs rely on. A module that changes kind breaks them.
    /// </summary>
    public Task<VersionOutcome> UploadVersionAsync(string flc, byte[] bundle, string fileName, string? changelog, bool checkOnly,
        CancellationToken cancellationToken = default)
    {
        var me = RequireAccount().Id;
        var module = Load().Modules.Find(m => SameFlc(m.Flc, flc) && m.OwnerId == me)
                     ?? throw new ModuleStoreRefusedException("You have no module " + flc + " on the store.");
        var manifest = ReadBundle(bundle).Manifest;
        if (manifest.ModuleId != module.ModuleId && manifest.ModuleId != Guid.Empty)
            throw new ModuleStoreRefusedException("That is a different module from " + module.Name + " (" + module.Flc + ").");
        var diff = new List<string>();
        if (!string.Equals(manifest.Kind, module.Kind, StringComparison.OrdinalIgnoreCase))
            diff.Add($"It was an {module.Kind}; this version is an {manifest.Kind}.");
        if (manifest.MaxVoices != module.MaxVoices)
            diff.Add($"Its voices change from {module.MaxVoices} to {manifest.MaxVoices}.");
        var warnings = new List<string>();
        if (string.IsNullOrWhiteSpace(changelog)) warnings.Add("There is no changelog: say what changed for the people who have it.");
        int version = module.Version + 1;
        var outcome = new VersionOutcome
        {
            Version = version,
            CompatibleWithPrevious = string.Equals(manifest.Kind, module.Kind, StringComparison.OrdinalIgnoreCase),
            Diff = diff,
            Warnings = warnings,
        };
        if (checkOnly) return Task.FromResult(outcome);
        Update(s =>
        {
            var stored = s.Modules.Find(m => SameFlc(m.Flc, flc))!;
            stored.Version = version;
            stored.Kind = manifest.Kind;
            stored.MaxVoices = manifest.MaxVoices;
            stored.Versions.Add(new SealedHeaderVersion { N = version, Changelog = changelog ?? "", Compatible = outcome.CompatibleWithPrevious, PublishedAt = DateTimeOffset.UtcNow });
        });
        File.WriteAllBytes(PathIn("modules", module.Flc, "v" + version + ModuleBundle.Extension), bundle);
        return Task.FromResult(outcome);
    }

    /// <summary>Changes a module's listing (JSON: name, description, category, price).</summary>
    public Task UpdateModuleAsync(string flc, string payloadJson, CancellationToken cancellationToken = default)
    {
        var me = RequireAccount().Id;
        Update(s => ApplyListing(FindModule(s, flc, me), payloadJson));
        return Task.CompletedTask;
    }

    /// <summary>Shows or hides a module in the store.</summary>
    public Task SetModuleListedAsync(string flc, bool listed, CancellationToken cancellationToken = default)
    {
        var me = RequireAccount().Id;
        Update(s => FindModule(s, flc, me).Listed = listed);
        return Task.CompletedTask;
    }

    /// <summary>Puts fields of a listing (name, description) for the module with the id.</summary>
    public Task PutListingAssetAsync(string kind, Guid moduleId, JsonObject properties, CancellationToken cancellationToken = default)
    {
        var me = RequireAccount().Id;
        if (!string.Equals(kind, "module", StringComparison.OrdinalIgnoreCase))
            throw new ModuleStoreRefusedException("selbevex central has no listings of kind \"" + kind + "\".");
        Update(s =>
        {
            var module = s.Modules.Find(m => m.ModuleId == moduleId && m.OwnerId == me)
                         ?? throw new ModuleStoreRefusedException("You have no module with the id " + moduleId + " on the store.");
            ApplyListing(module, properties.ToJsonString());
        });
        return Task.CompletedTask;
    }

    /// <summary>Stores a module's art.</summary>
    public Task UploadArtAsync(string flc, byte[] art, string fileName, CancellationToken cancellationToken = default)
        => ThrowUnlessOk(StoreExtra(s => s.Modules.Exists(m => SameFlc(m.Flc, flc) && m.OwnerId == Me?.Id), flc, "module", "art", art, fileName));

    /// <summary>Stores a module's preview audio.</summary>
    public Task UploadPreviewAsync(string flc, byte[] audio, string fileName, string mime, CancellationToken cancellationToken = default)
        => ThrowUnlessOk(StoreExtra(s => s.Modules.Exists(m => SameFlc(m.Flc, flc) && m.OwnerId == Me?.Id), flc, "module", "previews", audio, fileName));

    /// <summary>A product's preview, decoded; null (with the reason in LastError) when it has none.</summary>
    public async Task<WaveAudio?> GetModulePreviewAsync(string flc, string? demoUrl, CancellationToken cancellationToken = default)
    {
        var file = StateFolder() is { } folder && Directory.Exists(Path.Combine(folder, "previews"))
            ? Directory.EnumerateFiles(Path.Combine(folder, "previews"), Safe(flc) + ".*").FirstOrDefault()
            : null;
        if (file is null)
        {
            LastError = "No preview for " + flc + " is kept on this computer.";
            return null;
        }
        var decoded = ExternalAudioDecoder.Decode(await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false), file);
        if (decoded is null)
        {
            LastError = "The preview of " + flc + " is not audio this program reads.";
            return null;
        }
        return new WaveAudio { Left = decoded.Left, Right = decoded.Right, SampleRate = decoded.SampleRate };
    }

    /// <summary>
    /// Downloads a product's package, sealed to the account key. A free content pack or listed module is handed over,
    /// as the store gives a free item to whoever claims it: a module with every version it published (the header
    /// lists each one's changelog, compatibility and permissions; the bundle holds each one's content). Anything
    /// else is refused, as nothing is licensed here.
    /// </summary>
    public Task<byte[]> DownloadModuleAsync(string flc, int version, CancellationToken cancellationToken = default)
    {
        var me = RequireAccount();
        var state = Load();
        if (state.Modules.Find(m => m.Listed && m.Price <= 0 && SameFlc(m.Flc, flc)) is { } module)
            return Task.FromResult(SealModule(state, module, Convert.FromBase64String(me.Key)));
        var pack = state.ContentPacks.Find(p => p.Published && SameFlc(p.Flc, flc));
        if (pack is null || pack.Price > 0) throw new ModuleStoreRefusedException("You hold no licence for " + flc + ". " + NoPurchases);
        var zip = File.ReadAllBytes(PathIn("contentpacks", pack.Flc, "v" + pack.Version + ".zip"));
        var header = new SealedHeader
        {
            ProductId = pack.PackId, Flc = pack.Flc, ModuleId = pack.PackId, Name = pack.Name, AuthorName = NameOf(state, pack.OwnerId),
            IsContentPack = true, BundleSha256 = Convert.ToHexString(SHA256.HashData(zip)),
            Versions = [new SealedHeaderVersion { N = pack.Version, Changelog = pack.Changelog, PublishedAt = DateTimeOffset.UtcNow }],
        };
        return Task.FromResult(Seal(state, header, zip, Convert.FromBase64String(me.Key)));
    }

    /// <summary>The JSON a sealed bundle's index is written in: as the program's pack files are (enums by name, nulls left out).</summary>
    private static readonly JsonSerializerOptions BundleJson = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>A module's package: each stored version's bundle as one version of the sealed bundle, its images as assets.</summary>
    private byte[] SealModule(CentralState state, StoredModule module, byte[] key)
    {
        var published = new List<SealedHeaderVersion>();
        var versions = new List<SealedBundleVersion>();
        var assets = new Dictionary<string, byte[]>();
        for (int n = 1; n <= module.Version; n++)
        {
            var content = ReadBundle(File.ReadAllBytes(PathIn("modules", module.Flc, "v" + n + ModuleBundle.Extension)));
            var header = module.Versions.Find(v => v.N == n) ?? new SealedHeaderVersion { N = n };
            header.Permissions = content.Manifest.Permissions;
            published.Add(header);
            var images = content.Images.Select(i => new BundleImage { Id = i.Id, Name = i.Name, Sha256 = Convert.ToHexString(SHA256.HashData(i.Bytes)).ToLowerInvariant() }).ToList();
            foreach (var (image, bytes) in images.Zip(content.Images.Select(i => i.Bytes))) assets[image.Sha256] = bytes;
            versions.Add(new SealedBundleVersion
            {
                N = n, Definitions = [content.Definition, .. content.Nested], Presets = content.Presets, Art = content.Art, Layout = content.Layout,
                Images = images,
                ManifestJson = JsonSerializer.Serialize(content.Manifest, BundleJson),
            });
        }
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var index = zip.CreateEntry(SealedBundle.IndexEntry).Open())
                JsonSerializer.Serialize(index, new { versions[^1].ManifestJson, Versions = versions }, BundleJson);
            foreach (var (sha, bytes) in assets)
                using (var asset = zip.CreateEntry(SealedBundle.AssetFolder + sha).Open()) asset.Write(bytes);
        }
        var bundle = buffer.ToArray();
        return Seal(state, new SealedHeader
        {
            ProductId = module.ModuleId, Flc = module.Flc, ModuleId = module.ModuleId, Name = module.Name, AuthorName = NameOf(state, module.OwnerId),
            Category = module.Category, Kind = Enum.TryParse<ChainDeviceKind>(module.Kind, true, out var kind) ? kind : default,
            BundleSha256 = Convert.ToHexString(SHA256.HashData(bundle)), Versions = published,
        }, bundle, key);
    }

    /// <summary>The store's catalogue: every account's listed modules, and their published preset and content packs.</summary>
    public Task<IReadOnlyList<ModuleProductInfo>> GetModuleCatalogueAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        var state = Load();
        ModuleProductInfo Row(string owner, string flc, string name, decimal price, int version, ModuleProductDetails product,
            bool isContentPack = false, PresetPackFacts? presetPack = null) => new()
        {
            Flc = flc, Name = name, Author = new ModuleAuthor(NameOf(state, owner)), Price = price, Versions = new ModuleVersions(version),
            Product = product, IsContentPack = isContentPack, PresetPack = presetPack, Rating = RatingOf(state, flc),
        };
        var rows = new List<ModuleProductInfo>();
        rows.AddRange(state.Modules.Where(m => m.Listed).Select(m => Row(m.OwnerId, m.Flc, m.Name, m.Price, m.Version,
            new ModuleProductDetails { Id = m.ModuleId, ModuleId = m.ModuleId, Kind = m.Kind, ProductKind = "module", Description = m.Description })));
        rows.AddRange(state.PresetPacks.Where(p => p.Published).Select(p => Row(p.OwnerId, p.Flc, p.Name, p.Price, p.Version,
            new ModuleProductDetails { ProductKind = "preset-pack", Description = p.Description },
            isContentPack: true, presetPack: new PresetPackFacts(p.PresetCount, p.TargetTypeId))));
        rows.AddRange(state.ContentPacks.Where(p => p.Published).Select(p => Row(p.OwnerId, p.Flc, p.Name, p.Price, p.Version,
            new ModuleProductDetails { Id = p.PackId, ProductKind = "content-pack", Description = p.Description }, isContentPack: true)));
        return Task.FromResult<IReadOnlyList<ModuleProductInfo>>(rows);
    }

    /// <summary>The account's module licences: none, as nothing can be bought here; the refusal when nobody is signed in.</summary>
    public Task<ModuleEntitlements> GetModuleEntitlementsAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
        => Task.FromResult(Me is null
            ? new ModuleEntitlements { Error = new ServiceAuthException("not signed in to selbevex central.").Message }
            : new ModuleEntitlements());

    /// <summary>Every product's ratings, by product code, from the reviews that stand.</summary>
    public Task<IReadOnlyDictionary<string, ModuleRatingRow>> GetModuleRatingsAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        var state = Load();
        var codes = state.Modules.Select(m => m.Flc).Concat(state.PresetPacks.Select(p => p.Flc)).Concat(state.ContentPacks.Select(p => p.Flc));
        IReadOnlyDictionary<string, ModuleRatingRow> ratings = codes.ToDictionary(flc => flc, flc => RatingOf(state, flc), StringComparer.OrdinalIgnoreCase);
        return Task.FromResult(ratings);
    }

    // ---- reviews ------------------------------------------------------------------------------------

    /// <summary>A product's reviews, newest first, and whether the viewer may write one: anyone signed in may, but not of their own work.</summary>
    public Task<ProductReviewPage> GetReviewsAsync(string flc, int take, CancellationToken cancellationToken = default)
    {
        var state = Load();
        var me = Me;
        var reviews = state.Reviews.Where(r => SameFlc(r.Flc, flc)).OrderByDescending(r => r.CreatedOn).ToList();
        var mine = me is null ? null : reviews.Find(r => r.UserId == me.Id);
        var why = me is null ? null : WhyNoReview(state, flc, me.Id);
        return Task.FromResult(new ProductReviewPage
        {
            Rating = RatingOf(state, flc),
            Reviews = reviews.Take(Math.Max(0, take)).Select(r => r.ToReview(NameOf(state, r.UserId))).ToList(),
            Viewer = me is null ? null : new ReviewViewer(why is null, mine is not null, why),
            Mine = mine?.ToReview(me!.Name),
        });
    }

    /// <summary>Posts the viewer's review of a product, or replaces the one they wrote.</summary>
    public Task<ProductReviewOutcome> SaveReviewAsync(string flc, int rating, string title, string body, int? version,
        CancellationToken cancellationToken = default)
    {
        if (Me is not { } me) return Task.FromResult(new ProductReviewOutcome(false, "Sign in to selbevex central first."));
        if (WhyNoReview(Load(), flc, me.Id) is { } why) return Task.FromResult(new ProductReviewOutcome(false, why));
        if (rating is < 1 or > 5) return Task.FromResult(new ProductReviewOutcome(false, "A rating is one to five stars."));
        Update(s =>
        {
            var review = s.Reviews.Find(r => SameFlc(r.Flc, flc) && r.UserId == me.Id);
            if (review is null) s.Reviews.Add(review = new StoredReview { Flc = flc.Trim().ToUpperInvariant(), UserId = me.Id, CreatedOn = DateTime.UtcNow });
            review.Rating = rating;
            review.Title = (title ?? "").Trim();
            review.Body = (body ?? "").Trim();
            review.Version = version;
        });
        return Task.FromResult(new ProductReviewOutcome(true, null));
    }

    /// <summary>Takes the viewer's review of a product down.</summary>
    public Task<ProductReviewOutcome> DeleteReviewAsync(string flc, CancellationToken cancellationToken = default)
    {
        if (Me is not { } me) return Task.FromResult(new ProductReviewOutcome(false, "Sign in to selbevex central first."));
        bool removed = Update(s => s.Reviews.RemoveAll(r => SameFlc(r.Flc, flc) && r.UserId == me.Id) > 0);
        return Task.FromResult(new ProductReviewOutcome(removed, removed ? null : "You have no review of " + flc + " to take down."));
    }

    /// <summary>Why the account may not review the product; null when it may.</summary>
    private static string? WhyNoReview(CentralState state, string flc, string accountId) => OwnerOf(state, flc) switch
    {
        null => "selbevex central knows no product " + flc + ".",
        var owner when owner == accountId => "This is your own work, so it isn't yours to review.",
        _ => null,
    };

    /// <summary>The account that published the product; null when there is no such product.</summary>
    private static string? OwnerOf(CentralState state, string flc)
        => state.Modules.Find(m => SameFlc(m.Flc, flc))?.OwnerId ?? state.PresetPacks.Find(p => SameFlc(p.Flc, flc))?.OwnerId
           ?? state.ContentPacks.Find(p => SameFlc(p.Flc, flc))?.OwnerId ?? state.LoopPacks.Find(p => SameFlc(p.Flc, flc))?.OwnerId;

    /// <summary>A product's rating: the average of the stars of its reviews, and how many there are.</summary>
    private static ModuleRatingRow RatingOf(CentralState state, string flc)
    {
        var stars = state.Reviews.Where(r => SameFlc(r.Flc, flc)).Select(r => r.Rating).ToList();
        return new ModuleRatingRow(flc, stars.Count == 0 ? 0 : stars.Average(), stars.Count);
    }

    private static string NameOf(CentralState state, string accountId) => state.Accounts.Find(a => a.Id == accountId)?.Name ?? "";

    /// <summary>
    /// A sealed package (see <see cref="SealedPackage"/>): the bundle sealed with AES-256-GCM under the account key,
    /// the header as associated data, and everything signed with the stand-in's signing key.
    /// </summary>
    private static byte[] Seal(CentralState state, SealedHeader header, byte[] bundle, byte[] key)
    {
        var headerBytes = JsonSerializer.SerializeToUtf8Bytes(header);
        var nonce = RandomNumberGenerator.GetBytes(SealedPackage.NonceLength);
        var sealedBundle = new byte[bundle.Length];
        var tag = new byte[SealedPackage.TagLength];
        using (var aes = new AesGcm(key, SealedPackage.TagLength)) aes.Encrypt(nonce, bundle, sealedBundle, tag, headerBytes);
        using var package = new MemoryStream();
        package.Write(SealedPackage.Magic);
        package.WriteByte(SealedPackage.FormatVersion);
        package.Write(BitConverter.GetBytes((uint)headerBytes.Length));
        package.Write(headerBytes);
        package.Write(nonce);
        package.Write(tag);
        package.Write(BitConverter.GetBytes((uint)sealedBundle.Length));
        package.Write(sealedBundle);
        using var signer = SigningKey(state);
        package.Write(signer.SignData(package.ToArray(), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        return package.ToArray();
    }

    // ---- helpers ------------------------------------------------------------------------------------

    private static ModuleBundleContent ReadBundle(byte[] bundle)
    {
        try
        {
            return ModuleBundle.Read(bundle);
        }
        catch (Exception e) when (e is InvalidDataException or JsonException or IOException)
        {
            throw new ModuleStoreRefusedException("That is not a module bundle: " + Describe(e));
        }
    }

    private static StoredModule FindModule(CentralState s, string flc, string ownerId)
        => s.Modules.Find(m => SameFlc(m.Flc, flc) && m.OwnerId == ownerId) ?? throw new ModuleStoreRefusedException("You have no module " + flc + " on the store.");

    /// <summary>Takes a listing's fields from JSON (name, description, category, price), leaving out what it doesn't give.</summary>
    private static void ApplyListing(StoredModule module, string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        JsonNode? node;
        try { node = JsonNode.Parse(json); }
        catch (JsonException e) { throw new ModuleStoreRefusedException("The listing is not JSON: " + e.Message); }
        if (node is not JsonObject listing) return;
        foreach (var (key, value) in listing)
        {
            if (value is not JsonValue field) continue;
            switch (key.ToLowerInvariant())
            {
                case "name" when field.TryGetValue(out string? name) && !string.IsNullOrWhiteSpace(name): module.Name = name.Trim(); break;
                case "description" when field.TryGetValue(out string? text): module.Description = text ?? ""; break;
                case "category" when field.TryGetValue(out string? category): module.Category = category ?? ""; break;
                case "price" when field.TryGetValue(out decimal price): module.Price = Math.Max(0, price); break;
                case "price" when field.TryGetValue(out double price): module.Price = Math.Max(0, (decimal)price); break;
            }
        }
    }

    /// <summary>Stores art or a preview of one of this account's products, named by its code.</summary>
    private PublishOutcome StoreExtra(Func<CentralState, bool> owns, string flc, string what, string folder, byte[] bytes, string fileName)
    {
        if (Me is null) return new PublishOutcome(false, flc, "Sign in to selbevex central first.");
        if (!owns(Load())) return new PublishOutcome(false, flc, "You have no " + what + " " + flc + ".");
        if (bytes is not { Length: > 0 }) return new PublishOutcome(false, flc, "There is nothing to upload.");
        var extension = Path.GetExtension(fileName);
        var directory = PathIn(folder);
        Directory.CreateDirectory(directory);
        foreach (var old in Directory.EnumerateFiles(directory, Safe(flc) + ".*")) File.Delete(old);
        File.WriteAllBytes(PathIn(folder, Safe(flc) + (string.IsNullOrEmpty(extension) ? ".bin" : extension.ToLowerInvariant())), bytes);
        return new PublishOutcome(true, flc, null);
    }

    private static Task ThrowUnlessOk(PublishOutcome outcome)
        => outcome.Ok ? Task.CompletedTask : Task.FromException(new ModuleStoreRefusedException(outcome.Error ?? "The store refused it."));

    /// <summary>A new four-letter product code: the name's first letters, then letters of the alphabet, unused by any product.</summary>
    private static string NewFlc(CentralState s, string? name)
    {
        var taken = s.Modules.Select(m => m.Flc).Concat(s.PresetPacks.Select(p => p.Flc))
            .Concat(s.ContentPacks.Select(p => p.Flc)).Concat(s.LoopPacks.Select(p => p.Flc))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var letters = new string((name ?? "").ToUpperInvariant().Where(c => c is >= 'A' and <= 'Z').ToArray());
        var stem = (letters + "XXXX")[..2];
        for (int i = 0; i < 26 * 26; i++)
        {
            var candidate = stem + (char)('A' + i / 26) + (char)('A' + i % 26);
            if (letters.Length >= 4 && i == 0) candidate = letters[..4];
            if (taken.Add(candidate)) return candidate;
        }
        throw new ModuleStoreRefusedException("selbevex central has run out of product codes for \"" + name + "\".");
    }

    private static bool SameFlc(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string Safe(string flc) => new string((flc ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private static string PriceLabel(decimal price)
        => price <= 0 ? "Free" : "Ʃ" + price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    private sealed class StoredModule
    {
        public string Flc { get; set; } = "";
        /// <summary>The account that published it.</summary>
        public string OwnerId { get; set; } = "";
        public Guid ModuleId { get; set; }
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "";
        public int MaxVoices { get; set; }
        public decimal Price { get; set; }
        public int Version { get; set; }
        /// <summary>The versions as published: each one's changelog, compatibility and date.</summary>
        public List<SealedHeaderVersion> Versions { get; set; } = [];
        public bool Listed { get; set; }
    }

    private sealed class StoredPresetPack
    {
        public string Flc { get; set; } = "";
        /// <summary>The account that published it.</summary>
        public string OwnerId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string TargetTypeId { get; set; } = "";
        public string TargetName { get; set; } = "";
        public int PresetCount { get; set; }
        public decimal Price { get; set; }
        public int Version { get; set; }
        public string Changelog { get; set; } = "";
        public bool Published { get; set; }
    }

    private sealed class StoredContentPack
    {
        public string Flc { get; set; } = "";
        /// <summary>The account that published it.</summary>
        public string OwnerId { get; set; } = "";
        public Guid PackId { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public decimal Price { get; set; }
        public int Version { get; set; }
        public string Changelog { get; set; } = "";
        public List<string> ItemIds { get; set; } = [];
        public bool Published { get; set; }
    }

    private sealed class StoredReview
    {
        public string Flc { get; set; } = "";
        public string UserId { get; set; } = "";
        public int Rating { get; set; }
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public DateTime CreatedOn { get; set; }
        public int? Version { get; set; }

        public ProductReview ToReview(string userName) => new()
        {
            UserId = UserId, UserName = userName, Rating = Rating, Title = Title, Body = Body, CreatedOn = CreatedOn, VersionReviewed = Version,
        };
    }

    private sealed class StoredLoopPack
    {
        public string Flc { get; set; } = "";
        /// <summary>The account that published it.</summary>
        public string OwnerId { get; set; } = "";
        public Guid ProductId { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public decimal Price { get; set; }
        public int Loops { get; set; }
        public int Bpm { get; set; }
        public string Groups { get; set; } = "";
        public bool ServesLegacy { get; set; }
        public int Version { get; set; }
    }
}
