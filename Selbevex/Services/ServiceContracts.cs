namespace Selbevex.Services;

/// <summary>What a service offers the app.</summary>
[Flags]
public enum ServiceCapabilities
{
    None = 0,
    SongStorage = 1,
    AudioLibrary = 2,
    SamplePacks = 4,
    Publishing = 8,
    Importing = 16,
    // The shorter names the service files use for the same offers.
    Storage = SongStorage,
    Songs = SongStorage,
    Audio = AudioLibrary,
    Publish = Publishing,
    Import = Importing,
}

/// <summary>
/// Where a service's connection stands. The program names the same few states in several words, so each
/// name below the first of its group is that state under another name.
/// </summary>
public enum ServiceConnectionState
{
    /// <summary>Not connected, and not signed in.</summary>
    NotConnected = 0,
    Disconnected = NotConnected,
    SignedOut = NotConnected,
    /// <summary>Connecting, or waiting on a sign-in.</summary>
    Connecting = 1,
    SigningIn = Connecting,
    Pending = Connecting,
    /// <summary>Connected, signed in where the service signs in, and working.</summary>
    Connected = 2,
    SignedIn = Connected,
    Running = Connected,
    Syncing = Connected,
    Publishing = Connected,
    Monetary = Connected,
    EmailCode = Connected,
    /// <summary>The service can't be reached; what it had before is still used.</summary>
    Offline = 3,
    Off = Offline,
    /// <summary>The connection failed.</summary>
    Error = 4,
    Failed = Error,
    /// <summary>The sign-in ran out or was refused: the person has to sign in again.</summary>
    Expired = 5,
    NeedsReconnect = Expired,
    NeedsSignIn = Expired,
    AuthenticationNeeded = Expired,
}

/// <summary>A service the app can turn on: storage, a sound library, publishing or import.</summary>
public interface IMuzeService
{
    string Id { get; }
    string Name { get; }
    string Description { get; }
    string? Website { get; }
    ServiceCapabilities Capabilities { get; }
    ServiceConnectionState State { get; }
    /// <summary>What went wrong last, in words; null when nothing did.</summary>
    string? LastError { get; }
    event Action<IMuzeService>? StateChanged;
    /// <summary>Who is signed in; null when nobody is, or the service has no accounts.</summary>
    ServiceAccount? Account { get; }
    /// <summary>How the service signs in; null for a service that has no sign-in.</summary>
    IServiceAuthenticator? Authenticator { get; }
    /// <summary>The settings the service's page offers, in order.</summary>
    IReadOnlyList<ServiceSettingDescriptor> Settings { get; }
    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    /// <summary>Forgets the signed-in account and what was stored for it.</summary>
    Task SignOutAsync(CancellationToken cancellationToken = default);
}

/// <summary>The account a service is signed in to.</summary>
public sealed class ServiceAccount
{
    /// <summary>The service's own id for the account.</summary>
    public string Id { get; init; } = "";
    /// <summary>The name shown for it.</summary>
    public string DisplayName { get; init; } = "";
    /// <summary>Further lines about it (plan, e-mail, since when), shown under the name.</summary>
    public IReadOnlyList<string> Details { get; init; } = [];
}

/// <summary>The common part of a service: its state, raising a change whenever it moves.</summary>
public abstract class ServiceBase : IMuzeService
{
    private ServiceConnectionState state;

    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract string? Website { get; }
    public abstract ServiceCapabilities Capabilities { get; }
    public string? LastError { get; protected set; }
    public event Action<IMuzeService>? StateChanged;
    public virtual ServiceAccount? Account => null;
    public virtual IServiceAuthenticator? Authenticator => null;
    public virtual IReadOnlyList<ServiceSettingDescriptor> Settings => [];

    /// <summary>What the program offers the service (settings, secrets, caches, the network); null until
    /// the service is registered.</summary>
    protected ServiceEnvironment? HostEnvironment { get; private set; }

    /// <summary>Hands the service the program's environment; the registry does this on registering it.</summary>
    internal void Attach(ServiceEnvironment environment) => HostEnvironment = environment;

    public ServiceConnectionState State
    {
        get => state;
        protected set
        {
            if (state == value) return;
            state = value;
            StateChanged?.Invoke(this);
        }
    }

    public abstract Task ConnectAsync(CancellationToken cancellationToken = default);

    public virtual Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        State = ServiceConnectionState.Disconnected;
        return Task.CompletedTask;
    }

    /// <summary>Signs out by disconnecting; a service that keeps an account forgets it as well.</summary>
    public virtual Task SignOutAsync(CancellationToken cancellationToken = default) => DisconnectAsync(cancellationToken);

    /// <summary>Stops waiting on a sign-in that was started and not finished.</summary>
    public virtual void AbandonSignIn()
    {
        if (State == ServiceConnectionState.SigningIn) State = ServiceConnectionState.SignedOut;
    }

    /// <summary>An exception as one line a person can read: the innermost message, without the type.</summary>
    public static string Describe(Exception exception)
    {
        var inner = exception;
        while (inner.InnerException is not null && inner is AggregateException or System.Reflection.TargetInvocationException)
            inner = inner.InnerException;
        return string.IsNullOrWhiteSpace(inner.Message) ? inner.GetType().Name : inner.Message.Trim();
    }
}

/// <summary>Something picked for an importer to bring in: the file chosen, and what was chosen with it.</summary>
public sealed class SongImportRequest
{
    /// <summary>The chosen file's path or name.</summary>
    public string FileName { get; init; } = "";
    /// <summary>Its bytes, when they were read already.</summary>
    public byte[]? Bytes { get; init; }
    /// <summary>Every file chosen with it: a folder's files, or the files picked together.</summary>
    public IReadOnlyList<string> Files { get; init; } = [];
    /// <summary>How one of <see cref="Files"/> is read; the file system when null.</summary>
    public Func<string, byte[]>? ReadFile { get; init; }
    public IProgress<string>? Progress { get; init; }
}

/// <summary>A service that turns another program's song into one of this app's.</summary>
public interface ISongImporter
{
    string ImportLabel { get; }
    IReadOnlyList<string> ImportExtensions { get; }
    /// <summary>Why the importer cannot run here; null when it can.</summary>
    string? UnavailableReason { get; }
    /// <summary>True when the importer reads files from this computer's own disk only.</summary>
    bool NeedsLocalFile { get; }
    bool Recognises(string fileName, byte[] bytes);
    Task<Core.Song?> ImportAsync(SongImportRequest request, CancellationToken cancellationToken = default);
}
