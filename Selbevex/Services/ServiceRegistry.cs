namespace Selbevex.Services;

/// <summary>
/// Every service the program knows, which of them are switched on, and their connections. Switching a
/// service on connects it, switching it off disconnects it, and any change is reported through
/// <see cref="Changed"/>. Its awaits come back to the calling thread, so a change that follows a connection
/// is raised there.
/// </summary>
public sealed class ServiceRegistry
{
    private readonly ServiceEnvironment environment;
    private readonly Func<string, bool> isEnabled;
    private readonly Action<string, bool> setEnabled;
    private readonly List<IMuzeService> services = [];
    private readonly object gate = new();

    /// <param name="environment">What the services are handed on registering.</param>
    /// <param name="isEnabled">Reads whether a service (by id) is switched on.</param>
    /// <param name="setEnabled">Stores whether a service is switched on.</param>
    public ServiceRegistry(ServiceEnvironment environment, Func<string, bool> isEnabled, Action<string, bool> setEnabled)
    {
        this.environment = environment ?? throw new ArgumentNullException(nameof(environment));
        this.isEnabled = isEnabled ?? throw new ArgumentNullException(nameof(isEnabled));
        this.setEnabled = setEnabled ?? throw new ArgumentNullException(nameof(setEnabled));
    }

    /// <summary>Raised when a service is registered, switched on or off, or its connection changes.</summary>
    public event Action? Changed;

    /// <summary>Every registered service, in the order registered.</summary>
    public IReadOnlyList<IMuzeService> All
    {
        get { lock (gate) return services.ToList(); }
    }

