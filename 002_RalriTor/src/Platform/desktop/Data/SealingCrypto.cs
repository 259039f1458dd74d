using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// Entitlement seal crypto provider. In the browser the installed factory supplies it; elsewhere the
/// desktop provider is used.
/// </summary>
public static class SealingCrypto
{
    private static ISealingCrypto? platform;

    /// <summary>Browser build installs this once, before any renewal/cache read. Null elsewhere, which keeps the
    /// desktop provider.</summary>
    public static Func<ISealingCrypto>? BrowserFactory { get; set; }

    /// <summary>Browser builds wait for the web provider's load before the package is opened; null elsewhere.</summary>
    public static Func<byte[], byte[], byte[], Task>? BrowserPrepare { get; set; }

    /// <summary>
    /// Created once and cached, so BrowserFactory must be set before the first access or the
    /// fallback stays.
    /// </summary>
    public static ISealingCrypto Platform => platform ??= Create();

    /// <summary>Runs the browser preparation, if any, before the synchronous sealed-package open.</summary>
    public static async Task<OpenedSealedPackage> OpenAsync(
        byte[] package, byte[] grantKey, byte[] signingPublicKeySpki)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(grantKey);
        ArgumentNullException.ThrowIfNull(signingPublicKeySpki);
        // Read once so the null check and the call use the same delegate.
        var prepare = BrowserPrepare;
        if (prepare != null) await prepare(package, grantKey, signingPublicKeySpki).ConfigureAwait(false);
        return SealedPackage.Open(package, grantKey, signingPublicKeySpki, Platform);
    }

    private static ISealingCrypto Create()
    {
        if (OperatingSystem.IsBrowser())
            return BrowserFactory?.Invoke() ?? new UnavailableSealingCrypto();
        return new DesktopSealingCrypto();
    }
}
