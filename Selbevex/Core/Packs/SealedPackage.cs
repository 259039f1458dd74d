using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// The cryptography a sealed package is opened with: ECDSA P-256 (ES256) signature checks, AES-256-GCM
/// unsealing and SHA-256. The program hands in its platform's implementation.
/// </summary>
public interface ISealingCrypto
{
    /// <summary>Whether <paramref name="signature"/> (IEEE P1363, 64 bytes) signs <paramref name="data"/> under the key.</summary>
    bool Es256Verify(ReadOnlySpan<byte> signingPublicKeySpki, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature);

    /// <summary>The plaintext, or null when the key, nonce, tag or associated data do not match.</summary>
    byte[]? AesGcmDecrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext,
        ReadOnlySpan<byte> tag, ReadOnlySpan<byte> associatedData = default);

    byte[] Sha256(ReadOnlySpan<byte> data);
}

/// <summary>A sealed package that will not open: damaged, not signed by selbevex central, or sealed to another key.</summary>
public sealed class SealedPackageException : Exception
{
    public SealedPackageException(string message) : base(message) { }
    public SealedPackageException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>A sealed package after its signature was checked and its bundle unsealed.</summary>
public sealed class OpenedSealedPackage
{
    public OpenedSealedPackage(SealedHeader header, byte[] bundle)
    {
        Header = header;
        Bundle = bundle;
    }

    public SealedHeader Header { get; }
    /// <summary>The unsealed bundle, as <see cref="SealedBundle.Read"/> reads it.</summary>
    public byte[] Bundle { get; }
}

/// <summary>
/// The sealed module package (.ezmod) that selbevex central hands out. Its layout, all integers little-endian:
/// <c>"EZMS"</c>, a format byte (1), the header's length (u32) and the header (UTF-8 JSON, <see cref="SealedHeader"/>),
/// the 12-byte nonce, the 16-byte tag, the sealed bundle's length (u32) and the sealed bundle, then a 64-byte ES256
/// signature over everything before it. The bundle is sealed with AES-256-GCM under the grant key (the account key,
/// or a listen session's key) with the header as associated data, and the header names its SHA-256.
/// </summary>
public static class SealedPackage
{
    public static ReadOnlySpan<byte> Magic => "EZMS"u8;
    public const byte FormatVersion = 1;
    public const int NonceLength = 12;
    public const int TagLength = 16;
    public const int SignatureLength = 64;

    /// <summary>
    /// Checks the package's signature against selbevex central's signing key, unseals the bundle with
    /// <paramref name="grantKey"/> and checks it against the header. Throws <see cref="SealedPackageException"/>.
    /// </summary>
    public static OpenedSealedPackage Open(byte[] package, byte[] grantKey, byte[] signingPublicKeySpki, ISealingCrypto crypto)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(grantKey);
        ArgumentNullException.ThrowIfNull(signingPublicKeySpki);
        ArgumentNullException.ThrowIfNull(crypto);

        var span = package.AsSpan();
        if (span.Length < Magic.Length + 1 + 4 + NonceLength + TagLength + 4 + SignatureLength || !span[..4].SequenceEqual(Magic))
            throw new SealedPackageException("That file is not a sealed module package.");
        if (span[4] != FormatVersion)
            throw new SealedPackageException($"That package is in format {span[4]}, which this studio does not read; a newer studio may.");

        var signed = span[..^SignatureLength];
        if (!crypto.Es256Verify(signingPublicKeySpki, signed, span[^SignatureLength..]))
            throw new SealedPackageException("The package is not signed by selbevex central, or it was changed after signing.");

        var at = 5;
        var headerLength = ReadLength(signed, ref at);
        if (headerLength > signed.Length - at) throw Damaged();
        var headerBytes = signed.Slice(at, headerLength);
        at += headerLength;
        if (at + NonceLength + TagLength + 4 > signed.Length) throw Damaged();
        var nonce = signed.Slice(at, NonceLength);
        at += NonceLength;
        var tag = signed.Slice(at, TagLength);
        at += TagLength;
        var sealedLength = ReadLength(signed, ref at);
        if (sealedLength != signed.Length - at) throw Damaged();
        var sealedBundle = signed.Slice(at, sealedLength);

