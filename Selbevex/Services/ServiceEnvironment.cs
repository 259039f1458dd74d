using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Selbevex.Services;

/// <summary>
/// What the program offers its services: the HTTP client, the secret store, settings, caches, the machine's
/// names and the browser. Built once by the program; the registry hands it to every service it registers.
/// </summary>
public sealed class ServiceEnvironment
{
    private readonly Func<string, string, string?> settings;
    private readonly Action<string, string, string?> saveSetting;
    private readonly Action<string> log;
    private readonly Func<string, bool> openBrowser;
    private readonly ConcurrentDictionary<string, IServiceCache> caches = new(StringComparer.OrdinalIgnoreCase);

    public ServiceEnvironment(HttpClient http, IServiceSecretStore secrets,
        Func<string, string, string?> settings, Action<string, string, string?> saveSetting,
        string? cacheRoot, string machine, string operatingSystem, string? proxyBase, bool networkAvailable,
        Action<string> log, Func<string, bool> openBrowser)
    {
        Http = http ?? throw new ArgumentNullException(nameof(http));
        Secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this.saveSetting = saveSetting ?? throw new ArgumentNullException(nameof(saveSetting));
        CacheRoot = cacheRoot;
        Machine = machine ?? "";
        OperatingSystem = operatingSystem ?? "";
        ProxyBase = proxyBase;
        NetworkAvailable = networkAvailable;
        this.log = log ?? (_ => { });
        this.openBrowser = openBrowser ?? (_ => false);
    }

    public HttpClient Http { get; }
    public IServiceSecretStore Secrets { get; }
    /// <summary>The folder the services' caches and stored state live under; null when there is no disk.</summary>
    public string? CacheRoot { get; }
    /// <summary>This computer's name, for naming a sign-in.</summary>
    public string Machine { get; }
    public string OperatingSystem { get; }
    /// <summary>Where requests are proxied through (the web build); null to ask services directly.</summary>
    public string? ProxyBase { get; }
    /// <summary>False when the program knows there is no network, so a service need not try.</summary>
    public bool NetworkAvailable { get; }

    /// <summary>A service's stored setting; empty when nothing is stored.</summary>
    public string GetSetting(string serviceId, string key) => settings(serviceId, key) ?? "";

    public void SetSetting(string serviceId, string key, string? value) => saveSetting(serviceId, key, value);

    /// <summary>Writes a line to the program's log.</summary>
    public void Log(string message) => log(message);

    /// <summary>Opens an address in the person's browser; false when that can't be done here.</summary>
    public bool OpenBrowser(string url) => openBrowser(url);

    /// <summary>
    /// The address to ask for <paramref name="absoluteUrl"/>: the address itself, or its route through the
    /// proxy when the program has one.
    /// </summary>
    public string ResolveUrl(string serviceId, string absoluteUrl)
    {
        if (string.IsNullOrEmpty(ProxyBase)) return absoluteUrl;
        return ProxyBase.TrimEnd('/') + "/" + Uri.EscapeDataString(serviceId) + "?url=" + Uri.EscapeDataString(absoluteUrl);
    }

    /// <summary>The service's own blob cache: on disk under <see cref="CacheRoot"/>, in memory when there is none.</summary>
    public IServiceCache CacheFor(string serviceId)
        => caches.GetOrAdd(serviceId, id => string.IsNullOrEmpty(CacheRoot)
            ? new MemoryServiceCache()
            : new FolderServiceCache(Path.Combine(CacheRoot, FolderServiceCache.SafeName(id))));
}

/// <summary>Where services keep passwords and tokens.</summary>
public interface IServiceSecretStore
{
    /// <summary>How the secrets are protected, in words, for the settings page.</summary>
    string ProtectionDescription { get; }
    /// <summary>The stored secret; null when there is none.</summary>
    string? Get(string serviceId, string key);
    /// <summary>Stores a secret; null or empty forgets it.</summary>
    void Set(string serviceId, string key, string? value);
    /// <summary>Forgets every secret of the service.</summary>
    void ClearService(string serviceId);
}

