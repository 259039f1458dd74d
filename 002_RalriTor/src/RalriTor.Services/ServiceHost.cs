using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Services;

namespace RalriTor.Data
{
    /// <summary>
    /// The single composition root for the service system.
    ///
    /// It builds the registry, and a service that needs a platform
    /// capability reaches it through the environment built here rather than
    /// through the code naming the implementation.
    /// </summary>
    public static class ServiceHost
    {
        /// <summary>
        /// Flags are stored as prefix + id, e.g. "selbevex.services.enabled.demos". Changing a
        /// prefix orphans every value already stored.
        /// </summary>
        private const string EnabledKeyPrefix = "selbevex.services.enabled.";
        /// <summary>
        /// Settings are stored as prefix + service + "." + key, e.g. service "demos" with key "x"
        /// gives "selbevex.services.setting.demos.x".
        /// </summary>
        private const string SettingKeyPrefix = "selbevex.services.setting.";

        private static ServiceRegistry registry;
        private static ServiceEnvironment environment;

        public static ServiceRegistry Registry => registry;
        public static bool Started => registry != null;

        /// <summary>
        /// The secret store's self-description, for the settings UI.
        /// </summary>
        public static string SecretProtection => environment?.Secrets.ProtectionDescription ?? "";

        /// <summary>
        /// False when the host reports no network. Lets a service skip a
        /// network call that will only fail.
        /// </summary>
        public static bool NetworkAvailable => environment?.NetworkAvailable ?? false;

        /// <summary>
        /// The HttpClient the environment was built with, for any service
        /// that needs it. Null before EnsureStarted.
        /// </summary>
        public static System.Net.Http.HttpClient Http => environment?.Http;

        /// <summary>
        /// Before EnsureStarted, every call hands out a fresh memory cache, so nothing cached then
        /// is kept between calls.
        /// </summary>
        public static IServiceCache CacheFor(string serviceId) => environment?.CacheFor(serviceId) ?? new MemoryServiceCache();

        public static IServiceSecretStore NewSecretStore()
        {
            return CreateSecretStore();
        }

        /// <summary>
        /// Runs a service's URL through the same proxy mapping the rest of
        /// the app uses. A service must not do this itself.
        /// </summary>
        public static string ResolveUrl(string serviceId, string absoluteUrl) =>
            environment?.ResolveUrl(serviceId, absoluteUrl) ?? absoluteUrl;

        /// <summary>
        /// Raised whenever the set of services or any connection state changes.
        /// The settings page subscribes so it can repaint.
        /// </summary>
        public static event Action Changed;

        public static void EnsureStarted(HttpClient appHttp)
        {
            // Only the first call builds anything. Later calls return here, and the client they
            // pass is not used.
            if (registry != null) return;

            // The environment must exist before the registry, which takes it as an argument.
            environment = new ServiceEnvironment(
                http: CreateHttpClient(appHttp),
                secrets: CreateSecretStore(),
                settings: (serviceId, key) => ReadSetting(serviceId, key),
                saveSetting: (serviceId, key, value) => WriteSetting(serviceId, key, value),
                cacheRoot: CacheRoot(),
                machine: MachineName(),
                operatingSystem: OperatingSystemName(),
                proxyBase: ProxyBase(),
                networkAvailable: DetectNetworkAvailable(),
                log: message => Console.WriteLine(message),
                openBrowser: url => OpenBrowser(url));

            // A stored "1" means enabled and any other stored value means disabled. With nothing
            // stored, only "local-folder" (in any case) starts on. ApplyFirstRunDefaults writes
            // "1" first for the ids it lists.
            registry = new ServiceRegistry(environment,
                id => BrowserStore.Get(EnabledKeyPrefix + id) switch
                {
                    // Stored, so honour it.
                    { Length: > 0 } v => v == "1",
                    // Not stored yet: only the local folder starts enabled.
                    _ => string.Equals(id, "local-folder", StringComparison.OrdinalIgnoreCase)
                },
                (id, value) => BrowserStore.Set(EnabledKeyPrefix + id, value ? "1" : "0"));

            registry.Register(new LocalDiskService());
            // The songs that ship with the build: no connection, no network.
            registry.Register(new DemoLibraryService());
            registry.Register(new LegacySongImportService());
            registry.Register(new Selbevex.Services.Providers.Reaper.ReaperImportService());
            Selbevex.Services.Providers.Reaper.ReaperImportService.InstalledInstrumentsProvider = ImportInstruments.Gather;
            registry.Register(new LocalPublishService());
            registry.Register(new Selbevex.Services.Providers.LocalFolder.LocalFolderService());
            // Shared so the Discord service works with the same central
            // service instead of opening a second one.
            var selbevex = new Selbevex.Services.Providers.SelbevexCentral.SelbevexCentralService();
            registry.Register(selbevex);
            // Loop packs: Installed names the cached packs, Open reads one
            // back, Rehydrate rebuilds a song and Install caches a pack's
            // bytes and hands back its id.
            Selbevex.Services.StudioLoopPacks.Installed = () =>
            {
                var ids = new System.Collections.Generic.List<Guid>();
                foreach (var pack in InstalledLoopPacks.Current.All) ids.Add(pack.Id);
                return ids;
            };
            Selbevex.Services.StudioLoopPacks.Open = id => InstalledLoopPacks.Current.Open(id);
            Selbevex.Services.StudioLoopPacks.Rehydrate = SongRehydration.Rehydrate;
            Selbevex.Services.StudioLoopPacks.Install = (fileName, bytes, flc) =>
                InstalledLoopPacks.Current.Install(fileName, bytes, flc).Id;
            var discord = new Selbevex.Services.Providers.SelbevexCentral.SelbevexDiscordService(selbevex);
            registry.Register(discord);
            foreach (var plugin in ServicePluginLoader.Discover(PluginFolders(), message => Console.WriteLine(message)))
                registry.Register(plugin);

            // One place that turns a registry change into a UI repaint AND a
            // licensed pack pull.
            registry.Changed += () =>
            {
                Changed?.Invoke();
                // This returns at once unless central is connected, and it pulls at most once.
                PullLicensedPacks();
            };

            // Installed preset packs are opened straight away, before anyone
            // picks a song.
            try
            {
                // A failure here is logged and does not stop startup.
                var opened = InstalledModules.Current.OpenPresetPacks();
                if (opened > 0) Console.WriteLine($"[presets] opened {opened} installed preset pack(s)");
            }
            catch (Exception e) { Console.WriteLine("[presets] installed packs could not be opened: " + e.Message); }

            // This is not awaited, so EnsureStarted returns before any service connects. Results
            // arrive through Changed.
            registry.ConnectEnabledAsync();
        }