        SealedHeader header;
        try
        {
            header = JsonSerializer.Deserialize<SealedHeader>(headerBytes, PackJson.Options)
                ?? throw Damaged();
        }
        catch (JsonException ex)
        {
            throw new SealedPackageException("The package's header is not readable.", ex);
        }

        if (grantKey.Length != 32)
            throw new SealedPackageException($"The key for that package must be 32 bytes; this one is {grantKey.Length}.");
        var bundle = crypto.AesGcmDecrypt(grantKey, nonce, sealedBundle, tag, headerBytes)
            ?? throw new SealedPackageException("The package is sealed to another key: sign in with the account that owns it, or ask selbevex central for a new grant.");

        if (header.BundleSha256.Length > 0
            && !string.Equals(Convert.ToHexString(crypto.Sha256(bundle)), header.BundleSha256, StringComparison.OrdinalIgnoreCase))
            throw new SealedPackageException("The package's contents do not match its header.");

        return new OpenedSealedPackage(header, bundle);
    }

    private static int ReadLength(ReadOnlySpan<byte> bytes, ref int at)
    {
        if (at + 4 > bytes.Length) throw Damaged();
        var value = BinaryPrimitives.ReadUInt32LittleEndian(bytes[at..]);
        at += 4;
        if (value > int.MaxValue) throw Damaged();
        return (int)value;
    }

    private static SealedPackageException Damaged() => new("The package is damaged.");
}

/// <summary>The signed, readable part of a sealed package: what the module is, its versions and the grant it carries.</summary>
public sealed class SealedHeader
{
    public Guid ProductId { get; set; }
    /// <summary>The product's four-letter code.</summary>
    public string Flc { get; set; } = "";
    public Guid ModuleId { get; set; }
    public string Name { get; set; } = "";
    public string AuthorName { get; set; } = "";
    public string Category { get; set; } = "";
    public ChainDeviceKind Kind { get; set; }
    /// <summary>For a preset pack, the device type its presets fit.</summary>
    public string? TargetTypeId { get; set; }
    public bool IsPresetPack { get; set; }
    public bool IsContentPack { get; set; }
    /// <summary>Hex SHA-256 of the unsealed bundle.</summary>
    public string BundleSha256 { get; set; } = "";
    public List<SealedHeaderVersion> Versions { get; set; } = [];
    public SealedGrant Grant { get; set; } = new();

    public SealedHeaderVersion? FindVersion(int n) => Versions.Find(v => v.N == n);

    /// <summary>The reference a device of version <paramref name="n"/> carries, with that version's permissions.</summary>
    public ModuleRef ToRef(int n, ModulePinPolicy pinPolicy = ModulePinPolicy.None) => new()
    {
        ProductCode = Flc,
        ProductId = ProductId,
        ModuleId = ModuleId,
        Version = n,
        Name = Name,
        AuthorName = AuthorName,
        Kind = Kind,
        Permissions = FindVersion(n)?.Permissions,
        PinPolicy = pinPolicy,
    };
}

/// <summary>One published version as the header lists it.</summary>
public sealed class SealedHeaderVersion
{
    public int N { get; set; }
    public string Changelog { get; set; } = "";
    /// <summary>The oldest studio version that runs it; empty for any.</summary>
    public string MinAppVersion { get; set; } = "";
    /// <summary>Whether songs made with the previous version play the same with this one.</summary>
    public bool Compatible { get; set; } = true;
    public DateTimeOffset? PublishedAt { get; set; }
    /// <summary>What the author lets others do with this version.</summary>
    public ModulePermissions? Permissions { get; set; }
    /// <summary>A hash of the version's ports and slots: versions with the same one take the same presets.</summary>
    public string? InterfaceHash { get; set; }
}

/// <summary>What the package lets its holder do: install it (a purchase or a free claim) or listen to one song with it.</summary>
public sealed class SealedGrant
{
    public const string Install = "install";
    public const string Listen = "listen";

    /// <summary><see cref="Install"/> or <see cref="Listen"/>.</summary>
    public string Kind { get; set; } = Install;
    public string? SessionId { get; set; }
    /// <summary>When the grant runs out; null for never.</summary>
    public DateTimeOffset? Expires { get; set; }

    [JsonIgnore] public bool IsListen => string.Equals(Kind, Listen, StringComparison.OrdinalIgnoreCase);

