using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Selbevex.Core;

/// <summary>What a module bundle says about itself: who may do what with it, what it embeds and credits, and what it is a remix of.</summary>
public sealed class ModuleBundleManifest
{
    public const int CurrentFormat = 1;

    public int Format { get; set; } = CurrentFormat;
    public Guid ModuleId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>"instrument", "effect" or "generator", as the host definition's components make it.</summary>
    public string Kind { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public int MaxVoices { get; set; } = 8;
    public ModulePermissions Permissions { get; set; } = ModulePermissions.Open;
    /// <summary>The store modules built into it.</summary>
    public List<ModuleBundleEmbed> Embeds { get; set; } = [];
    /// <summary>The credits of the samples and fonts carried inside it.</summary>
    public List<WaveCredit> Credits { get; set; } = [];
    /// <summary>The published module it was remixed from; null for an original.</summary>
    public ModuleRef? RemixOf { get; set; }
    /// <summary>Hex SHA-256 of its definitions, presets and panel: equal hashes, equal modules.</summary>
    public string ContentHash { get; set; } = "";
    /// <summary>The studio that wrote it.</summary>
    public string AppVersion { get; set; } = "";
    /// <summary>For a preset pack: the module its presets are for, and the interface and version they were made against.</summary>
    public string? TargetTypeId { get; set; }
    public string? TargetName { get; set; }
    public string? InterfaceHash { get; set; }
    public int TargetVersion { get; set; }
}

/// <summary>A store module a bundle embeds.</summary>
public sealed class ModuleBundleEmbed
{
    public Guid ModuleId { get; set; }
    public string Name { get; set; } = "";
    public string ProductCode { get; set; } = "";
}

/// <summary>Everything a module bundle carries: the host definition, the definitions nested in it, presets, panel, images and art.</summary>
public sealed class ModuleBundleContent
{
    public ModuleBundleManifest Manifest { get; set; } = new();
    public ModuleDefinition Definition { get; set; } = new();
    public List<ModuleDefinition> Nested { get; set; } = [];
    public List<Preset> Presets { get; set; } = [];
    public ModuleUiLayout? Layout { get; set; }
    public List<PackageImage> Images { get; set; } = [];
    /// <summary>The box art's PNG bytes; null for none.</summary>
    public byte[]? Art { get; set; }
}

/// <summary>An image a package carries, with its bytes.</summary>
public sealed class PackageImage
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public byte[] Bytes { get; set; } = [];
}

/// <summary>
/// The module bundle (.ezmodsrc): a module in the open, for a collaborator to import or for the store to seal. A zip of
/// <c>manifest.json</c>, <c>module.json</c> (the host definition), <c>nested.json</c>, <c>presets.json</c>, <c>layout.json</c>
/// when there is one, <c>images.json</c> with <c>images/{id}</c>, and <c>art.png</c> when there is art.
/// </summary>
public static class ModuleBundle
{
    public const string Extension = ".ezmodsrc";
    public const string ManifestEntry = "manifest.json";
    private const string ModuleEntry = "module.json";
    private const string NestedEntry = "nested.json";
    public const string PresetsEntry = "presets.json";
    private const string LayoutEntry = "layout.json";
    private const string ImagesEntry = "images.json";
    private const string ImageFolder = "images/";
    public const string ArtEntry = "art.png";

    /// <summary>Why a bundle could not be made or read, in words for the user.</summary>
    public sealed record Failure(string Reason);

    /// <summary>The bundle's file name for a module name: characters a file system refuses are left out.</summary>
    public static string FileNameFor(string? name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string((name ?? "").Where(c => !invalid.Contains(c) && c != '/' && c != '\\').ToArray()).Trim().TrimEnd('.');
        return (clean.Length > 0 ? clean : "module") + Extension;
    }

