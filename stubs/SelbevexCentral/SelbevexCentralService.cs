// Stand-in for: selbevex central, the online service (account sign-in, store, purchases, licences, beta
// access, publishing, buddies, reviews, cloud songs). The real service is not rebuilt. This stand-in runs in
// process and keeps its state in one folder that every program on this computer shares
// ("selbevex-central-standin" under the user's local application data, or the folder SELBEVEX_CENTRAL_STATE
// names), holding every account that signed in there; which account a program is signed in as is kept in
// that program's own secrets. It signs in a name typed on this computer, answers every purchase as unpaid
// and every licence or beta-access check as refused, and lists what every account published, reviews and
// buddies back to the others. Nothing here touches the network.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>
/// selbevex central as the program sees it, stood in for on this computer: accounts signed in by name,
/// a store that holds what they published and licenses nothing, reviews, buddies and their messages, and
/// cloud songs in a local folder.
/// </summary>
public sealed partial class SelbevexCentralService : ServiceBase
{
    public const string ServiceId = "selbevex-central";

    /// <summary>The folder, under the user's local application data, that the stand-in keeps its state in.</summary>
    public const string StateFolderName = "selbevex-central-standin";

    /// <summary>The environment variable that points the stand-in's state at another folder.</summary>
    public const string StateVariable = "SELBEVEX_CENTRAL_STATE";

    private const string StateFile = "central.json";
    private const string LockFile = "central.lock";

    /// <summary>The secret the signed-in account's id is kept under, in this program's own secrets.</summary>
    private const string AccountSecret = "account";

    /// <summary>The secret the account key for sealed packages is kept under, as the program's module key store reads it.</summary>
    private const string ModuleKeySecret = "moduleKey";

    /// <summary>Said wherever the real service would have been asked for money or a licence.</summary>
    internal const string NoPurchases =
        "selbevex central is stood in for on this computer: nothing can be bought, and no licence is granted.";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly object gate = new();
    private readonly TypedNameSignIn signIn;
    private CentralState? state;
    private (DateTime Written, long Length) stateStamp;
    private string? signedInId;
    private bool signedInRead;

    public SelbevexCentralService()
    {
        signIn = new TypedNameSignIn(this);
    }

    public override string Id => ServiceId;
    public override string Name => "selbevex central";
    public override string Description =>
        "Your selbevex central account: the store, your licences, publishing, buddies and songs kept online. "
        + "In this build it is stood in for on this computer: you sign in with a name, what you publish is kept "
        + "here, and nothing can be bought.";
    public override string? Website => null;
    public override ServiceCapabilities Capabilities =>
        ServiceCapabilities.SongStorage | ServiceCapabilities.AudioLibrary | ServiceCapabilities.SamplePacks | ServiceCapabilities.Publishing;

    public override IServiceAuthenticator Authenticator => signIn;

    /// <summary>The signed-in account, while connected.</summary>
    public override ServiceAccount? Account
    {
        get
        {
            var account = Me;
            if (account is null || State != ServiceConnectionState.Connected) return null;
            return new ServiceAccount
            {
                Id = account.Id,
                DisplayName = account.Name,
                Details = ["Signed in on this computer since " + account.SignedInUtc.ToLocalTime().ToString("d MMMM yyyy"),
                           "selbevex central is stood in for here: nothing can be bought"],
            };
        }
    }

    /// <summary>Whether an account is signed in, connected or not.</summary>
    public bool HasSignIn => Me is not null;

