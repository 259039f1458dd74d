/*
 * Reads a content pack zip's manifest, shows a modal form prefilled from it, and sends the pack to
 * the store when Publish is clicked. The click handler checks the name and price, then starts the
 * private PublishAsync. That overload needs a signed-in central service and writes progress and
 * results into the form's status line. The public PublishAsync does the store work: it looks for
 * the publisher's existing product with the same pack id, uploads, refreshes an existing listing,
 * and publishes when needed. Show closes any earlier modal first, so the static `live` field
 * tracks one modal at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

using Selbevex.Core;
using Selbevex.Services.Providers.SelbevexCentral;

using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// Modal that lets a signed-in publisher upload a content pack zip to the store, with its name,
/// description, price and what changed since the last version.
/// </summary>
internal static class PublishContentPackModal
{
    /// <summary>
    /// Fields and labels span Width minus Pad on each side, so they are 512 wide.
    /// </summary>
    private const float Width = 520;
    private const float Pad = 4;

    /// <summary>
    /// Holds the open modal, or null; Show replaces it and Close clears it.
    /// </summary>
    private static GustUI.Elements.ModalWindowElement? live;
    private static Color BodyText => StaticResources.Theme.BodyText;
    /// <summary>
    /// Because this is a getter, the blend is recomputed on each read and follows theme changes. It
    /// sits 62% of the way from the panel colour to the body text colour.
    /// </summary>
    private static Color DimText => Color.Lerp(StaticResources.Theme.SurfacePanel, StaticResources.Theme.BodyText, 0.62f);

    /// <summary>Reads the pack's manifest and shows the publish form; a zip without a manifest is reported instead.</summary>
    internal static void Show(WindowElement window, string fileName, byte[] zip)
    {
        if (window == null || zip == null) return;
        // When there is no manifest, the toast shows the reader's error, or "no manifest.json" if
        // the reader gave no error.
        ContentPackManifest? manifest = Data.InstalledContentPacks.PeekManifest(zip, out string error);
        if (manifest == null)
        {
            Toasts.Keep($"\"{fileName}\" is not a content pack: {error ?? "no manifest.json"}", ToastKind.Problem);
            return;
        }

        FilledRectangleElement body = new(0, 0, (int)Width, 250, new TVFillSolidColor(Color.Transparent));

        // Example: 3 items, formats "a" and "b", and a 2,621,440-byte zip give "3 items · a/b ·
        // 2.5 MB zipped", then the licence and a cover note if the manifest has them.
        string what = $"{manifest.Items.Count}" + (manifest.Items.Count == 1 ? " item" : " items")
            + " · " + string.Join("/", manifest.Formats)
            + " · " + (zip.Length / 1_048_576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB zipped"
            + (string.IsNullOrWhiteSpace(manifest.Licence) ? "" : " · " + manifest.Licence)
            + (string.IsNullOrWhiteSpace(manifest.Art) ? "" : " · cover included");
        body.AddChild(Text(what, () => DimText, 0), name: "what");

        body.AddChild(Text("Name", () => DimText, 26), name: "nameLabel");
        // Each field takes its initial text, its maximum length and its y offset inside the body.
        TextFieldElement name = Field(manifest.Name, 80, 44);
        body.AddChild(name, name: "name");

        body.AddChild(Text("Description", () => DimText, 82), name: "descriptionLabel");
        TextFieldElement description = Field(manifest.Description, 4000, 100);
        body.AddChild(description, name: "description");

        body.AddChild(Text("Price in sigma (0 = free)", () => DimText, 138), name: "priceLabel");
        TextFieldElement price = Field("0", 12, 156);
        // Field has already set the full width; this call narrows the price box to 120.
        price.Set<SizeTrait>(new TVVector(120, 30), "Show");
        body.AddChild(price, name: "price");

        body.AddChild(Text("What changed (if this pack is already in the store)", () => DimText, 194), name: "changelogLabel");
        TextFieldElement changelog = Field("", 2000, 212);
        body.AddChild(changelog, name: "changelog");

        // Wrapping lets longer store messages span up to 44 px of height below the form.
        TextElement status = Text("", () => DimText, 256, wrap: true);
        status.Set<SizeTrait>(new TVVector(512, 44), "Show");
        body.AddChild(status, name: "status");

        // The click closure captures this flag, and only the done callback clears it. A second
        // click while an upload runs therefore does nothing.
        bool busy = false;
        BasicButtonElement publish = new(
            text: "Publish", textColor: Color.White,
            fill: new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
            position: new TVVector(0, 0), size: ModalButtons.Footer,
            onClick: new(click =>
            {
                if (busy) return;
                string packName = (name.Text ?? "").Trim();
                if (packName.Length == 0) { SetStatus(status, "A pack needs a name.", () => StaticResources.Theme.AccentWarning); return; }
                // Parsing uses the invariant culture, so the dot is the decimal separator in any
                // locale. Empty text fails to parse, and negative prices are refused.
                if (!decimal.TryParse((price.Text ?? "0").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal asked) || asked < 0)
                { SetStatus(status, "The price is a number of sigma, 0 for free.", () => StaticResources.Theme.AccentWarning); return; }
                busy = true;
                // The task is not awaited. The private overload catches its own exceptions and
                // calls done in its finally block, which clears busy.
                _ = PublishAsync(window, fileName, zip, packName, (description.Text ?? "").Trim(), asked,
                    (changelog.Text ?? "").Trim(), status, () => busy = false);
            }));
        publish.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Show");
        BasicButtonElement cancel = new(
            text: "Cancel", textColor: () => StaticResources.Theme.BodyText,
            fill: new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            position: new TVVector(0, 0), size: ModalButtons.Footer,
            onClick: new(_ => Close()));
        cancel.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Show");

        // Removes any earlier publish modal before `live` is pointed at the new one.
        Close();
        live = new GustUI.Elements.ModalWindowElement(
            $"Publish content pack — {manifest.Name}", body,
            new List<BasicButtonElement> { publish, cancel },
            null, new TVVector(560, 436));
        // Closing through the window itself also clears `live`.
        live.OnCloseRequested = Close;
        window.AddChild(live, name: "publish-contentpack");
        StaticResources.InputManager?.SetFocus(name);
    }

    /// <summary>
    /// Uploads the pack as a new product, or as a new version of the publisher's own product with the
    /// same pack id, refreshes an existing listing's name, description and price, and publishes the
    /// product unless it is already published.
    /// </summary>
    internal static async Task<ContentPackOutcome> PublishAsync(SelbevexCentralService central, string fileName,
        byte[] zip, string name, string description, decimal price, string? changelog = null,
        Action<string>? report = null)
    {
        // A zip without a readable id gives Guid.Empty, which skips the lookup and uploads as a
        // new product.
        Guid packId = Data.InstalledContentPacks.PeekManifest(zip, out _)?.Id ?? Guid.Empty;
        ContentPackProduct? first = null;
        if (packId != Guid.Empty)
        {
            // If the store can't list the publisher's packs, the upload goes ahead as a new product.
            try
            {
                // The first product whose PackId matches wins.
                foreach (ContentPackProduct product in await central.GetMyContentPacksAsync())
                    if (product.PackId == packId)
                    { first = product; break; }
            }
            catch (Exception) { }
        }

        string mb = (zip.Length / 1_048_576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        // Example: CurrentVersion 3 with a 2.5 MB zip reports "Uploading version 4, 2.5 MB…".
        report?.Invoke(first != null ? $"Uploading version {first.CurrentVersion + 1}, {mb}…" : $"Uploading {mb}…");
        // Passing the existing product's Flc makes the upload a new version of it; null makes a
        // new product.
        ContentPackOutcome uploaded = await central.UploadContentPackAsync(zip, fileName, price, changelog, first?.Flc, name, description);
        if (!uploaded.Ok) return uploaded;

        // The Flc from the upload is preferred, falling back to the one found in the lookup.
        string? flc = uploaded.Flc ?? first?.Flc;
        if (string.IsNullOrEmpty(flc))
            return new ContentPackOutcome(false, null, "The store took the upload but named no product.");

        // Refreshing an existing listing is a best-effort tidy-up: if the store says no, the
        // upload stands.
        if (first != null)
            await central.UpdateContentPackAsync(flc, name, description, price);

        // Publishing runs for a new product or for an existing one whose status is not
        // "published", ignoring case.
        if (first == null || !string.Equals(first.Status, "published", StringComparison.OrdinalIgnoreCase))
        {
            report?.Invoke($"Uploaded as {flc}; publishing…");
            ContentPackOutcome went = await central.PublishContentPackAsync(flc);
            // The failure still carries the Flc, so the caller can tell a draft now exists.
            if (!went.Ok)
                return new ContentPackOutcome(false, flc, $"Uploaded as a draft ({flc}) but not published: {went.Error}");
        }

        // The store's version is used if it is positive, else the found version plus one, else 1.
        // Example: 0 from the store and CurrentVersion 3 give 4.
        int version = uploaded.Version > 0 ? uploaded.Version : (first?.CurrentVersion + 1 ?? 1);
        return new ContentPackOutcome(true, flc, null, version, uploaded.CompatibleWithPrevious, uploaded.Warning);
    }

    private static async Task PublishAsync(WindowElement window, string fileName, byte[] zip, string name,
        string description, decimal price, string changelog, TextElement status, Action done)
    {
        try
        {
            SelbevexCentralService? central = Data.PackLicensing.Central;
            // A null service means no one is signed in; finally still runs done.
            if (central == null)
            { SetStatus(status, "Sign in to selbevex central first (Preferences ▸ Services).", () => StaticResources.Theme.AccentWarning); return; }

            ContentPackOutcome outcome = await PublishAsync(central, fileName, zip, name, description, price,
                changelog, line => SetStatus(status, line, () => DimText));
            if (!outcome.Ok) { SetStatus(status, outcome.Error ?? "The store refused it.", () => StaticResources.Theme.AccentWarning); return; }

            // The first version gets the "as Flc" wording; later versions name their number.
            string telling = outcome.Version > 1
                ? $"Published v{outcome.Version} of \"{name}\" ({outcome.Flc})."
                : $"Published \"{name}\" as {outcome.Flc}.";
            SetStatus(status, telling + (outcome.Warning == null ? "" : " " + outcome.Warning),
                () => StaticResources.Theme.AccentModPositive);
            // The status bar gets the message without the store's warning.
            StatusBar.ShowTransient(telling);
        }
        catch (Exception ex)
        { SetStatus(status, $"Could not publish: {ex.Message}", () => StaticResources.Theme.AccentWarning); }
        finally { done(); }
    }

    /// <summary>
    /// Replaces both the status text and its colour. It serves progress reports, warnings and the
    /// final result.
    /// </summary>
    private static void SetStatus(TextElement status, string text, Func<Color> colour)
    {
        status.Set<TextTrait>(new TVText(text), "SetStatus");
        status.Set<ForegroundColorTrait>(new TVColor(colour), "SetStatus");
    }

    internal static void Close()
    {
        live?.Kill();
        live = null;
    }

    private static TextFieldElement Field(string initial, int maxLength, float y)
    {
        TextFieldElement field = new() { MaxLength = maxLength };
        // A null initial value becomes an empty field.
        field.Text = initial ?? "";
        field.Set<PositionTrait>(new TVVector(Pad, y), "Field");
        field.Set<SizeTrait>(new TVVector(Width - Pad * 2, 30), "Field");
        // FitText runs after the text, position and size are set.
        field.FitText();
        return field;
    }

    private static TextElement Text(string content, Func<Color> colour, float y, bool wrap = false)
    {
        // Labels are 20 px high, so a non-wrapping label shows one line.
        TextElement label = new() { WordWrap = wrap };
        label.Set<PositionTrait>(new TVVector(Pad, y), "Text");
        label.Set<SizeTrait>(new TVVector(Width - Pad * 2, 20), "Text");
        label.Set<FontTrait>(StaticResources.Theme.UiFontSmall, "Text");
        label.Set<ForegroundColorTrait>(new TVColor(colour), "Text");
        label.Set<TextTrait>(new TVText(content ?? ""), "Text");
        return label;
    }
}
