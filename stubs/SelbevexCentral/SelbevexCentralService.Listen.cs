// Stand-in for: selbevex central's listen grants — a sealed copy of a store module, good for hearing one song for a
// while, sealed under a session key of its own. A listen grant is a licence, and the stand-in grants none.
namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>A listen grant as the store hands it out: the sealed package, the session's key and id, and when it ends.</summary>
public sealed record ListenGrantPackage(byte[] Package, byte[] SessionKey, string SessionId, DateTimeOffset Expires);

public sealed partial class SelbevexCentralService
{
    /// <summary>Asks for a listen copy of module <paramref name="flc"/>: refused, as no licence is granted here.</summary>
    public Task<ListenGrantPackage> RequestListenGrantAsync(string flc, CancellationToken cancellationToken = default)
        => throw new ModuleStoreRefusedException("No listen copy of " + flc + " can be had. " + NoPurchases);
}
