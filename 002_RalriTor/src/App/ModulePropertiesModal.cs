/*
 * Shows one modal card of a device's properties: a description, a category, a voice count for
 * instruments only, and a channel picture stepped through with arrow buttons. Show lays every
 * field out at hand-set heights on a transparent panel and wraps it in a modal with Save and
 * Cancel. The open card is kept in a static field, so opening another one closes the first. Save
 * checks the voice count, gathers a Values record, closes the card and only then passes the record
 * to the caller.
 */
using System.Globalization;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using RalriTor.Data;
using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// A module's properties, on a card of their own: its description, the category the Add menu files it under, how
/// many notes it plays at once (instruments only), and the picture its channel shows. Save hands them back.
/// </summary>
internal static class ModulePropertiesModal
{
    private const float Width = 460f;
    private const float Pad = 4f;
    /// <summary>
    /// The upper bound of the voices check on Save and of the hint in the voices label.
    /// </summary>
    private const int MaxVoices = 16;

    /// <summary>What the card saves: the description, the channel art (null for none), the category and the voice count (null when not asked).</summary>
    internal sealed record Values(string? Description, Guid? ChannelArt, string Category, int? Voices);

    /// <summary>
    /// The one open card; Show closes it before building a new one, and Close clears it.
    /// </summary>
    private static ModalWindowElement? live;

    /// <summary>
    /// 62% of the way from the panel colour toward body text, recomputed from the theme each time
    /// it is read.
    /// </summary>
    private static Color DimText => Color.Lerp(StaticResources.Theme.SurfacePanel, StaticResources.Theme.BodyText, .62f);

