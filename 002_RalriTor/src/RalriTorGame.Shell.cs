using GustUI.Elements;
using GustUI.Resources;
using GustUI.TraitValues;
using RalriTor.Data;

namespace RalriTor;

/// <summary>The shell: the welcome screen and the windows the shell opens over it.</summary>
public partial class RalriTorGame
{
    private ModalWindowElement about;

    /// <summary>The frosted backdrop the welcome window is drawn with; none until the background art loads.</summary>
    public AcrylicLayer AppAcrylic { get; private set; }

    /// <summary>The window every screen hangs from.</summary>
    public WindowElement RootWindow => window;

    /// <summary>Shows the welcome screen: the about window in its welcome form.</summary>
    private void ShowWelcome()
    {
        about?.Kill();
        about = AboutModal.GetAbout(window, Content, this, welcome: true);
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

    public void RequestCloseAbout()
    {
        about?.Kill();
        about = null;
    }
}
