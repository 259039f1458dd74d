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

/// <summary>Where a service's connection stands.</summary>
public enum ServiceConnectionState
{
    NotConnected = 0,
    Connecting,
    Connected,
    Disconnected,
    Off,
    Offline,
    Pending,
    Running,
    Syncing,
    Publishing,
    Error,
    Failed,
    Expired,
    NeedsReconnect,
    NeedsSignIn,
    AuthenticationNeeded,
    EmailCode,
    Monetary,
    SigningIn,
    SignedIn,
    SignedOut,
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
    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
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

    /// <summary>Stops waiting on a sign-in that was started and not finished.</summary>
    protected virtual void AbandonSignIn()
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