    public bool IsExpiredAt(DateTimeOffset now) => Expires is { } expires && now >= expires;
}

/// <summary>
/// An unsealed bundle: a zip holding <c>bundle.json</c> (the versions, see <see cref="SealedBundleVersion"/>)
/// and the images it carries under <c>assets/</c>, each named by the hex SHA-256 of its bytes.
/// </summary>
public sealed class SealedBundle
{
    public const string IndexEntry = "bundle.json";
    public const string AssetFolder = "assets/";

    private readonly Dictionary<string, byte[]> assets;

    private SealedBundle(List<SealedBundleVersion> versions, Dictionary<string, byte[]> assets)
    {
        Versions = versions;
        this.assets = assets;
    }

    /// <summary>The versions, oldest first.</summary>
    public List<SealedBundleVersion> Versions { get; }

    /// <summary>The module bundle manifest the whole package was published with (<c>ModuleBundle.ReadManifest</c> reads it).</summary>
    public string? ManifestJson { get; private init; }

    public SealedBundleVersion? FindVersion(int n) => Versions.Find(v => v.N == n);

    /// <summary>The bytes of the asset with that hex SHA-256, or null when the bundle does not carry it.</summary>
    public byte[]? Asset(string sha256) => assets.TryGetValue(sha256, out var bytes) ? bytes : null;

    /// <summary>Reads an unsealed bundle; throws <see cref="SealedPackageException"/> for one that is not.</summary>
    public static SealedBundle Read(byte[] bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bundle, writable: false), ZipArchiveMode.Read);
            var index = zip.GetEntry(IndexEntry) ?? throw new SealedPackageException("The bundle has no index.");
            Index? read;
            using (var stream = index.Open())
                read = JsonSerializer.Deserialize<Index>(stream, PackJson.Options);
            var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in zip.Entries)
            {
                if (!entry.FullName.StartsWith(AssetFolder, StringComparison.Ordinal) || entry.FullName.Length == AssetFolder.Length)
                    continue;
                assets[entry.FullName[AssetFolder.Length..]] = PackJson.ReadAll(entry);
            }
            var versions = read?.Versions ?? [];
            versions.Sort((a, b) => a.N.CompareTo(b.N));
            return new SealedBundle(versions, assets) { ManifestJson = read?.ManifestJson };
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException)
        {
            throw new SealedPackageException("The bundle inside the package is damaged.", ex);
        }
    }

    private sealed class Index
    {
        public string? ManifestJson { get; set; }
        public List<SealedBundleVersion> Versions { get; set; } = [];
    }
}

/// <summary>One version's content in a bundle: its definitions (the host first), presets, panel layout and images.</summary>
public sealed class SealedBundleVersion
{
    public int N { get; set; }
    public List<ModuleDefinition> Definitions { get; set; } = [];
    public IReadOnlyList<Preset> Presets { get; set; } = [];
    public List<BundleImage> Images { get; set; } = [];
    /// <summary>The box art's PNG bytes; null for none.</summary>
    public byte[]? Art { get; set; }
    /// <summary>The panel its author laid out; null when they left the default.</summary>
    public ModuleUiLayout? Layout { get; set; }
    /// <summary>This version's module bundle manifest, as JSON.</summary>
    public string? ManifestJson { get; set; }
}

/// <summary>An image a bundle version carries; its bytes are the bundle asset named by <see cref="Sha256"/>.</summary>
public sealed class BundleImage
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

/// <summary>The JSON settings pack and bundle files are written with: the song's own (enums by name, nulls left out).</summary>
internal static class PackJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true,
    };

    public static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };

    public static byte[] ReadAll(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    public static T? Read<T>(ZipArchive zip, string name) where T : class
    {
        var entry = zip.GetEntry(name);
        if (entry is null) return null;
        using var stream = entry.Open();
        return JsonSerializer.Deserialize<T>(stream, Options);
    }

    public static void Write<T>(ZipArchive zip, string name, T value)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var stream = entry.Open();
        JsonSerializer.Serialize(stream, value, Indented);
    }

    public static void WriteBytes(ZipArchive zip, string name, byte[] bytes)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var stream = entry.Open();
        stream.Write(bytes);
    }

    public static string Utf8(byte[] bytes) => Encoding.UTF8.GetString(bytes);
}
