using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using RalriTor.Data;
using Selbevex.Services;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using static GustUI.UIFont;
using Microsoft.Xna.Framework;

using TT = GustUI.Elements.TextTabsElement;

namespace RalriTor;

/// <summary>The <c>Services</c> tab: per-service status, sign-in, toggles, and website links.
/// Lives <i>inside</i> preferences (which owns the Services/Preferences switch) and the web host,
/// so it must build identically on every platform — which is why the connection work all sits in
/// <see cref="ServiceHost"/> and this file only draws and reports.</summary>
internal static class ServicesTab
{
    private const float RowGap = 12f;

    /// <summary>The group of this page's roster that was last on screen, so the hub
    /// reopens where you left off rather than each time at the top.</summary>
    private static ServiceGroup? lastGroup;

    /// <summary>Services whose rows are expanded, kept here so the state survives page rebuilds.</summary>
    private static readonly HashSet<string> expandedIds = new(StringComparer.Ordinal);

    /// <summary>
    /// These are read on each use, so theme changes apply. The three fixed status colours do not
    /// follow the theme.
    /// </summary>
    private static Color LabelText => StaticResources.Theme.BodyText;
    private static Color DimText => StaticResources.Theme.SecondaryText;
    private static readonly Color GoodText = new(120, 210, 140);
    private static readonly Color WarnText = new(235, 180, 90);
    private static readonly Color BadText = new(235, 120, 120);

    /// <summary>The page the Services activity shows: a tab strip of service groups pinned above
    /// the scroll, plus a row per service in the selected group.</summary>
    internal static Element Build(WindowElement window, float width, Action onHeightChanged = null)
    {
        var page = new ServicesPage { Spacing = RowGap };
        page.Set(new SizeTrait(width, 0f));

        // Returns early with only the hint: no tabs, rows or secret note.
        if (!ServiceHost.Started)
        {
            page.AddChild(PreferencesModal.Hint(
                "Services aren't available yet — this build hasn't finished starting up.", width), "notStarted");
            return page;
        }

        // The warning is shown, but the page is still built, so settings stay editable without a
        // network.
        if (!ServiceHost.NetworkAvailable)
            page.AddChild(PreferencesModal.Hint(
                "This build can't reach the internet: none of these services allow direct browser access, so "
                + "the web version needs the ralritor host to proxy them. Run the desktop app, or serve "
                + "the site with RalriTor.Host.",
                width), "noNetwork");

        // Snapshotted once so each group's filtering sees the same list.
        var services = ServiceHost.Registry.All.ToList();
        var groups = ServiceGroups.Visible(services.Select(s => s.Capabilities));
        ServiceGroup? opening = ServiceGroups.Opening(groups, lastGroup);

        // One page per group, switched by a strip of tabs pinned above the scroll.
        var slot = new VerticalStackElement { Spacing = 0f };
        slot.Set(new SizeTrait(width, 0f));
        page.AddChild(slot, "services");

        var built = new Dictionary<ServiceGroup, Element>();
        void ShowGroup(ServiceGroup group)
        {
            // The slot holds one group at a time. Removing before adding keeps two groups from
            // stacking, while the cached element keeps its rows' state.
            foreach (var old in slot.Children.Items.ToList()) slot.Children.Remove(old);

            // Rows are built the first time their group is shown and reused afterwards, but only
            // within this Build call.
            if (!built.TryGetValue(group, out var element))
            {
                element = new VerticalStackElement { Spacing = RowGap };
                element.Set(new SizeTrait(width, 0f));
                element.AddChild(PreferencesModal.Hint(ServiceGroups.Description(group), width), "blurb");
                foreach (var service in services.Where(s => ServiceGroups.Classify(s.Capabilities) == group))
                    element.AddChild(ServiceRow(window, service, width, onHeightChanged), "service-" + service.Id);
                built[group] = element;
            }

            slot.AddChild(element, "group-" + group);
            // This is recorded on every switch, so the next Build opens on the group last viewed.
            lastGroup = group;
        }

        // With no visible group, the page shows no tab strip and no rows, only the hints and the
        // secret note.
        if (opening is { } openingGroup)
        {
            var tabs = new TT(groups.Select(ServiceGroups.Label), PreferencesModal.Body, width)
                { SelectedIndex = IndexOf(groups, openingGroup) };
            tabs.OnSelectionChanged = index => ShowGroup(groups[index]);
            page.PinnedHeader = tabs;
            ShowGroup(openingGroup);
        }

        page.AddChild(PreferencesModal.Hint(
            "Passwords and tokens: " + ServiceHost.SecretProtection + ".", width), "secretNote");
        return page;
    }