        /// <summary>
        /// Drives every enabled service that wants a per-frame tick.
        /// Called with the song's tempo and whether the transport is playing.
        /// </summary>
        public static void TickServices(double songBpm, bool transportPlaying)
        {
            // Before EnsureStarted this does nothing.
            if (registry == null) return;
            foreach (var service in registry.All)
            {
                // Services that are disabled or have no tick are skipped. One failing tick is
                // logged and the others still run this frame.
                if (service is not IServiceFrameTick ticking) continue;
                if (!registry.IsEnabled(service.Id)) continue;
                try { ticking.Tick(songBpm, transportPlaying); }
                catch (Exception ex) { Console.WriteLine($"[services] {service.Id} tick failed: {ex.Message}"); }
            }
        }

        private static IEnumerable<string> PluginFolders()
        {
            // The browser gets no plugin folders.
            if (OperatingSystem.IsBrowser()) yield break;
            // Next to the entry assembly.
            yield return Path.Combine(AppContext.BaseDirectory, "services");
            // In the app bundle's Resources folder.
            yield return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", "services"));
            // Under the user's application data.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // When there is no application-data folder, that location is skipped.
            if (!string.IsNullOrEmpty(appData)) yield return Path.Combine(appData, "selbevex", "services");
        }

        // ---- pack sync -------------------------------------------------
        //
        // Once selbevex central is connected a pack sync is requested once.
        // A handler set later still gets the request.

        public static Action OnPackSyncRequested
        {
            get => packSyncHandler;
            // Once a sync has been requested, every handler assigned afterwards runs once at
            // assignment.
            set
            {
                packSyncHandler = value;
                if (packSyncRequested && value != null) value();
            }
        }

        private static Action packSyncHandler;
        private static bool packSyncRequested;
        private static int packPullStarted;

        private static void PullLicensedPacks()
        {
            var central = registry?.Find("selbevex-central");
            if (central is null || central.State != ServiceConnectionState.Connected) return;
            // The exchange lets only the first caller through, even if Changed fires on several
            // threads. The flag never resets, so the pull happens once per process.
            if (Interlocked.Exchange(ref packPullStarted, 1) != 0) return;

            // The flag is set before the handler runs, so a handler assigned later still sees the
            // request.
            packSyncRequested = true;
            packSyncHandler?.Invoke();
        }

        /// <summary>Turns on what a first run should work with.</summary>
        public static void ApplyFirstRunDefaults()
        {
            foreach (var id in new[]
            {
                "local-disk", "selbevex-central", DemoLibraryService.ServiceId,
                "publish-local", "selbevex-discord",
                "import-selbevex3", "import-reaper"
            })
            {
                // Only unset flags are written, so a service the user turned off ("0") stays off.
                var stored = BrowserStore.Get(EnabledKeyPrefix + id);
                if (string.IsNullOrEmpty(stored)) BrowserStore.Set(EnabledKeyPrefix + id, "1");
            }
        }

