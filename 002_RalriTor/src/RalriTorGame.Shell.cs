using GustUI.Elements;
using GustUI.Models;
using GustUI.TraitValues;
using RalriTor.Data;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;

namespace RalriTor;

/// <summary>The shell: the welcome screen and what its buttons, cards and links ask for.</summary>
public partial class RalriTorGame
{
    private ModalWindowElement about;

    /// <summary>The frosted backdrop the welcome window is drawn with; none until the background art loads.</summary>
    public AcrylicLayer AppAcrylic { get; private set; }

    /// <summary>Shows the welcome screen: the about window in its welcome form, over the sequencer.</summary>
    private void ShowWelcome()
    {
        about?.Kill();
        about = AboutModal.GetAbout(window, Content, this, welcome: true);
        about.OnCloseRequested = RequestCloseAbout;
        window.AddChild(about, "about");
    }

    /// <summary>The About window without the welcome lists, over whatever is showing.</summary>
    public void ShowAbout()
    {
        about?.Kill();
        about = AboutModal.GetAbout(window, Content, this);
        window.AddChild(about, "about");
    }

    /// <summary>Builds the welcome screen again from the start, its intro included.</summary>
    public void RestartWelcome() => ShowWelcome();

    /// <summary>Closes the About or welcome window; with the sequencer closed, it comes back as at the start.</summary>
    public void RequestCloseAbout()
    {
        about?.Kill();
        about = null;
        if (LiveSequencer == null) ShowSequencer();
    }

    /// <summary>The welcome's New button: leaves the welcome for a new song.</summary>
    public void RequestNewProjectFromAbout()
    {
        RequestCloseAbout();
        MenuNewProject();
    }

    /// <summary>The welcome's Open button: leaves the welcome for the file browser.</summary>
    public void RequestOpenProjectFromAbout()
    {
        RequestCloseAbout();
        MenuOpenProject();
    }

    /// <summary>A template card or the New menu's template entry, from the welcome.</summary>
    public void RequestNewFromTemplate(SongTemplates.Template template)
    {
        RequestCloseAbout();
        NewFromTemplate(template);
    }

    /// <summary>A demo card on the welcome.</summary>
    public void RequestOpenDemo(string key)
    {
        RequestCloseAbout();
        MenuOpenDemo(key);
    }

    /// <summary>A recent song on the welcome.</summary>
    public void RequestOpenRecent(RecentProjects.Entry entry)
    {
        if (entry == null) return;
        RequestCloseAbout();
        if (!string.IsNullOrEmpty(entry.ServiceId))
        {
            var storage = ServiceHost.Registry?.SongStorages()
                .FirstOrDefault(s => string.Equals(s.Service.Id, entry.ServiceId, StringComparison.OrdinalIgnoreCase));
            if (storage is { Storage: not null } found)
            {
                var stored = new StorageEntry { Path = entry.Path, Handle = entry.Path, Name = entry.Name };
                RequestOpenServiceSong(found.Service, found.Storage, stored);
                return;
            }
            if (!string.IsNullOrEmpty(entry.LocalPath) && File.Exists(entry.LocalPath))
            {
                OpenSongFile(entry.LocalPath);
                return;
            }
            Toasts.Keep("\"" + entry.Name + "\" is kept by a service that is not on. Turn it on in Preferences › Services.");
            return;
        }
        if (!File.Exists(entry.Path))
        {
            Toasts.Keep("\"" + entry.Name + "\" is no longer at " + entry.Path + ".");
            return;
        }
        OpenSongFile(entry.Path);
    }

    /// <summary>A song kept by a service (a cloud demo, a recent cloud song): read through the service and opened.</summary>
    public void RequestOpenServiceSong(IMuzeService service, ISongStorage storage, StorageEntry entry)
    {
        if (service == null || storage == null || entry == null) return;
        RequestCloseAbout();
        Observe(OpenServiceSongAsync(service, storage, entry), "open \"" + (entry.SongName ?? entry.Name) + "\"");
    }

    /// <summary>The welcome's sign-in link: the selbevex central sign-in form.</summary>
    public void RequestCentralSignIn()
    {
        if (ServiceHost.Registry?.Find("selbevex-central") is not IMuzeService central)
        {
            Toasts.Keep("selbevex central is not part of this install.");
            return;
        }
        if (!ServiceHost.Registry.IsEnabled(central.Id)) ServiceHost.Registry.SetEnabled(central.Id, true);
        ServiceSignInDialog.Open(window, central, () => { });
    }
}
