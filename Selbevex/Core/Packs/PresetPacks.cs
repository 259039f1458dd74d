using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Selbevex.Core;

/// <summary>
/// The sound a preset pack is written for, as a reader resolves it: the target's type id and name, whether anything
/// here can play it, the interface hash of the build in use and its version, and the versions by interface hash.
/// </summary>
public sealed record PresetPackTarget(string TypeId, string Name, bool Resolved, string? InterfaceHash, int Version,
    IReadOnlyDictionary<string, int>? VersionsByInterface);

/// <summary>Writes preset packs: a bank of presets for one target, as a bundle the store seals and sells.</summary>
public static class PresetPackExport
{
    public const string Kind = "preset-pack";

    /// <summary>What a pack is made against: the target's type id and name, its interface hash, its version and whether it is a published module.</summary>
    public sealed record Target(string TypeId, string Name, string InterfaceHash, int Version, bool Published)
    {
        /// <summary>The target in words: its name, with the version of a published module.</summary>
        public string Display => (Name.Length > 0 ? Name : TypeId) + (Published && Version > 0 ? $" v{Version}" : "");
    }

    /// <summary>A written pack, or why there is none.</summary>
    public sealed record Result(byte[]? Bytes, ModuleBundle.Failure? Error);

    /// <summary>The target a device's presets are made for.</summary>
    public static Target TargetFor(ChainDevice device, Song? song)
    {
        ArgumentNullException.ThrowIfNull(device);
        var typeId = PresetMath.ResolveTargetTypeId(device);
        var definition = device.SourceDefinitionId is { } id ? song?.ModuleDefinitions.Find(d => d.Id == id) : null;
        var name = device.Ref?.Name is { Length: > 0 } refName ? refName
            : definition?.Name is { Length: > 0 } defName ? defName : device.Name;
        return new Target(typeId, name, ShapeHash(typeId, device.MaxVoices), device.Ref?.Version ?? 0, device.Ref is not null);
    }

    /// <summary>A hash of what a target's presets address: its type and its voice count.</summary>
    public static string ShapeHash(string typeId, int maxVoices) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{typeId}|{Math.Max(1, maxVoices)}")))[..16].ToLowerInvariant();

    /// <summary>
    /// Writes the pack in the module bundle's layout: a manifest of kind <see cref="Kind"/> naming the target, the
    /// presets, and the art. Refuses an empty pack, a pack with no target, and presets made for another target.
    /// </summary>
    public static Result Write(IReadOnlyList<Preset> presets, Target target, string name, string description, byte[]? art)
    {
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(target);
        if (presets.Count == 0) return new Result(null, new ModuleBundle.Failure("A pack of no presets is not a product."));
        if (target.TypeId.Length == 0) return new Result(null, new ModuleBundle.Failure("The pack has no target module."));
        var stray = presets.FirstOrDefault(p => !string.Equals(p.TargetTypeId, target.TypeId, StringComparison.Ordinal));
        if (stray is not null)
            return new Result(null, new ModuleBundle.Failure($"\"{stray.Name}\" was made for a different module ({stray.TargetTypeId})."));

        var manifest = new ModuleBundleManifest
        {
            Kind = Kind,
            Name = name.Trim(),
            Description = description.Trim(),
            TargetTypeId = target.TypeId,
            TargetName = target.Name,
            InterfaceHash = target.InterfaceHash,
            TargetVersion = target.Version,
        };
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            var copies = presets.Select(SongSerializer.DeepClone).ToList();
            manifest.ContentHash = Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(copies, PackJson.Options))).ToLowerInvariant();
            PackJson.Write(zip, ModuleBundle.ManifestEntry, manifest);
            PackJson.Write(zip, ModuleBundle.PresetsEntry, copies);
            if (art is { Length: > 0 }) PackJson.WriteBytes(zip, ModuleBundle.ArtEntry, art);
        }
        return new Result(buffer.ToArray(), null);
    }
}