/// <summary>A service's store of downloaded or derived bytes, by key.</summary>
public interface IServiceCache
{
    /// <summary>The bytes stored under the key; null when there are none.</summary>
    byte[]? GetBlob(string key);
    /// <summary>
    /// Stores bytes under the key. A durable blob outlives the program; one that isn't lasts until it
    /// closes.
    /// </summary>
    void PutBlob(string key, byte[] data, bool durable);
}

/// <summary>A cache held in memory only, for when there is no disk to cache on.</summary>
public sealed class MemoryServiceCache : IServiceCache
{
    private readonly ConcurrentDictionary<string, byte[]> blobs = new(StringComparer.Ordinal);

    public byte[]? GetBlob(string key) => blobs.TryGetValue(key, out var data) ? data : null;

    public void PutBlob(string key, byte[] data, bool durable)
    {
        ArgumentNullException.ThrowIfNull(data);
        blobs[key] = data;
    }
}

/// <summary>A cache whose durable blobs are files in one folder, named by a hash of their key.</summary>
internal sealed class FolderServiceCache : IServiceCache
{
    private readonly string folder;
    private readonly MemoryServiceCache transient = new();

    public FolderServiceCache(string folder) => this.folder = folder;

    public byte[]? GetBlob(string key)
    {
        if (transient.GetBlob(key) is { } held) return held;
        var path = PathFor(key);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public void PutBlob(string key, byte[] data, bool durable)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (!durable)
        {
            transient.PutBlob(key, data, durable: false);
            return;
        }
        Directory.CreateDirectory(folder);
        var path = PathFor(key);
        // Written beside and moved over, so an interrupted write leaves the old blob rather than half a new one.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, data);
        File.Move(temporary, path, overwrite: true);
    }

    private string PathFor(string key)
        => Path.Combine(folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant() + ".bin");

    /// <summary>A service id made safe as a folder name.</summary>
    internal static string SafeName(string id)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(id.Length);
        foreach (char c in id) builder.Append(Array.IndexOf(invalid, c) >= 0 || c == '.' ? '_' : c);
        return builder.Length == 0 ? "_" : builder.ToString();
    }
}

/// <summary>A service that does a little work every frame (following the song's tempo, say).</summary>
public interface IServiceFrameTick
{
    void Tick(double songBpm, bool transportPlaying);
}

/// <summary>How a service setting is edited.</summary>
public enum ServiceSettingKind
{
    /// <summary>A line of text.</summary>
    Text,
    /// <summary>A password or token: kept in the secret store and never shown.</summary>
    Secret,
    /// <summary>A folder on this computer, with a Browse button.</summary>
    Folder,
    /// <summary>On or off.</summary>
    Toggle,
    /// <summary>One of <see cref="ServiceSettingDescriptor.Choices"/>.</summary>
    Choice,
}

/// <summary>One setting a service offers on its settings page.</summary>
public sealed class ServiceSettingDescriptor
{
    /// <summary>The key it is stored under, within the service.</summary>
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public ServiceSettingKind Kind { get; init; }
    /// <summary>A line under the control explaining it.</summary>
    public string Hint { get; init; } = "";
    /// <summary>Where more help is; null for none.</summary>
    public string? HelpUrl { get; init; }
    /// <summary>The help link's words; null for "More".</summary>
    public string? HelpText { get; init; }
    /// <summary>What it reads as while nothing is stored.</summary>
    public string DefaultValue { get; init; } = "";
    /// <summary>True when the service cannot connect without it.</summary>
    public bool RequiredToConnect { get; init; }
    /// <summary>The values a <see cref="ServiceSettingKind.Choice"/> offers.</summary>
    public IReadOnlyList<string> Choices { get; init; } = [];
}