    /// <summary>Opens the card for <paramref name="device"/>; <paramref name="onSave"/> gets what Save leaves.</summary>
    internal static void Show(WindowElement window, ChainDevice device, Song? song, Action<Values> onSave)
    {
        if (window is null || device is null) return;
        Close();
        // Any kind other than Audio or Effect counts as an instrument and gets the voices row,
        // which makes the panel 250 tall instead of 196.
        bool instrument = device.Kind != ChainDeviceKind.Audio && device.Kind != ChainDeviceKind.Effect;
        float height = instrument ? 250 : 196;
        var panel = new FilledRectangleElement(0, 0, (int)Width, (int)height, new TVFillSolidColor(Color.Transparent), 0, null);

        panel.AddChild(Text("Description", 0), "description-label");
        var description = Field(device.Description ?? "", 20, 52);
        description.Multiline = true;
        // Raises the 200-character default set by Field to 600 for the description.
        description.MaxLength = 600;
        panel.AddChild(description, "description");

        panel.AddChild(Text("Category", 78), "category-label");
        var category = Field(ModuleCategories.Normalise(device.Category), 98, 28);
        // The hint shows at most four of the offered categories, then an ellipsis.
        category.Placeholder = string.Join(", ", ModuleCategories.Offer(ModuleLibrary.CategoriesInUse(song), false).Take(4)) + "…";
        panel.AddChild(category, "category");

        // The top of the next row; the voices row moves it down by 56, so the art row sits below
        // voices when they are shown.
        float y = 134;
        TextFieldElement? voices = null;
        if (instrument)
        {
            panel.AddChild(Text($"Voices (1 to {MaxVoices}; 1 plays one note at a time)", y), "voices-label");
            // Shown as at least 1 and written in invariant culture, to match the invariant parse
            // on Save.
            voices = Field(Math.Max(1, device.MaxVoices).ToString(CultureInfo.InvariantCulture), y + 20, 28, 80);
            panel.AddChild(voices, "voices");
            y += 56;
        }

        // The channel art: none, or one of the image library's pictures, stepped through.
        var art = new List<Guid?> { null };
        art.AddRange(ImageAssetLibrary.All().Select(a => (Guid?)a.Id));
        // IndexOf gives -1 for a picture not in the library, which becomes 0, the "none" entry.
        int artAt = Math.Max(0, art.IndexOf(device.ChannelArtAssetId));
        // A picture the device already uses but the library lacks is added at the end, so it stays
        // selected rather than being cleared on Save.
        if (artAt == 0 && device.ChannelArtAssetId is { } kept) { art.Add(kept); artAt = art.Count - 1; }
        var artName = Text(ArtName(art[artAt]), y + 22);
        artName.Set<PositionTrait>(new TVVector(Pad + 64, y + 24), "ModuleProperties");
        panel.AddChild(Text("Channel art", y), "art-label");
        panel.AddChild(artName, "art-name");
        // Wraps around backwards: with three entries, index 0 becomes (0 + 3 - 1) % 3 = 2, the
        // last.
        panel.AddChild(StepButton("<", Pad, y + 20, () => { artAt = (artAt + art.Count - 1) % art.Count; artName.Set<TextTrait>(new TVText(ArtName(art[artAt])), "ModuleProperties"); }), "art-back");
        panel.AddChild(StepButton(">", Pad + 30, y + 20, () => { artAt = (artAt + 1) % art.Count; artName.Set<TextTrait>(new TVText(ArtName(art[artAt])), "ModuleProperties"); }), "art-next");

        // The error line sits 18 above the bottom of the panel and stays empty until Save refuses.
        var error = Text("", height - 18);
        error.Set<ForegroundColorTrait>(new TVColor(new Color(225, 110, 110)), "ModuleProperties");
        panel.AddChild(error, "error");

        var save = new BasicButtonElement(
            label: "Save",
            labelColor: Color.White,
            states: new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
            location: new TVVector(),
            size: ModalButtons.Footer,
            onclick: new TVEvent<ClickEventArgs>(_ =>
            {
                int? count = null;
                if (voices is not null)
                {
                    // Input such as "0", "17" or "2.5" fails here, and the card stays open showing
                    // the error.
                    if (!int.TryParse(voices.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var typed) || typed < 1 || typed > MaxVoices)
                    {
                        error.Set<TextTrait>(new TVText($"Voices is a whole number from 1 to {MaxVoices}."), "ModuleProperties");
                        return;
                    }
                    count = typed;
                }
                // The description is trimmed and the category normalised; the art is whatever
                // entry the arrows left selected.
                var values = new Values(description.Text.Trim(), art[artAt], ModuleCategories.Normalise(category.Text), count);
                // Closing first means an onSave that opens a new card is not killed by this one's
                // Close.
                Close();
                onSave?.Invoke(values);
            }));
        save.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "ModuleProperties");
        var cancel = new BasicButtonElement(
            label: "Cancel",
            labelColor: () => StaticResources.Theme.BodyText,
            states: new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            location: new TVVector(),
            size: ModalButtons.Footer,
            onclick: new TVEvent<ClickEventArgs>(_ => Close()));
        cancel.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "ModuleProperties");

        // The modal is 40 wider and 104 taller than the panel.
        live = new ModalWindowElement(
            title: "Module properties",
            content: panel,
            closeByButtons: new() { save, cancel },
            location: null,
            size: new TVVector(Width + 40, height + 104));
        // The window's own close request goes through Close, so it discards the card the same way
        // Cancel does.
        live.OnCloseRequested = Close;
        window.AddChild(live, name: "module-properties");
        StaticResources.InputManager?.SetFocus(description);
    }

    /// <summary>Closes the card without saving.</summary>
    internal static void Close()
    {
        live?.Kill();
        live = null;
    }

    private static string ArtName(Guid? id)
        => id is not { } asset ? "None" : ImageAssetLibrary.Find(asset)?.Name is { Length: > 0 } name ? name : "(a picture not in the library)";

    /// <summary>
    /// The default width fills the card less the padding on both sides: 460 - 8 = 452.
    /// </summary>
    private static TextFieldElement Field(string text, float y, float height, float width = Width - Pad * 2)
    {
        var field = new TextFieldElement { MaxLength = 200, Text = text };
        field.Set<PositionTrait>(new TVVector(Pad, y), "ModuleProperties");
        field.Set<SizeTrait>(new TVVector(width, height), "ModuleProperties");
        field.Font = StaticResources.Theme.UiFontSmall;
        return field;
    }

    private static FilledRectangleElement StepButton(string glyph, float x, float y, Action step)
    {
        // A 26 by 24 raised square that swallows the pointer, so clicks on it do not also reach
        // the panel below it.
        var button = new FilledRectangleElement((int)x, (int)y, 26, 24,
            new TVFillSolidColor(() => StaticResources.Theme.SurfaceRaised), 1, StaticResources.Theme.SurfaceBorder) { SwallowsPointer = true };
        var label = Text(glyph, 2);
        // Text labels are built full-width, so the glyph is moved and shrunk to fit inside the
        // button.
        label.Set<PositionTrait>(new TVVector(8, 2), "ModuleProperties");
        label.Set<SizeTrait>(new TVVector(18, 20), "ModuleProperties");
        button.AddChild(label, "glyph");
        // The step runs when the mouse button is released over the square.
        button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => step()));
        return button;
    }

    private static TextElement Text(string content, float y)
    {
        var text = new TextElement { WordWrap = false };
        text.Set<PositionTrait>(new TVVector(Pad, y), "ModuleProperties");
        text.Set<SizeTrait>(new TVVector(Width - Pad * 2, 20), "ModuleProperties");
        text.Set<FontTrait>(StaticResources.Theme.UiFontSmall, "ModuleProperties");
        text.Set<ForegroundColorTrait>(new TVColor(() => DimText), "ModuleProperties");
        text.Set<TextTrait>(new TVText(content ?? ""), "ModuleProperties");
        return text;
    }
}