        /// <summary>The same settings store the rest of the app uses.</summary>
        private static string ReadSetting(string serviceId, string key) =>
            BrowserStore.Get(SettingKeyPrefix + serviceId + "." + key);

        /// <summary>
        /// A null value is saved as "", which GetSetting treats as nothing stored.
        /// </summary>
        private static void WriteSetting(string serviceId, string key, string value) =>
            BrowserStore.Set(SettingKeyPrefix + serviceId + "." + key, value ?? "");

        /// <summary>
        /// A service setting, for service code that only holds the settings
        /// page and not ServiceEnvironment (plugins). Returns the fallback
        /// when nothing is stored.
        /// </summary>
        public static string GetSetting(string serviceId, string key, string fallback = "")
        {
            var stored = ReadSetting(serviceId, key);
            // An empty stored value counts as missing and yields the fallback.
            return string.IsNullOrEmpty(stored) ? fallback : stored;
        }

        public static void SetSetting(string serviceId, string key, string value)
            => WriteSetting(serviceId, key, value);

        public static string GetSecretPresenceMarker(string serviceId, string key)
        {
            // This returns only "stored" or "", never the secret, so the UI can show whether a
            // secret is set.
            var text = environment?.Secrets.Get(serviceId, key);
            return string.IsNullOrEmpty(text) ? "" : "stored";
        }

        public static void SetSecret(string serviceId, string key, string value)
        {
            // Before EnsureStarted the environment is null, so nothing is stored and the reconnect
            // below does nothing.
            environment?.Secrets.Set(serviceId, key, value);
            // The reconnect is not awaited, so a new secret takes effect without a restart. Its
            // result shows through State, LastError and Changed.
            _ = ReconnectAsync(serviceId);
        }

        /// <summary>
        /// Drop any cached connection state and reconnect. The result lands
        /// on the service's State / LastError and the Changed event, which
        /// the settings page repaints from.
        /// </summary>
        public static Task ReconnectAsync(string serviceId)
        {
            // Before EnsureStarted this is already complete.
            return registry?.ReconnectAsync(serviceId) ?? Task.CompletedTask;
        }

        public static void ReconnectLater(string serviceId)
        {
            _ = ReconnectAsync(serviceId);
        }

        private static HttpClient CreateHttpClient(System.Net.Http.HttpClient appHttp)
        {
            // The app's client goes unused here: services get their own
            // client with a long timeout.
            return new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        }

        private static string CacheRoot() => AppDataRoot.Folder("servicecache");

        private static string MachineName() => System.Environment.MachineName;

        private static string OperatingSystemName() => System.Environment.OSVersion.VersionString;

        private static string ProxyBase() => null;

        private static bool DetectNetworkAvailable() => true;

        private static bool OpenBrowser(string url)
        {
            try
            {
                // UseShellExecute hands the URL to the OS default handler. Without it,
                // Process.Start would try to run the URL as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                   {
                       UseShellExecute = true
                   });
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("[services] could not open a browser: " + e.Message);
                return false;
            }
        }

        private static IServiceSecretStore CreateSecretStore() => new DpapiSecretStore();

        // ---- the settings store, named once ----------------------------

        /// <summary>
        /// The key-value store behind settings and the enabled flags,
        /// wrapped in one place. Here it is DesktopStore.
        /// </summary>
        private static class BrowserStore
        {
            public static string Get(string key) => DesktopStore.Get(key);
            public static void Set(string key, string value) => DesktopStore.Set(key, value);
        }

        private sealed class BrowserSecretStore : IServiceSecretStore
        {
            private const string Prefix = "selbevex.services.secret.";
            private const string IndexPrefix = "selbevex.services.secretindex.";

            public string ProtectionDescription => "Stored in this browser's local storage";

            public string Get(string serviceId, string key)
            {
                var stored = BrowserStore.Get(Prefix + serviceId + "." + key);
                return string.IsNullOrEmpty(stored) ? null : stored;
            }

            public void Set(string serviceId, string key, string value)
            {
                BrowserStore.Set(Prefix + serviceId + "." + key, value ?? "");
                Remember(serviceId, key);
            }

            public void ClearService(string serviceId)
            {
                foreach (var key in Index(serviceId))
                    BrowserStore.Set(Prefix + serviceId + "." + key, "");
                BrowserStore.Set(IndexPrefix + serviceId, "");
            }

            private static List<string> Index(string serviceId)
            {
                var current = BrowserStore.Get(IndexPrefix + serviceId) ?? "";
                return new List<string>(current.Split(',', StringSplitOptions.RemoveEmptyEntries));
            }

            private static void Remember(string serviceId, string key)
            {
                var keys = Index(serviceId);
                if (keys.Contains(key)) return;
                keys.Add(key);
                BrowserStore.Set(IndexPrefix + serviceId, string.Join(",", keys));
            }
        }
    }
}
