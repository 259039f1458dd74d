namespace Selbevex.Core;

/// <summary>Where a module a song uses stands for this person on this machine.</summary>
public enum ModuleResolutionState
{
    /// <summary>Installed and usable: nothing to do.</summary>
    Satisfied = 0,
    /// <summary>Licensed but not installed here: it will install.</summary>
    Owned = 1,
    /// <summary>Free to claim.</summary>
    Free = 2,
    /// <summary>Free for now, as an introduction.</summary>
    Introductory = 3,
    /// <summary>Sold in the store and not licensed.</summary>
    NeedsPurchase = 4,
    /// <summary>Not licensed: the device plays bypassed.</summary>
    Unowned = 5,
    /// <summary>Can be heard in this song through a listen copy, not used in others.</summary>
    Audition = 6,
    /// <summary>The song's own licence lets it be heard without one.</summary>
    CanRenderWithoutThis = 7,
    /// <summary>Signed out, so ownership can't be checked.</summary>
    SignInRequired = 8,
    NeedsAccount = 9,
    /// <summary>Removed from selbevex central.</summary>
    Retired = 10,
    /// <summary>Needs a newer app.</summary>
    AppTooOld = 11,
    NeedsNewerRuntime = 12,
    /// <summary>The store could not be asked.</summary>
    Unavailable = 13,
    /// <summary>The store does not list it.</summary>
    NotInStore = 14,
    /// <summary>Not installed; nothing more is known yet.</summary>
    Missing = 15,
    NotInstalled = 16,
    /// <summary>Installed, and a version to fetch is waiting.</summary>
    NeedsDownload = 17,
    /// <summary>Installed, but older than the version the song uses.</summary>
    PresentButStale = 18,
}

/// <summary>One module a song (or the store's Get button) needs, and how it resolves.</summary>
public sealed record ModuleRequirement(ModuleRef Ref, ModuleResolutionState State, ModuleStoreFacts? Facts,
    bool WantsDownload, string Reason)
{
    public string Name => Ref.Name;
    public string AuthorName => Ref.AuthorName;

    /// <summary>The bypass reason a device takes while this stays unresolved.</summary>
    public string ReasonKey => Reason;

    /// <summary>Heard in the song only through a listen copy fetched from selbevex central.</summary>
    public bool WantsListenGrant => State == ModuleResolutionState.Audition && !WantsDownload;

    /// <summary>The person may hear it in this song.</summary>
    public bool CanHear => State is ModuleResolutionState.Satisfied or ModuleResolutionState.Audition
        or ModuleResolutionState.CanRenderWithoutThis
        || Ref.Permissions?.LicenceToHear == true;

    /// <summary>Licensed, so installing needs nothing more.</summary>
    public bool CanInstallNow => Facts is { Entitled: true } && !Blocked;

    /// <summary>Free in the store and not yet claimed.</summary>
    public bool CanClaim => !Blocked && Facts is { InCatalogue: true, Entitled: false } f && f.Price <= 0;

    /// <summary>Sold in the store and not licensed.</summary>
    public bool CanBuy => !Blocked && Facts is { InCatalogue: true, Entitled: false } f && f.Price > 0;

    private bool Blocked => State is ModuleResolutionState.Satisfied or ModuleResolutionState.Retired
        or ModuleResolutionState.AppTooOld or ModuleResolutionState.NeedsNewerRuntime;
}

/// <summary>How an install from the store ended: null <see cref="Failure"/> when it worked.</summary>
public sealed record ModuleInstallOutcome(string? Failure, bool NeedsSignIn)
{
    public static ModuleInstallOutcome Succeeded { get; } = new(null, false);

    public static ModuleInstallOutcome Failed(string failure, bool needsSignIn = false) => new(failure, needsSignIn);
}
