namespace Selbevex.Core;

/// <summary>
/// A listen grant held open: one product's sealed bundle, opened for listening to a song until the grant runs
/// out. Its definitions are kept by version number, the host definition of each first.
/// </summary>
public sealed class ListenSession
{
    public ListenSession(InstalledModuleEntry entry, SealedHeader header, SealedBundle bundle,
        IReadOnlyDictionary<int, IReadOnlyList<ModuleDefinition>> definitionsByVersion, string sessionId,
        DateTimeOffset expires, DateTimeOffset opened)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        Header = header ?? throw new ArgumentNullException(nameof(header));
        Bundle = bundle ?? throw new ArgumentNullException(nameof(bundle));
        DefinitionsByVersion = definitionsByVersion ?? throw new ArgumentNullException(nameof(definitionsByVersion));
        SessionId = sessionId ?? "";
        Expires = expires;
        Opened = opened;
    }

    /// <summary>The product as an installed entry would describe it: name, author, versions.</summary>
    public InstalledModuleEntry Entry { get; }
    public SealedHeader Header { get; }
    public SealedBundle Bundle { get; }
    /// <summary>Each version's definitions, the host first.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<ModuleDefinition>> DefinitionsByVersion { get; }
    /// <summary>The grant's session id, as selbevex central issued it.</summary>
    public string SessionId { get; }
    /// <summary>When the grant runs out.</summary>
    public DateTimeOffset Expires { get; }
    /// <summary>When the session was opened.</summary>
    public DateTimeOffset Opened { get; }

    /// <summary>The product's code.</summary>
    public string Flc => Entry.Flc;

    public bool IsExpiredAt(DateTimeOffset now) => now >= Expires;

    /// <summary>The host definition of a version; null when the session doesn't hold that version.</summary>
    public ModuleDefinition? Definition(int version)
        => DefinitionsByVersion.TryGetValue(version, out var definitions) && definitions.Count > 0 ? definitions[0] : null;
}
