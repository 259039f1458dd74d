using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Selbevex.Services;

namespace RalriTor.Data;

/// <summary>
/// Durable, encrypted for the account on Windows.
///
/// On Windows this is DPAPI: the protected bytes are tied to the account logged
/// in, so a copied settings folder is inert on any other account or machine.
/// Elsewhere there is no such key store, so the secret is held where the user's
/// other preferences are rather than nowhere at all.
/// </summary>
internal sealed class DpapiSecretStore : IServiceSecretStore
{
    private static string Dir => AppDataRoot.Folder("store", "secrets");

    // On OSes without a key store there is nothing to encrypt with, so it
    // is skipped rather than faked.
    private static bool Protected => OperatingSystem.IsWindows();

    // A fixed application tag. DPAPI has its own per-user secret under the
    // encryption; this only stops another app's blob from decrypting to ours.
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("ralritor/services/v1");

    [SupportedOSPlatform("windows")]
    private static byte[] Encrypt(byte[] plain) =>
        ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

    [SupportedOSPlatform("windows")]
    private static byte[] Decrypt(byte[] stored) =>
        ProtectedData.Unprotect(stored, Entropy, DataProtectionScope.CurrentUser);

    /// <summary>File envelope described to the user, so the settings page and a
    /// support request both state what this store actually does on their system.</summary>
    public string ProtectionDescription => Protected
        ? "Encrypted for your Windows account (DPAPI)"
        : "Stored as plain text in your ralritor folder — this platform has no key store";

    /// <summary>
    /// A missing or empty file reads as no secret.
    /// </summary>
    public string Get(string serviceId, string key)
    {
        string path = PathFor(serviceId, key);
        try
        {
            if (!File.Exists(path)) return null;
            byte[] stored = File.ReadAllBytes(path);
            if (stored.Length == 0) return null;
            byte[] plain = OperatingSystem.IsWindows() ? Decrypt(stored) : stored;
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex)
        {
            // Corrupt envelope or a record from another machine. Empty, and
            // let the user type it in again rather than failing the service tab.
            Console.WriteLine($"[services] could not read secret {serviceId}/{key}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Failures are logged, not thrown. Callers cannot tell whether the write happened.
    /// </summary>
    public void Set(string serviceId, string key, string value)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            string path = PathFor(serviceId, key);

            // Empty means "forget this", which is what clearing a field wants.
            if (string.IsNullOrEmpty(value))
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }

            byte[] plain = Encoding.UTF8.GetBytes(value);
            WriteOwnerOnly(path, OperatingSystem.IsWindows() ? Encrypt(plain) : plain);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[services] could not write secret {serviceId}/{key}: {ex.Message}");
        }
    }

    public void ClearService(string serviceId)
    {
        try
        {
            if (!Directory.Exists(Dir)) return;
            // Matches the serviceId__key.bin names built by PathFor.
            foreach (var file in Directory.EnumerateFiles(Dir, Sanitise(serviceId) + "__*.bin"))
                File.Delete(file);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[services] could not clear secrets for {serviceId}: {ex.Message}");
        }
    }

    /// <summary>Write then rename, so an interrupted save keeps the old record
    /// rather than leaving a truncated one, and never exists world-readable.</summary>
    private static void WriteOwnerOnly(string path, byte[] bytes)
    {
        // Not a fixed name: two concurrent writes to the same key would
        // open the same temporary and corrupt each other's bytes before
        // either rename lands.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // CreateNew fails rather than reusing a temporary that already exists.
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };
        // The mode is set at creation, so the file never has wider permissions, even briefly.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

        try
        {
            using (var stream = new FileStream(tmp, options))
            {
                stream.Write(bytes, 0, bytes.Length);
                // The bytes are on disk before the rename makes them the record.
                stream.Flush(flushToDisk: true);
            }
            // Replaces the previous record in one step.
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception)
        {
            // The temporary is removed, then the error goes on to Set's handler.
            try { File.Delete(tmp); } catch (Exception) { }
            throw;
        }
    }

    private static string PathFor(string serviceId, string key) =>
        Path.Combine(Dir, Sanitise(serviceId) + "__" + Sanitise(key) + ".bin");

    // Keys are code constants today, but a file name is built from them and
    // "no traversal" is enforced structurally rather than trusted silently.
    private static string Sanitise(string value)
    {
        // Characters invalid in file names become '_'. Two values that differ only there share one
        // file.
        var builder = new StringBuilder(value.Length);
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars());
        foreach (char ch in value)
            builder.Append(invalid.Contains(ch) ? '_' : ch);
        return builder.ToString();
    }
}