    /// <summary>
    /// Adds a service. A second service with an id already taken (a plugin repeating a built-in one, say) is
    /// refused and logged, so one id always names one service.
    /// </summary>
    public void Register(IMuzeService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        lock (gate)
        {
            if (services.Any(s => string.Equals(s.Id, service.Id, StringComparison.OrdinalIgnoreCase)))
            {
                environment.Log($"[services] a second service with the id \"{service.Id}\" was not registered");
                return;
            }
            services.Add(service);
        }
        if (service is ServiceBase withEnvironment) withEnvironment.Attach(environment);
        service.StateChanged += _ => Changed?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>The service with the id; null when none is registered.</summary>
    public IMuzeService? Find(string id)
    {
        lock (gate) return services.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public bool IsEnabled(string id) => isEnabled(id);

    /// <summary>Switches a service on (and connects it) or off (and disconnects it).</summary>
    public void SetEnabled(string id, bool enabled)
    {
        if (isEnabled(id) == enabled) return;
        setEnabled(id, enabled);
        Changed?.Invoke();
        if (Find(id) is not { } service) return;
        _ = enabled ? ConnectAsync(service) : DisconnectAsync(service);
    }

    /// <summary>Connects every switched-on service, all at once; a failure stays on its own service.</summary>
    public Task ConnectEnabledAsync()
        => Task.WhenAll(All.Where(s => isEnabled(s.Id)).Select(ConnectAsync));

    /// <summary>Disconnects a service and, when it is switched on, connects it again.</summary>
    public async Task ReconnectAsync(string id)
    {
        if (Find(id) is not { } service) return;
        await DisconnectAsync(service);
        if (isEnabled(id)) await ConnectAsync(service);
    }

    /// <summary>The switched-on services that import songs.</summary>
    public IEnumerable<(IMuzeService Service, ISongImporter Importer)> SongImporters() => Enabled<ISongImporter>(ServiceCapabilities.Importing);

    /// <summary>The switched-on services that store songs.</summary>
    public IEnumerable<(IMuzeService Service, ISongStorage Storage)> SongStorages() => Enabled<ISongStorage>(ServiceCapabilities.SongStorage);

    /// <summary>The switched-on services that offer waves.</summary>
    public IEnumerable<(IMuzeService Service, IWaveSource Source)> WaveSources() => Enabled<IWaveSource>(ServiceCapabilities.AudioLibrary);

    /// <summary>The switched-on services a song can be published to.</summary>
    public IEnumerable<(IMuzeService Service, IPublishTarget Target)> PublishTargets() => Enabled<IPublishTarget>(ServiceCapabilities.Publishing);

    /// <summary>The switched-on services that sell packs.</summary>
    public IEnumerable<(IMuzeService Service, IPackStore Store)> PackStores() => Enabled<IPackStore>(ServiceCapabilities.SamplePacks);

    /// <summary>
    /// The switched-on services that implement <typeparamref name="T"/> and say they offer it now: a service
    /// can carry an offer that only applies on some machines (a storage that is there only when its folder is).
    /// </summary>
    private IEnumerable<(IMuzeService, T)> Enabled<T>(ServiceCapabilities offer) where T : class
    {
        foreach (var service in All)
            if (service is T typed && service.Capabilities.HasFlag(offer) && isEnabled(service.Id))
                yield return (service, typed);
    }

    private Task ConnectAsync(IMuzeService service) => Guard(service, () => service.ConnectAsync(), "connect");

    private Task DisconnectAsync(IMuzeService service) => Guard(service, () => service.DisconnectAsync(), "disconnect");

    /// <summary>Runs a connection call so that one service failing is logged and reaches nobody else.</summary>
    private async Task Guard(IMuzeService service, Func<Task> call, string what)
    {
        try
        {
            await call();
        }
        catch (Exception e)
        {
            environment.Log($"[services] {service.Id} could not {what}: {ServiceBase.Describe(e)}");
        }
        Changed?.Invoke();
    }
}

/// <summary>The groups the services page sorts services into, one tab each.</summary>
public enum ServiceGroup
{
    /// <summary>Where songs are kept.</summary>
    Songs,
    /// <summary>Where loops, samples and packs come from.</summary>
    Sounds,
    /// <summary>Where finished songs go.</summary>
    Sharing,
    /// <summary>Other programs' songs brought in.</summary>
    Import,
    /// <summary>Everything else: accounts, friends, presence.</summary>
    Other,
}

/// <summary>Sorts services into <see cref="ServiceGroup"/>s and names the groups.</summary>
public static class ServiceGroups
{
    /// <summary>The group a service belongs to by what it offers; the first of its offers decides.</summary>
    public static ServiceGroup Classify(ServiceCapabilities capabilities)
    {
        if (capabilities.HasFlag(ServiceCapabilities.SongStorage)) return ServiceGroup.Songs;
        if (capabilities.HasFlag(ServiceCapabilities.AudioLibrary) || capabilities.HasFlag(ServiceCapabilities.SamplePacks))
            return ServiceGroup.Sounds;
        if (capabilities.HasFlag(ServiceCapabilities.Publishing)) return ServiceGroup.Sharing;
        if (capabilities.HasFlag(ServiceCapabilities.Importing)) return ServiceGroup.Import;
        return ServiceGroup.Other;
    }

    /// <summary>The groups that hold at least one of the services, in tab order.</summary>
    public static IReadOnlyList<ServiceGroup> Visible(IEnumerable<ServiceCapabilities> services)
    {
        var used = services.Select(Classify).ToHashSet();
        return Enum.GetValues<ServiceGroup>().Where(used.Contains).ToList();
    }

    /// <summary>The group to open on: the one last shown when it is still there, else the first; null when there are none.</summary>
    public static ServiceGroup? Opening(IReadOnlyList<ServiceGroup> groups, ServiceGroup? last)
    {
        if (groups.Count == 0) return null;
        return last is { } wanted && groups.Contains(wanted) ? wanted : groups[0];
    }

    public static string Label(ServiceGroup group) => group switch
    {
        ServiceGroup.Songs => "Songs",
        ServiceGroup.Sounds => "Sounds",
        ServiceGroup.Sharing => "Sharing",
        ServiceGroup.Import => "Import",
        _ => "Other",
    };

    public static string Description(ServiceGroup group) => group switch
    {
        ServiceGroup.Songs => "Where your songs are kept and opened from.",
        ServiceGroup.Sounds => "Where loops, samples and packs come from.",
        ServiceGroup.Sharing => "Where a finished song can be sent.",
        ServiceGroup.Import => "Songs made in other programs, brought in.",
        _ => "Accounts and everything else.",
    };
}
