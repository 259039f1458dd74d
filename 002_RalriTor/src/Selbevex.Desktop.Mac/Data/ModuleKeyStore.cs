/*
 * Keeps the sealed-module account key, its version and the signing public key as one JSON record
 * of base64 strings, stored under a fixed service and setting in a secret store. It also holds one
 * in-memory copy of that record. Get reads the store once and caches the result, including a null
 * result, until Set, Clear or Invalidate runs. ImportAsync checks what the server sent and then
 * calls Set. When a browser import delegate is installed, that delegate receives the key and any
 * error it returns is passed back.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selbevex.Services;

namespace RalriTor.Data;

// The desktop applications' account key for sealed modules, kept in the OS secret store.
public sealed class ModuleKeyStore
{
    // Stored in place of the real key when the browser shell holds the key itself.
    public static readonly byte[] WebKeyHandle =
        Encoding.ASCII.GetBytes("selbevex:web-account-key-handle:v1");

    public const string ServiceId = "selbevex-central";
    public const string SettingKey = "moduleKey";

    /// <summary>
    /// 32 bytes is an AES-256 key; in base64 it takes 44 characters.
    /// </summary>
    private const int KeyLength = 32;

    public static bool IsWebHandle(ReadOnlySpan<byte> key) => key.SequenceEqual(WebKeyHandle);

    /// <summary>The browser shell imports the key itself; .NET stores only the handle in its place.</summary>
    public static Func<string, int, string, Task<string?>>? BrowserImport { get; set; }
    public static Func<Task>? BrowserClear { get; set; }

    private readonly IServiceSecretStore secrets;
    /// <summary>
    /// With loaded true, a null cached means the store held no usable key. With loaded false, the
    /// store has not been read yet.
    /// </summary>
    private ModuleKey? cached;
    private bool loaded;

    public ModuleKeyStore(IServiceSecretStore secrets) =>
        this.secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));

    // Raised on Set, Clear and Invalidate.
    public event Action? Changed;

    /// <summary>
    /// The first use reads the secret store through Get.
    /// </summary>
    public bool HasKey => Get() is not null;

    public void Set(byte[] key, int keyVersion, byte[] signingPublicKeySpki)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(signingPublicKeySpki);
        // Every check runs before the store is written, so a bad argument leaves the stored value
        // untouched.
        if (key.Length != KeyLength)
        {
            throw new ArgumentException($"The account key must be {KeyLength} bytes; got {key.Length}.", nameof(key));
        }
        if (keyVersion < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(keyVersion), "Key versions start at 1.");
        }
        if (signingPublicKeySpki.Length == 0)
        {
            throw new ArgumentException("The signing public key is empty.", nameof(signingPublicKeySpki));
        }
        var stored = new Stored
        {
            Key = Convert.ToBase64String(key),
            KeyVersion = keyVersion,
            SigningPublicKey = Convert.ToBase64String(signingPublicKeySpki),
        };
        // The store is written before the cache is updated, so if this throws, both the cache and
        // listeners are left as they were.
        secrets.Set(ServiceId, SettingKey, JsonSerializer.Serialize(stored, Options));
        // The arrays are cloned so that later changes to the caller's arrays do not alter the
        // cached key.
        cached = new ModuleKey((byte[])key.Clone(), keyVersion, (byte[])signingPublicKeySpki.Clone());
        loaded = true;
        Changed?.Invoke();
    }

    /// <summary>Validate a base64 key and signing key and immediately replace the store's value.
    /// Returns an error message, or null on success.</summary>
    public async Task<string?> ImportAsync(string? base64Key, int keyVersion, byte[] signingPublicKeySpki)
    {
        ArgumentNullException.ThrowIfNull(signingPublicKeySpki);
        if (string.IsNullOrWhiteSpace(base64Key))
        {
            return "the server returned no account key";
        }
        // On this path .NET neither decodes the key nor checks its length; the delegate does, and
        // any non-empty error it returns is passed straight back.
        if (BrowserImport is { } imported)
        {
            var error = await imported(base64Key, keyVersion, Convert.ToBase64String(signingPublicKeySpki))
                .ConfigureAwait(false);
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }
            Set(WebKeyHandle, keyVersion, signingPublicKeySpki);
            return null;
        }
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(base64Key);
        }
        catch (FormatException)
        {
            return "the account key the server returned is not base64";
        }
        // For example, a 24-byte key (32 base64 characters) decodes without error but is rejected
        // here.
        if (bytes.Length != KeyLength)
        {
            return $"the account key must be {KeyLength} bytes; the server sent {bytes.Length}";
        }
        Set(bytes, keyVersion, signingPublicKeySpki);
        return null;
    }

    public ModuleKey? Get()
    {
        if (loaded)
        {
            return cached;
        }
        // loaded is set before the read, so an empty or unreadable record is not read again until
        // Invalidate.
        loaded = true;
        cached = null;
        var raw = secrets.Get(ServiceId, SettingKey);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(raw, Options);
            // A stored record must meet the same rules Set enforces: both strings present and a
            // version of 1 or more.
            if (stored is null || string.IsNullOrEmpty(stored.Key) || string.IsNullOrEmpty(stored.SigningPublicKey)
                || stored.KeyVersion < 1)
            {
                return null;
            }
            var keyBytes = Convert.FromBase64String(stored.Key);
            var signingKeyBytes = Convert.FromBase64String(stored.SigningPublicKey);
            // A stored key of the wrong length counts as no key, not as an error.
            if (keyBytes.Length != KeyLength || signingKeyBytes.Length == 0)
            {
                return null;
            }
            cached = new ModuleKey(keyBytes, stored.KeyVersion, signingKeyBytes);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            // Corrupt store: treat as signed out rather than crashing.
            Console.WriteLine("[modules] the stored account key is unreadable: " + ex.Message);
            cached = null;
        }
        return cached;
    }

    public void Clear()
    {
        secrets.Set(ServiceId, SettingKey, null);
        BrowserClear?.Invoke();
        cached = null;
        // With loaded true, Get now returns null without reading the store.
        loaded = true;
        Changed?.Invoke();
    }

    // Makes the next Get read the store again.
    public void Invalidate()
    {
        // Unlike Clear, this leaves the stored record alone; only the cached copy is dropped.
        loaded = false;
        cached = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// The shared instance is created on first access with a new secret store.
    /// </summary>
    public static ModuleKeyStore Current => current ??= new ModuleKeyStore(ServiceHost.NewSecretStore());

    private sealed class Stored
    {
        public string Key { get; set; } = "";
        public int KeyVersion { get; set; }
        public string SigningPublicKey { get; set; } = "";
    }

    /// <summary>
    /// The camelCase policy gives the JSON property names key, keyVersion and signingPublicKey.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static ModuleKeyStore? current;
}
