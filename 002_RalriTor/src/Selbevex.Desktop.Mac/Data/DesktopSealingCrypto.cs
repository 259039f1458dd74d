using System.Security.Cryptography;
using Selbevex.Core;

namespace RalriTor.Data;

// The desktop applications' sealed-module cryptography — ECDSA P-256 verification and AES-256-GCM
// unsealing — backed by .NET cryptography.
[System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
public sealed class DesktopSealingCrypto : ISealingCrypto
{
    /// <returns>false for a bad signature, and also when the key itself will not import (a malformed
    /// SPKI) or is not a P-256 key.</returns>
    public bool Es256Verify(ReadOnlySpan<byte> signingPublicKeySpki, ReadOnlySpan<byte> data,
        ReadOnlySpan<byte> signature)
    {
        // An IEEE P1363 P-256 signature is r and s at 32 bytes each, 64 in all. Any other length,
        // such as a DER-encoded one, is refused before any key work.
        if (signature.Length != 64)
        {
            return false;
        }
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(signingPublicKeySpki, out _);
            // The import is not the proof: .NET accepts an SPKI inside any EC named curve — P-384, P-521 —
            // so a key that is not P-256 is rejected here.
            if (ecdsa.KeySize != 256)
            {
                return false;
            }
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            // A malformed SPKI and a failed import or verify surface here and are reported as
            // false rather than thrown.
            return false;
        }
    }

    public byte[]? AesGcmDecrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext,
        ReadOnlySpan<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        // GCM plaintext is as long as the ciphertext. The buffer is made before the try so the
        // catch can wipe it.
        var plaintext = new byte[ciphertext.Length];
        try
        {
            // This instance takes only 16-byte tags.
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
            return plaintext;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Wipes whatever Decrypt may have written before it failed. Null tells the caller the
            // seal did not open.
            Array.Clear(plaintext);
            return null;
        }
    }

    public byte[] Sha256(ReadOnlySpan<byte> data) => SHA256.HashData(data);
}

// Stands in where no sealing cryptography is available: verification and unsealing refuse with an
// explanation, hashing still works.
internal sealed class UnavailableSealingCrypto : ISealingCrypto
{
    private const string Message = "Store modules need WebCrypto, which this browser has not made available (a page served over plain http:// has none). Try a secure connection.";

    /// <summary>
    /// Throws rather than returning false or null, so missing cryptography is never mistaken for a
    /// bad signature or a failed unseal.
    /// </summary>
    public bool Es256Verify(ReadOnlySpan<byte> signingPublicKeySpki, ReadOnlySpan<byte> data,
        ReadOnlySpan<byte> signature) =>
        throw new PlatformNotSupportedException(Message);

    public byte[]? AesGcmDecrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext,
        ReadOnlySpan<byte> tag, ReadOnlySpan<byte> associatedData = default) =>
        throw new PlatformNotSupportedException(Message);

    public byte[] Sha256(ReadOnlySpan<byte> data) => SHA256.HashData(data);
}