    /// <summary>Where a group sits in the tab strip.</summary>
    private static int IndexOf(IReadOnlyList<ServiceGroup> groups, ServiceGroup group)
    {
        for (int i = 0; i < groups.Count; i++)
            if (groups[i] == group) return i;
        // An unknown group falls back to the first tab.
        return 0;
    }

    /// <summary>One service: its state and switch always; its sign-in and settings only while its
    /// row is expanded, so the page stays scannable as more services arrive.</summary>
    private static Element ServiceRow(WindowElement window, IMuzeService service, float width,
        Action onHeightChanged)
    {
        // Starts at zero height. ApplyHeight sets the real height once content is known.
        var row = new FilledRectangleElement(0, 0, (int)width, 0,
            new TVFillSolidColor(() => StaticResources.Theme.SurfaceRaised),
            borderSize: 1, borderColor: () => StaticResources.Theme.SurfaceBorder);

        bool expanded = false;
        Element? body = null;

        var disclosure = new ChevronElement { Thickness = 2f, Scale = 0.6f, TargetAngle = 0f };
        disclosure.Set(new PositionTrait(10f, 10f));
        disclosure.Set(new SizeTrait(18f, 24f));
        disclosure.Set(new ForegroundColorTrait(() => LabelText * 0.75f));
        row.AddChild(disclosure, "disclosure");

        var title = new TextElement();
        title.Set(new PositionTrait(32f, 6f));
        // The title leaves room for the chevron and the switch. At width 400 this is 400 - 12 - 20
        // - 48 - 24 = 296.
        title.Set(new SizeTrait(width - RowGap - 20f - 48f - 24f, 20f));
        title.Set(new FontTrait(PreferencesModal.Body));
        title.Set(new ForegroundColorTrait(() => LabelText));
        title.Set(new TextTrait(service.Name));
        row.AddChild(title, "title");

        var status = new TextElement { WordWrap = false };
        status.Set(new PositionTrait(32f, 24f));
        status.Set(new SizeTrait(width - RowGap - 20f - 48f - 24f, 16f));
        status.Set(new FontTrait(PreferencesModal.Hinted));
        status.Set(new ForegroundColorTrait(() => DimText));
        row.AddChild(status, "status");

        var toggle = new ToggleSwitchElement
        {
            Value = ServiceHost.Registry.IsEnabled(service.Id),
        };
        // Sits RowGap from the right edge. The click test excludes the same span.
        toggle.Set(new PositionTrait(width - 48f - RowGap, 10f));
        toggle.Set(new SizeTrait(48f, 24f));
        row.AddChild(toggle, "toggle");

        void Refresh()
        {
            var (text, color) = Describe(service);
            status.Set(new TextTrait(text));
            status.Set(new ForegroundColorTrait(color));
        }

        void ApplyHeight()
        {
            // The row height is the 44-pixel summary plus, when expanded, an 8-pixel gap, the body
            // and a RowGap below it. A 200-pixel body gives 44 + 8 + 200 + 12 = 264.
            float height = 44f + (body is null ? 0f : 8f + body.GetSize().Y + RowGap);
            row.Set(new SizeTrait(width, height));
            onHeightChanged?.Invoke();
        }

        void Collapse()
        {
            if (body is not null)
            {
                row.Children.Remove(body);
                body = null;
            }
            expanded = false;
            expandedIds.Remove(service.Id);
            disclosure.TargetAngle = 0f;
            ApplyHeight();
        }

        void Expand()
        {
            body = ServiceBody(window, service, width, pad: RowGap,
                refreshStatus: Refresh, collapse: Collapse, resize: ApplyHeight);
            // The y of 52 is the 44-pixel summary plus the 8-pixel gap that ApplyHeight adds, so
            // the body sits exactly where the height allows for it.
            body.Set(new PositionTrait(RowGap, 52f));
            row.AddChild(body, "body");

            // Sign-in changes the block's size on its own, later — keep the panel to match.
            body.ElementTrait<SizeTrait>().ValueChangedEventHandler += (_, _) => ApplyHeight();
            disclosure.TargetAngle = System.MathF.PI / 2;
            expanded = true;
            expandedIds.Add(service.Id);
            ApplyHeight();
        }

        void ToggleExpanded()
        {
            if (expanded) Collapse(); else Expand();
        }

        row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // Clicks on the switch have their own handler; clicks anywhere else on the summary expand.
            float x = args.GlobalMousePosition.AsXna.X - row.GetActualXnaPosition().X;
            // Only the 44-pixel summary strip toggles expansion, and only left of the switch with
            // a 4-pixel margin. At width 400 that means x below 400 - 48 - 12 - 4 = 336, so a
            // click on the switch never also expands the row.
            if ((args.GlobalMousePosition.AsXna.Y - row.GetActualXnaPosition().Y) <= 44f && x < width - 48f - RowGap - 4f)
                ToggleExpanded();
        }));

        toggle.OnValueChanged = value =>
        {
            ServiceHost.Registry.SetEnabled(service.Id, value);
            Refresh();
        };
        // The status line refreshes whenever the service reports a state change, including ones
        // that arrive later from sign-in.
        service.StateChanged += _ => Refresh();

        Refresh();
        // Expansion is restored from expandedIds. Expand adds the id again, which the set ignores.
        if (expandedIds.Contains(service.Id))
        {
            Expand();
            // Reopened rows start turned, without the animation.
            disclosure.Angle = System.MathF.PI / 2;
        }
        else ApplyHeight();
        return row;
    }

    /// <summary>The expanded part of a service: a plain-words description and its website link; a
    /// sign-in block when it has one (set up, a ready note when it can't do that here, or
    /// account/log out when connected); then one editing block per declared setting.</summary>
    private static Element ServiceBody(WindowElement window, IMuzeService service, float width, float pad,
        Action refreshStatus, Action collapse, Action resize)
    {
        // The inner width loses the padding on both sides. 400 with a pad of 12 gives 376.
        float w = width - pad * 2f;
        var body = new VerticalStackElement { Spacing = 8f };
        body.Set(new SizeTrait(w, 0f));

        body.AddChild(PreferencesModal.Hint(service.Description, w), "description");

        if (!string.IsNullOrEmpty(service.Website))
            body.AddChild(LinkButton("Visit " + service.Name, service.Website, w), "website");

        if (service.Authenticator is not null)
            body.AddChild(AccountBlock(window, service, w, refreshStatus, resize), "account");

        foreach (var setting in service.Settings)
            body.AddChild(SettingRow(service, setting, w), "setting-" + setting.Key);

        body.AddChild(PreferencesModal.Hint("Provides: " + Capabilities(service), w), "capabilities");
        return body;
    }

    /// <summary>The sign-in block of a service that signs in: who is connected (account name and
    /// details, with log out), or the sign-in button.</summary>
    private static Element AccountBlock(WindowElement window, IMuzeService service, float width,
        Action refreshStatus, Action resize)
    {
        var host = new FilledRectangleElement(0, 0, (int)width, 0, new TVFillSolidColor(Color.Transparent));

        void Rebuild()
        {
            foreach (var old in host.Children.Items.ToList()) host.Children.Remove(old);
            float y = 0f;

            var account = service.Account;
            // An account is shown for any state except NotConnected. An expired session with an
            // account still shows the name and Log out, not the sign-in button.
            if (account is not null && service.State != ServiceConnectionState.NotConnected)
            {
                var name = new TextElement { WordWrap = false };
                name.Set(new PositionTrait(0f, y));
                name.Set(new SizeTrait(width, 20f));
                name.Set(new FontTrait(PreferencesModal.Body));
                name.Set(new ForegroundColorTrait(() => LabelText));
                name.Set(new TextTrait(account.DisplayName));
                host.AddChild(name, "name");
                y += 22f;

                foreach (var detail in account.Details)
                {
                    var line = PreferencesModal.Hint(detail, width);
                    line.Set(new PositionTrait(0f, y));
                    // Keys use the running y. It strictly increases by each line's height plus 2,
                    // so every detail gets a distinct key.
                    host.AddChild(line, "detail" + y);
                    y += line.CalculatedSize().Y + 2f;
                }

                var logout = new BasicButtonElement("Log out", () => StaticResources.Theme.BodyText,
                    fill: new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                    relativePos: new TVVector(0f, y), fixedSize: new TVVector(110f, 26f),
                    onClick: new TVEvent<ClickEventArgs>(args => { _ = service.SignOutAsync(); refreshStatus(); Rebuild(); resize(); }));
                logout.Set(new FontTrait(PreferencesModal.Body));
                host.AddChild(logout, "logout");
                y += 30f;
            }
            else
            {
                // Before the button: sign-in opens a consent page in the browser, so a service
                // that cannot reach one here must say so up front rather than via an error popup.
                if (service.Authenticator!.BlockedReason is { } blocked)
                {
                    var note = PreferencesModal.Hint(blocked, width);
                    note.Set(new PositionTrait(0f, y));
                    note.Set(new ForegroundColorTrait(() => WarnText));
                    host.AddChild(note, "blocked");
                    y += note.CalculatedSize().Y + 6f;
                }

                var signIn = new BasicButtonElement(service.Authenticator.SignInLabel, () => Color.White,
                    fill: new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
                    relativePos: new TVVector(0f, y), fixedSize: new TVVector(200f, 30f),
                    onClick: new TVEvent<ClickEventArgs>(_ => ServiceSignInDialog.Open(window, service, () =>
                    {
                        refreshStatus();
                        Rebuild();
                        resize();
                    })));
                signIn.Set(new FontTrait(PreferencesModal.Body));
                host.AddChild(signIn, "signin");
                y += 34f;
            }

            if (!string.IsNullOrEmpty(service.LastError))
            {
                var error = PreferencesModal.Hint(service.LastError, width);
                error.Set(new PositionTrait(0f, y));
                error.Set(new ForegroundColorTrait(() => BadText));
                host.AddChild(error, "error");
                y += error.CalculatedSize().Y + 2f;
            }

            // The block's height is the sum of what was laid out. Callers follow Rebuild with
            // resize so the row grows or shrinks to match.
            host.Set(new SizeTrait(width, y));
        }

        Rebuild();
        // This is a second StateChanged handler beside the row's own. It redraws the account part
        // and then resizes the row.
        service.StateChanged += _ => { Rebuild(); resize(); };
        return host;
    }

    private static Element SettingRow(IMuzeService service, ServiceSettingDescriptor setting, float width)
    {
        var block = new FilledRectangleElement(0, 0, (int)width, 0, new TVFillSolidColor(Color.Transparent));

        var label = new TextElement { WordWrap = false };
        label.Set(new PositionTrait(0f, 0f));
        label.Set(new SizeTrait(width, 18f));
        label.Set(new FontTrait(PreferencesModal.Body));
        label.Set(new ForegroundColorTrait(() => LabelText));
        // A trailing asterisk marks settings required to connect.
        label.Set(new TextTrait(setting.Label + (setting.RequiredToConnect ? " *" : "")));
        block.AddChild(label, "title");

        float controlY = 22f;
        string value = ReadSetting(service, setting);

        switch (setting.Kind)
        {
            case ServiceSettingKind.Toggle:
            {
                // Accepts "true" in any case, or "1", as on. It always writes back "true" or
                // "false".
                var toggle = new ToggleSwitchElement { Value = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1" };
                // The switch shares the label's line on the right, so controlY stays at 22 and the
                // hint follows straight under the label.
                toggle.Set(new PositionTrait(width - 48f, -2f));
                toggle.Set(new SizeTrait(48f, 24f));
                toggle.OnValueChanged = v =>
                {
                    WriteSetting(service, setting, v ? "true" : "false");
                    ServiceHost.ReconnectLater(service.Id);
                };
                block.AddChild(toggle, "toggle");
                // Height below the label is unchanged because the switch adds no line of its own.
                controlY = 22f;
                break;
            }
            case ServiceSettingKind.Choice:
            {
                // The button's text is the current value and is replaced by each pick.
                var button = new BasicButtonElement(value, () => StaticResources.Theme.BodyText,
                    fill: new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                    relativePos: new TVVector(0f, controlY),
                    fixedSize: new TVVector(160f, 26f));
                button.Set(new FontTrait(PreferencesModal.Body));
                button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
                {
                    // Anchored directly under the button (not at the cursor). The items are the
                    // choices themselves: one click picks and closes.
                    var popup = new FruitPopupMenu(
                        setting.Choices.Select(choice => new GustUI.Models.MenuItemModel
                        {
                            Text = choice,
                            Action = _ =>
                            {
                                button.Set(new TextTrait(choice));
                                WriteSetting(service, setting, choice);
                                ServiceHost.ReconnectLater(service.Id);
                            },
                        }).ToList(),
                        200,
                        button);
                    popup.Set(new PositionTrait(button.GetActualXnaPosition().X, button.GetActualXnaPosition().Y + button.GetSize().Y));
                    // A fresh Guid gives every opened popup its own child name.
                    StaticResources.RootWindow.AddChild(popup, "popup " + Guid.NewGuid());
                }));
                block.AddChild(button, "choice");
                // The 26-pixel button plus a 4-pixel gap.
                controlY += 30f;
                break;
            }
            default:
            {
                var field = new GustUI.Elements.InputElements.TextFieldElement
                {
                    // Secrets show as placeholder dots: typeable (paste still works) without
                    // the value ever being readable on screen.
                    MaxLength = 512,
                    Text = setting.Kind == ServiceSettingKind.Secret ? Mask(value) : value,
                };
                field.Set(new PositionTrait(0f, controlY));
                // Folder fields are 90 narrower to fit the 84-pixel Browse button with 6 pixels
                // between.
                field.Set(new SizeTrait(width - (setting.Kind == ServiceSettingKind.Folder ? 90 : 0), 28f));
                field.FitText();
                // Masking applies only when a secret is already stored. An empty presence marker
                // leaves a blank box that is edited normally.
                bool masked = setting.Kind == ServiceSettingKind.Secret && !string.IsNullOrEmpty(value);

                field.OnTextChanged = text =>
                {
                    // The box starts out holding dots rather than the secret. The first edit
                    // strips them and keeps only what was typed or pasted, so the dots are never
                    // saved as the secret.
                    if (masked) { masked = false; text = text.Replace("•", ""); field.Text = text; }      // first keystroke drops the dots
                    // Every keystroke is saved, but the service reconnects only on submit, so
                    // typing doesn't cause a reconnect per character.
                    WriteSetting(service, setting, text);
                };
                field.OnSubmit = submitted => ServiceHost.ReconnectLater(service.Id);
                block.AddChild(field, "field");

                if (setting.Kind == ServiceSettingKind.Folder)
                {
                    var browse = new BasicButtonElement("Browse", () => StaticResources.Theme.BodyText,
                        fill: new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                        relativePos: new TVVector(width - 84f, controlY),
                        fixedSize: new TVVector(84f, 28f),
                        onClick: new TVEvent<ClickEventArgs>(_ =>
                        {
                            var picked = FolderPicker.Pick(field.Text);
                            // A null result means the picker was dismissed, so nothing is written
                            // or reconnected.
                            if (picked is null) return;
                            field.Text = picked;
                            WriteSetting(service, setting, picked);
                            ServiceHost.ReconnectLater(service.Id);
                        }));
                    browse.Set(new FontTrait(PreferencesModal.Body));
                    block.AddChild(browse, "browse");
                }

                controlY += 32f;
                break;
            }
        }

        var hint = PreferencesModal.Hint(setting.Hint, width);
        hint.Set(new PositionTrait(0f, controlY));
        block.AddChild(hint, "hint");
        controlY += hint.CalculatedSize().Y;

        if (!string.IsNullOrEmpty(setting.HelpUrl))
        {
            var help = LinkButton(setting.HelpText ?? "More", setting.HelpUrl, width);
            help.Set(new PositionTrait(0f, controlY + 2f));
            block.AddChild(help, "help");
            controlY += 26f;
        }

        // The block's height is everything laid out plus 4 pixels of padding.
        block.Set(new SizeTrait(width, controlY + 4f));
        return block;
    }

    /// <summary>What a stored setting shows as: secrets come back as a presence marker, never the
    /// saved value; everything else reads back as its stored text.</summary>
    private static string ReadSetting(IMuzeService service, ServiceSettingDescriptor setting)
    {
        // Secrets never come back as their value, only as a marker. The box therefore shows at
        // most Mask of that marker.
        if (setting.Kind == ServiceSettingKind.Secret)
            return ServiceHost.GetSecretPresenceMarker(service.Id, setting.Key);

        return ServiceHost.GetSetting(service.Id, setting.Key, setting.DefaultValue);
    }

    /// <summary>Persists one setting, routing secrets through the secret store instead of plain settings.</summary>
    private static void WriteSetting(IMuzeService service, ServiceSettingDescriptor setting, string value)
    {
        if (setting.Kind == ServiceSettingKind.Secret)
            ServiceHost.SetSecret(service.Id, setting.Key, value);
        else
            ServiceHost.SetSetting(service.Id, setting.Key, value);
    }

    /// <summary>How a saved secret shows in its box — never the value.</summary>
    private static string Mask(string value) => string.IsNullOrEmpty(value) ? "" : new string('•', 12);

    /// <summary>A small button for an external address.</summary>
    private static Element LinkButton(string text, string url, float width)
    {
        // The text is measured at the font it is drawn in, capped to the width the modal is
        // handing us.
        float buttonWidth = Math.Min(width, TextElement.Measure(text, PreferencesModal.Hinted).X + 4f);
        var link = new BasicButtonElement(text, () => StaticResources.Theme.AccentSelection,
            fill: new TVFillSolidColor(Color.Transparent),
            relativePos: new TVVector(0f, 0f),
            fixedSize: new TVVector(buttonWidth, 22f),
            onClick: new TVEvent<ClickEventArgs>(_ => OpenUrl(url)));
        link.Set(new FontTrait(PreferencesModal.Hinted));

        // Hovering shows where this goes.
        TooltipElement.Attach(link, url);
        return link;
    }

    /// <summary>Browser navigation for web builds (which cannot start a process). Set
    /// by the web shell at startup; null anywhere else.</summary>
    internal static System.Action<string>? BrowserOpenUrl;

    /// <summary>Browser sign-in for services that ask for one. Set by the web shell; null on desktop.</summary>
    internal static System.Action<string>? BrowserOpenSignIn;

    /// <summary>Navigates this window to an address — in the browser build through
    /// <see cref="BrowserNavigate"/>, otherwise through <see cref="OpenUrl"/>. Only web
    /// addresses are navigated to.</summary>
    internal static void NavigateTo(string url)
    {
        // Only the browser build with a navigator set and an http or https address navigates in
        // place. Everything else goes through OpenUrl, which checks the address again.
        if (System.OperatingSystem.IsBrowser() && BrowserNavigate is not null && IsOpenableUrl(url))
            BrowserNavigate(url);
        else
            OpenUrl(url);
    }

    /// <summary>Set by the web shell at startup to navigate this window.</summary>
    internal static System.Action<string>? BrowserNavigate;

    /// <summary>Whether <paramref name="url"/> is an address the app should open at all. Only web
    /// addresses qualify, so a <c>file:</c> target never reaches <c>ShellExecute</c>.</summary>
    internal static bool IsOpenableUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    internal static void OpenUrl(string url)
    {
        // Validate at the point of use: service websites and help links come from service data,
        // and ShellExecute(UseShellExecute = true) would hand a file: target to Explorer.
        if (!IsOpenableUrl(url))
        {
            // The rejected target is named, but bounded, because this toast is kept rather
            // than timing out.
            string shown = url ?? "";
            // A 100-character address shows as its first 80 characters followed by "...".
            shown = shown.Length > 80 ? shown[..80] + "..." : shown;
            Toasts.Keep("Couldn't open the link: only web addresses (http/https) are opened, not \"" + shown + "\"", ToastKind.Problem);
            return;
        }

        try
        {
            // A web shell's opener, when set, takes precedence over starting a process.
            if (BrowserOpenUrl is not null) BrowserOpenUrl(url);
            else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failures become a kept toast instead of escaping the click handler.
            Toasts.Keep("Couldn't open the browser: " + ex.Message, ToastKind.Problem);
        }
    }

    /// <summary>Opens a service's consent page as a plain link.</summary>
    internal static void OpenSignInUrl(string url) =>
        OpenUrl(url);

    private static string Capabilities(IMuzeService service)
    {
        var parts = new List<string>();
        if (service.Capabilities.HasFlag(ServiceCapabilities.SongStorage)) parts.Add("song storage");
        if (service.Capabilities.HasFlag(ServiceCapabilities.AudioLibrary)) parts.Add("loops and samples");
        if (service.Capabilities.HasFlag(ServiceCapabilities.SamplePacks)) parts.Add("sample packs");
        if (service.Capabilities.HasFlag(ServiceCapabilities.Publishing)) parts.Add("sharing");
        if (service.Capabilities.HasFlag(ServiceCapabilities.Importing)) parts.Add("song import");
        // No capability flags gives "nothing yet" rather than an empty list.
        return parts.Count == 0 ? "nothing yet" : string.Join(", ", parts);
    }

    private static (string Text, Color Color) Describe(IMuzeService service)
    {
        // A disabled service reads "Off" whatever its connection state.
        if (!ServiceHost.Registry.IsEnabled(service.Id))
            return ("Off", DimText);

        switch (service.State)
        {
            case ServiceConnectionState.Connected:
                // Falls back to "Connected" when there is no account name.
                return (service.Account?.DisplayName ?? "Connected", GoodText);
            case ServiceConnectionState.Connecting:
                return ("Signing in…", WarnText);
            case ServiceConnectionState.Offline:
                return ("Offline — using cached content", WarnText);
            case ServiceConnectionState.Expired:
                return ("Sign-in expired — log on again", BadText);
            default:
                // Services that sign in show "Not signed in" here. Only services without sign-in
                // surface LastError in the status line.
                if (service.Authenticator is not null)
                    return ("Not signed in", DimText);
                if (!string.IsNullOrWhiteSpace(service.LastError))
                    return (service.LastError, DimText);
                return ("Ready", GoodText);
        }
    }

    /// <summary>The page element: a vertical stack whose tab strip the preferences modal pins
    /// above the scroll.</summary>
    private sealed class ServicesPage : VerticalStackElement, PreferencesModal.IPinnedHeaderPage
    {
        /// <summary>
        /// Stays null when there are no groups, and then nothing is pinned.
        /// </summary>
        public Element? PinnedHeader { get; set; }
    }
}