    /// <summary>Why the module cannot be exported, or null when it can: an empty module, or one whose nested modules are not all there.</summary>
    public static Failure? ExportRefusal(ModuleDefinition definition, IReadOnlyList<ModuleDefinition> nested)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (definition.Components.Count == 0)
            return new Failure("The module is empty: add a component before sharing it.");
        var carried = new HashSet<Guid>(nested.Select(n => n.Id)) { definition.Id };
        foreach (var inner in nested.Prepend(definition))
            foreach (var component in inner.Components)
                if (NestedId(component.ModuleTypeId) is { } id && !carried.Contains(id))
                    return new Failure($"\"{inner.Name}\" uses a module that is not saved in your library ({component.Name ?? component.ModuleTypeId}); save it first.");
        return null;
    }

    /// <summary>The id of the user module a component type names ("user.{id}"), or null for a primitive.</summary>
    public static Guid? NestedId(string? moduleTypeId) =>
        moduleTypeId is not null && moduleTypeId.StartsWith("user.", StringComparison.Ordinal)
        && Guid.TryParse(moduleTypeId.AsSpan(5), out var id) ? id : null;

    /// <summary>Writes the bundle, stamping the manifest with the module's id, name, kind and content hash.</summary>
    public static byte[] Write(ModuleBundleContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var manifest = content.Manifest;
        manifest.Format = ModuleBundleManifest.CurrentFormat;
        manifest.ModuleId = content.Definition.Id;
        if (manifest.Name.Length == 0) manifest.Name = content.Definition.Name;
        if (manifest.Kind.Length == 0) manifest.Kind = KindOf(content.Definition);
        manifest.ContentHash = ContentHash(content);

        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            PackJson.Write(zip, ManifestEntry, manifest);
            PackJson.Write(zip, ModuleEntry, content.Definition);
            PackJson.Write(zip, NestedEntry, content.Nested);
            PackJson.Write(zip, PresetsEntry, content.Presets);
            if (content.Layout is not null) PackJson.Write(zip, LayoutEntry, content.Layout);
            PackJson.Write(zip, ImagesEntry, content.Images.Select(i => new ImageIndex(i.Id, i.Name)).ToList());
            foreach (var image in content.Images)
                PackJson.WriteBytes(zip, ImageFolder + image.Id.ToString("N"), image.Bytes);
            if (content.Art is { Length: > 0 } art) PackJson.WriteBytes(zip, ArtEntry, art);
        }
        return buffer.ToArray();
    }

    /// <summary>Reads a bundle; throws <see cref="InvalidDataException"/> for one that is not.</summary>
    public static ModuleBundleContent Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bytes, writable: false), ZipArchiveMode.Read);
            var manifest = PackJson.Read<ModuleBundleManifest>(zip, ManifestEntry)
                ?? throw new InvalidDataException("That file is not a module bundle: it has no manifest.");
            if (manifest.Format > ModuleBundleManifest.CurrentFormat)
                throw new InvalidDataException($"That bundle is in format {manifest.Format}; a newer studio reads it.");
            var content = new ModuleBundleContent
            {
                Manifest = manifest,
                // A preset pack carries presets for its target module, no module of its own.
                Definition = PackJson.Read<ModuleDefinition>(zip, ModuleEntry)
                    ?? (manifest.Kind == PresetPackExport.Kind ? new ModuleDefinition() : throw new InvalidDataException("That bundle has no module in it.")),
                Nested = PackJson.Read<List<ModuleDefinition>>(zip, NestedEntry) ?? [],
                Presets = PackJson.Read<List<Preset>>(zip, PresetsEntry) ?? [],
                Layout = PackJson.Read<ModuleUiLayout>(zip, LayoutEntry),
                Art = zip.GetEntry(ArtEntry) is { } art ? PackJson.ReadAll(art) : null,
            };
            foreach (var image in PackJson.Read<List<ImageIndex>>(zip, ImagesEntry) ?? [])
                if (zip.GetEntry(ImageFolder + image.Id.ToString("N")) is { } entry)
                    content.Images.Add(new PackageImage { Id = image.Id, Name = image.Name, Bytes = PackJson.ReadAll(entry) });
            return content;
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("That module bundle is damaged: " + ex.Message, ex);
        }
    }

    /// <summary>A manifest from its JSON; null for no text or text that is not one.</summary>
    public static ModuleBundleManifest? ReadManifest(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<ModuleBundleManifest>(json, PackJson.Options); }
        catch (JsonException) { return null; }
    }

    /// <summary>What the module is by what it holds: a module with an audio input is an effect, one with a note input an instrument.</summary>
    public static string KindOf(ModuleDefinition definition)
    {
        bool audioIn = false, notesIn = false;
        foreach (var component in definition.Components)
        {
            var type = component.ModuleTypeId ?? "";
            if (type.Contains("audioin", StringComparison.OrdinalIgnoreCase) || type.Contains("audio.in", StringComparison.OrdinalIgnoreCase)
                || type.Equals("input", StringComparison.OrdinalIgnoreCase))
                audioIn = true;
            if (type.Contains("note", StringComparison.OrdinalIgnoreCase) || type.Contains("midi", StringComparison.OrdinalIgnoreCase)
                || type.Contains("voice", StringComparison.OrdinalIgnoreCase))
                notesIn = true;
        }
        return audioIn ? "effect" : notesIn ? "instrument" : "generator";
    }

    /// <summary>Hex SHA-256 over the definitions, presets and panel as written.</summary>
    public static string ContentHash(ModuleBundleContent content)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(content.Definition, PackJson.Options));
        foreach (var inner in content.Nested.OrderBy(d => d.Id))
            hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(inner, PackJson.Options));
        hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(content.Presets, PackJson.Options));
        if (content.Layout is not null) hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(content.Layout, PackJson.Options));
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private sealed record ImageIndex(Guid Id, string Name);
}
