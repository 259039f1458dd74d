using Selbevex.Core;
using Selbevex.Services.Providers.SelbevexCentral;

namespace RalriTor.Data;

/// <summary>
/// Listen copies of store modules: a module a song uses but this account does not hold, fetched from selbevex central
/// sealed for hearing that song for a while, and opened with the session key that comes with it.
/// </summary>
public static class ListenPackages
{
    /// <summary>An opened listen copy, its session and when it ends.</summary>
    public sealed record Grant(OpenedSealedPackage Package, string SessionId, DateTimeOffset Expires);

    /// <summary>
    /// Fetches and opens a listen copy of module <paramref name="flc"/>. Throws <see cref="InvalidOperationException"/>
    /// when nobody is signed in or the store refuses, and <see cref="SealedPackageException"/> when what came will not
    /// open as a listen copy.
    /// </summary>
    public static async Task<Grant> FetchAsync(string flc, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(flc)) throw new InvalidOperationException("No module was named.");
        var central = ModuleStoreClient.Central is { HasSignIn: true } signedIn ? signedIn
            : throw new InvalidOperationException("Sign in to selbevex central to hear " + flc + ".");
        var key = ModuleKeyStore.Current.Get()
            ?? throw new InvalidOperationException("Sign in to selbevex central first: listen copies are checked with your account's key.");
        ListenGrantPackage fetched;
        try { fetched = await central.RequestListenGrantAsync(flc, cancellationToken).ConfigureAwait(true); }
        catch (ModuleStoreRefusedException refused) { throw new InvalidOperationException(refused.Message, refused); }

        var package = SealedPackage.Open(fetched.Package, fetched.SessionKey, key.SigningPublicKey, SealingCrypto.Platform);
        if (!package.Header.Grant.IsListen)
            throw new SealedPackageException("selbevex central sent an install, not a listen copy, of " + flc + ".");
        if (!string.Equals(package.Header.Flc, flc, StringComparison.OrdinalIgnoreCase))
            throw new SealedPackageException("selbevex central sent " + package.Header.Flc + " for " + flc + ".");
        return new Grant(package, fetched.SessionId, fetched.Expires);
    }
}