    public override Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (StateFolder() is null)
        {
            LastError = "selbevex central's stand-in has no folder to keep its state in.";
            State = ServiceConnectionState.Error;
            return Task.CompletedTask;
        }
        LastError = null;
        State = HasSignIn ? ServiceConnectionState.Connected : ServiceConnectionState.SignedOut;
        return Task.CompletedTask;
    }

    public override Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        if (Me is { } me) Update(s => Find(s, me.Id).Pid = 0);
        HostEnvironment?.Secrets.ClearService(Id);
        signedInId = null;
        LastError = null;
        State = ServiceConnectionState.SignedOut;
        return Task.CompletedTask;
    }

    // ---- beta access ------------------------------------------------------------------------------

    /// <summary>Asks whether the account may run betas. The stand-in always refuses (false), and remembers when it was asked.</summary>
    public Task<bool?> CheckBetaAccessAsync(CancellationToken cancellationToken = default)
    {
        if (Me is { } me) Update(s => Find(s, me.Id).BetaCheckedUtc = DateTime.UtcNow);
        return Task.FromResult<bool?>(false);
    }

    /// <summary>Whether the account may run betas: never, here.</summary>
    public async Task<bool> HasBetaAccessAsync(CancellationToken cancellationToken = default)
        => await CheckBetaAccessAsync(cancellationToken).ConfigureAwait(false) == true;

    /// <summary>The answer of the last beta-access check and when it was given.</summary>
    public (bool Allowed, DateTime? CheckedUtc) CachedBetaAccess() => (false, Me?.BetaCheckedUtc);

    // ---- what a store item hands the wave browser --------------------------------------------------

    /// <summary>A loop of an installed studio loop pack, as an item's handle.</summary>
    public sealed record StudioLoopHandle(Guid PackId, Guid LoopId);

    /// <summary>A loop of a licensed legacy pack, as an item's handle.</summary>
    public sealed record PackLoopHandle(Selbevex.Legacy.Packs.LegacyChannelType Type, Selbevex.Legacy.Packs.LegacyLoopPack Pack,
        Selbevex.Legacy.Packs.LegacyLoop Loop);

    /// <summary>How a preset pack upload, art, preview or publish went.</summary>
    public sealed record PublishOutcome(bool Ok, string? Flc, string? Error);

    // ---- sign-in ------------------------------------------------------------------------------------

    /// <summary>
    /// Signing in by a name typed on this computer. The name is taken once the person confirms it in the
    /// dialog's field (Enter), so it isn't cut off while it is still being typed.
    /// </summary>
    private sealed class TypedNameSignIn(SelbevexCentralService owner) : IServiceAuthenticator
    {
        public string SignInLabel => "Sign in to selbevex central";

        public string? BlockedReason => StateFolder() is null
            ? "selbevex central's stand-in has no folder to keep an account in."
            : null;

        public Task<SignInSession> BeginSignInAsync(CancellationToken cancellationToken = default)
        {
            if (BlockedReason is { } blocked) throw new InvalidOperationException(blocked);
            owner.LastError = null;
            owner.State = ServiceConnectionState.SigningIn;
            return Task.FromResult(new SignInSession
            {
                Instructions = "selbevex central can't be reached from this build, so it is stood in for on this computer. "
                               + "Type the name to sign in as and press Enter.",
                NeedsPastedValue = true,
                PasteLabel = "Your name",
                PollInterval = TimeSpan.FromSeconds(1.5),
                Timeout = TimeSpan.FromMinutes(10),
            });
        }

        public Task<SignInStatus> PollAsync(SignInSession session, CancellationToken cancellationToken = default)
        {
            var typed = (session.PastedValue ?? "").Trim();
            if (typed.Length == 0) return Task.FromResult(SignInStatus.Waiting("Type your name and press Enter."));
            if (CheckName(typed) is { } wrong) return Task.FromResult(SignInStatus.Waiting(wrong));
            owner.SignInAs(typed);
            return Task.FromResult(SignInStatus.Succeeded("Signed in as " + typed + "."));
        }

        /// <summary>Why a name won't do; null when it will.</summary>
        private static string? CheckName(string name)
        {
            if (name.Length < 2) return "A name needs two letters at least.";
            if (name.Length > 32) return "That name is too long: 32 letters at most.";
            foreach (char c in name)
                if (!char.IsLetterOrDigit(c) && c is not (' ' or '_' or '-' or '.'))
                    return "A name may hold letters, digits, spaces and _ - . only.";
            return null;
        }
    }

    private void SignInAs(string name)
    {
        var id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(name.ToLowerInvariant())).AsSpan(0, 16)).ToString();
        var (key, signing) = Update(s =>
        {
            var account = s.Accounts.Find(a => a.Id == id);
            if (account is null) s.Accounts.Add(account = new StoredAccount { Id = id, Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) });
            account.Name = name;
            account.SignedInUtc = DateTime.UtcNow;
            account.Pid = Environment.ProcessId;
            if (s.SigningKey.Length == 0)
            {
                using var made = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                s.SigningKey = Convert.ToBase64String(made.ExportPkcs8PrivateKey());
            }
            using var signer = SigningKey(s);
            return (account.Key, Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo()));
        });
        HostEnvironment?.Secrets.Set(Id, AccountSecret, id);
        // The account key sealed packages are opened with, handed over as the real service's sign-in does.
        HostEnvironment?.Secrets.Set(Id, ModuleKeySecret,
            JsonSerializer.Serialize(new { key, keyVersion = 1, signingPublicKey = signing }));
        signedInId = id;
        signedInRead = true;
        LastError = null;
        State = ServiceConnectionState.Connected;
    }

    // ---- state on disk ------------------------------------------------------------------------------

    /// <summary>
    /// The folder the stand-in keeps its state in, shared by every program on this computer: the one
    /// <see cref="StateVariable"/> names, else the user's local application data's; null when there is neither.
    /// </summary>
    internal static string? StateFolder()
        => Environment.GetEnvironmentVariable(StateVariable) is { Length: > 0 } named ? named
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create) is { Length: > 0 } local
                ? Path.Combine(local, StateFolderName) : null;

    /// <summary>The account this program is signed in as; null when it is signed in as none.</summary>
    private StoredAccount? Me
    {
        get
        {
            if (!signedInRead && HostEnvironment is { } host)
            {
                signedInId = host.Secrets.Get(Id, AccountSecret);
                signedInRead = true;
            }
            return string.IsNullOrEmpty(signedInId) ? null : Load().Accounts.Find(a => a.Id == signedInId);
        }
    }

    private static StoredAccount Find(CentralState s, string id)
        => s.Accounts.Find(a => a.Id == id) ?? throw new ServiceAuthException("selbevex central has no such account any more.");

    private static ECDsa SigningKey(CentralState s)
    {
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(s.SigningKey), out _);
        return key;
    }

    /// <summary>A path under the state folder, its folder made; throws when there is no state folder.</summary>
    internal string PathIn(params string[] parts)
    {
        var folder = StateFolder() ?? throw new InvalidOperationException("selbevex central's stand-in has no folder to keep its state in.");
        var path = Path.Combine([folder, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    /// <summary>The stored state, read again whenever another program has written it since.</summary>
    private CentralState Load()
    {
        lock (gate)
        {
            var folder = StateFolder();
            if (folder is null) return state ??= new CentralState();
            var file = new FileInfo(Path.Combine(folder, StateFile));
            var stamp = file.Exists ? (file.LastWriteTimeUtc, file.Length) : default;
            if (state is not null && stamp == stateStamp) return state;
            try
            {
                state = file.Exists ? JsonSerializer.Deserialize<CentralState>(File.ReadAllText(file.FullName), Json) ?? new() : new();
            }
            catch (JsonException e)
            {
                HostEnvironment?.Log("[central] stored state unreadable, starting afresh: " + e.Message);
                state = new CentralState();
            }
            stateStamp = stamp;
            return state;
        }
    }

    /// <summary>Changes the state and writes it back, holding the state's lock file so no other program writes between.</summary>
    private T Update<T>(Func<CentralState, T> change)
    {
        lock (gate)
        {
            if (StateFolder() is null) return change(Load());
            using var held = HoldLock();
            state = null;
            var current = Load();
            var result = change(current);
            var file = PathIn(StateFile);
            var temporary = file + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(current, Json));
            File.Move(temporary, file, overwrite: true);
            var written = new FileInfo(file);
            stateStamp = (written.LastWriteTimeUtc, written.Length);
            return result;
        }
    }

    /// <summary>The state's lock file, opened for this program alone; waits while another program holds it.</summary>
    private FileStream HoldLock()
    {
        var path = PathIn(LockFile);
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 500)
            {
                Thread.Sleep(10);
            }
        }
    }

    private void Update(Action<CentralState> change) => Update(s => { change(s); return 0; });

    /// <summary>The signed-in account; throws the refusal the store gives when nobody is.</summary>
    private StoredAccount RequireAccount()
        => Me ?? throw new ServiceAuthException("not signed in to selbevex central.");

    /// <summary>The stand-in's stored state.</summary>
    private sealed class CentralState
    {
        public List<StoredAccount> Accounts { get; set; } = [];
        /// <summary>The key sealed packages are signed with (PKCS#8, base64), made on the first sign-in.</summary>
        public string SigningKey { get; set; } = "";
        public List<StoredBuddyLink> BuddyLinks { get; set; } = [];
        public List<StoredMessage> Messages { get; set; } = [];
        public long LastSeq { get; set; }
        public List<StoredReview> Reviews { get; set; } = [];
        public List<StoredModule> Modules { get; set; } = [];
        public List<StoredPresetPack> PresetPacks { get; set; } = [];
        public List<StoredContentPack> ContentPacks { get; set; } = [];
        public List<StoredLoopPack> LoopPacks { get; set; } = [];
    }

    private sealed class StoredAccount
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public DateTime SignedInUtc { get; set; }
        /// <summary>The account key sealed packages are opened with (32 bytes, base64).</summary>
        public string Key { get; set; } = "";
        public DateTime? BetaCheckedUtc { get; set; }
        /// <summary>The process of the program last signed in as it; 0 when it signed out.</summary>
        public int Pid { get; set; }
    }
}
