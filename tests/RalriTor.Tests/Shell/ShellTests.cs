/*
 * Exercises the shell through the shared running program. It checks the welcome screen's contents
 * and that About, Credits with its licence list, and Help open and close. It checks that
 * Preferences write their choices to the store folder and refuse an out-of-range port. It also
 * checks the control API's tree, screenshot, origin check and posted menu clicks. Buttons are
 * found by their text and clicked by firing their release trait directly, while menu items go
 * through the control server's click endpoint.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.TraitValues;
using RalriTor;
using RalriTor.Data;
using Xunit;

namespace RalriTor.Tests.Shell;

/// <summary>The shell's jobs, in the running program: the welcome screen, About/Credits/Help, Preferences and the control API.</summary>
[Collection("studio")]
public sealed class ShellTests
{
    private readonly StudioFixture studio;

    public ShellTests(StudioFixture studio) => this.studio = studio;

    /// <summary>
    /// A new client per call, aimed at the fixture's loopback control port; the caller disposes it.
    /// </summary>
    private HttpClient Http() => new() { BaseAddress = new Uri($"http://127.0.0.1:{studio.Port}/") };

    /// <summary>
    /// Depth-first search for the first button whose text matches exactly, or null;
    /// WindowsAndPickersTests uses it too.
    /// </summary>
    internal static BasicButtonElement Button(Element root, string text)
    {
        if (root is BasicButtonElement button && button.Text == text) return button;
        foreach (var child in root.Children.Items)
            if (Button(child, text) is { } hit) return hit;
        return null;
    }

    /// <summary>
    /// Fires the button's release trait with a click event for that button, as a pointer release on
    /// it would.
    /// </summary>
    private static void Click(BasicButtonElement button)
        => button.FindTrait<GustUI.Traits.OnMouseRelease>().Fire(new ClickEventArgs { Element = button });

    [Fact]
    public void StartsOnTheWelcomeScreenWithTheLogoAndNewAndOpen()
    {
        studio.Game.RestartWelcome();
        studio.Frames(3);
        var about = StudioFixture.Find(studio.Window, "about");
        Assert.NotNull(about);
        Assert.NotNull(StudioFixture.Find(about, "logo-lockup"));
        Assert.NotNull(Button(about, "New project"));
        Assert.NotNull(Button(about, "Open project"));
    }

    [Fact]
    public void AboutCreditsWithLicencesAndHelpOpenAndClose()
    {
        studio.Game.ShowAbout();
        studio.Frames(2);
        var about = StudioFixture.Find(studio.Window, "about");
        Click(Button(about, "Close"));
        studio.Frames(2);
        Assert.Null(StudioFixture.Find(studio.Window, "about"));

        CreditsModal.Show(studio.Window);
        studio.Frames(2);
        var credits = StudioFixture.Find(studio.Window, "credits");
        Click(Button(credits, "Licences"));
        studio.Frames(2);
        var licences = (ModalWindowElement)StudioFixture.Find(studio.Window, "licences");
        Assert.NotNull(licences);
        Assert.True(licences.Content.Children.Count > 2, "the licence texts are listed");
        Click(Button(licences, "Close"));
        Click(Button(credits, "Close"));
        studio.Frames(2);
        Assert.Null(StudioFixture.Find(studio.Window, "credits"));
        Assert.Null(StudioFixture.Find(studio.Window, "licences"));

        HelpModal.Show(studio.Window);
        studio.Frames(2);
        var help = (ModalWindowElement)StudioFixture.Find(studio.Window, "help");
        Assert.NotNull(help);
        help.Close();
        studio.Frames(2);
        Assert.Null(StudioFixture.Find(studio.Window, "help"));
    }

    [Fact]
    public void PreferencesKeepTheThemeScaleAndReopenChoiceAndRefuseABadPort()
    {
        int portBefore = UserPreferences.ControlApiPort;
        bool reopenBefore = UserPreferences.ReopenLastSong;
        // Picks the theme that is not current, so the stored value can only match if the change
        // was saved.
        string theme = UserPreferences.ThemeMode == "light" ? "dark" : "light";
        var modal = PreferencesModal.GetPreferences(studio.Window, studio.Game);
        studio.Window.AddChild(modal, "Preferences");
        studio.Frames(2);
        using var http = Http();
        // Clicks by text through the control API, which must answer 200 OK, then runs three frames
        // for the result to show.
        void ClickText(string text)
        {
            var posted = studio.Await(http.PostAsync("click", new StringContent("{\"text\":\"" + text + "\"}", Encoding.UTF8, "application/json")));
            Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
            studio.Frames(3);
        }

        // General: reopen the last song.
        var toggle = (ToggleSwitchElement)StudioFixture.Find(modal, "reopenLastSongRow").Children.Get("toggle");
        toggle.Value = !reopenBefore;

        // Appearance: the theme from its menu, and a scale of its own instead of the system's.
        ClickText("Appearance");
        // The theme is chosen from a dropdown, which opens on a click before its item can be
        // picked.
        Click((BasicButtonElement)StudioFixture.Find(modal, "themeRow").Children.Get("dropdown"));
        studio.Frames(2);
        ClickText(theme == "light" ? "Light" : "Dark");
        var dpi = StudioFixture.Find(modal, "dpiRow");
        var system = (ToggleSwitchElement)dpi.Children.Get("toggle");
        // The system-scale toggle is turned off first so the slider's value becomes an override.
        system.Value = false;
        var slider = (SliderElement)dpi.Children.Get("slider");
        slider.Value = 1f;

        // Advanced: a port out of range is not taken.
        ClickText("Advanced");
        var field = (TextFieldElement)StudioFixture.Find(modal, "controlApiPortRow").Children.Get("field");
        field.Text = "70000";
        // The handler is called by hand with the same text, as typing would report it.
        field.OnTextChanged?.Invoke("70000");

        Click(Button(modal, "Okay"));
        studio.Frames(2);
        // Reads one stored preference from its own text file under the data root's store folder.
        string Stored(string key) => File.ReadAllText(Path.Combine(studio.DataRoot, "store", "selbevex.prefs." + key + ".txt"));
        // The reopen switch is stored as 1 or 0.
        Assert.Equal(!reopenBefore ? "1" : "0", Stored("reopenLastSong"));
        Assert.Equal(theme, Stored("themeMode"));
        Assert.NotNull(UserPreferences.DpiScaleOverride);
        // The scale is compared as invariant-culture text, the form it is stored in.
        Assert.Equal(UserPreferences.DpiScaleOverride!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), Stored("dpiScale"));
        // 70000 is out of range, so the port read before the dialog is kept.
        Assert.Equal(portBefore, UserPreferences.ControlApiPort);
    }

    [Fact]
    public void ControlApiListsTheTreeTakesAScreenshotAndRefusesAWebPage()
    {
        studio.Game.RestartWelcome();
        studio.Frames(3);
        using var http = Http();

        string tree = studio.Await(http.GetStringAsync("tree"));
        Assert.Contains("\"about\"", tree);
        Assert.Contains("logo-lockup", tree);

        byte[] png = studio.Await(http.GetByteArrayAsync("screenshot"));
        Assert.True(png.Length > 1000);
        // The reply must start with the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);

        var fromPage = new HttpRequestMessage(HttpMethod.Get, "tree");
        // A request carrying a web page's Origin header is refused with 403 Forbidden.
        fromPage.Headers.Add("Origin", "https://example.com");
        var refused = studio.Await(http.SendAsync(fromPage));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }

    [Fact]
    public void APostedClickOnTheAboutMenuOpensAbout()
    {
        studio.Game.RequestCloseAbout();
        studio.Frames(3);
        Assert.Null(StudioFixture.Find(studio.Window, "about"));
        using var http = Http();
        StringContent Body(string json) => new(json, Encoding.UTF8, "application/json");

        // Clicking Help first, then About, opens the About window through the menus, as a user
        // would.
        var help = studio.Await(http.PostAsync("click", Body("{\"text\":\"Help\"}")));
        Assert.Equal(HttpStatusCode.OK, help.StatusCode);
        studio.Frames(3);
        var about = studio.Await(http.PostAsync("click", Body("{\"text\":\"About\"}")));
        Assert.Equal(HttpStatusCode.OK, about.StatusCode);
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "about") != null);
    }
}
