/*
 * Builds a fixed-width table of rights: one row for each line that Lines yields, each row a tick
 * or cross mark beside a sentence, followed by an attribution note and a refusal line when they
 * apply. Build creates every element once and passes the row labels to Handle. Handle.Update then
 * rewrites the marks, texts and colours in place from a fresh Lines result, so the same table can
 * show other permissions without being rebuilt. Build calls Update itself, so the rows are filled
 * before anyone sees them.
 */
using GustUI.Elements;
using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// The table of what a store module's author lets others do with it — hear it, open it, remix it, build it in, make
/// preset packs — one line a right, with the royalty where there is one. Shown on the publish form (as buyers will see
/// it) and in a module's About window (with what this person may do).
/// </summary>
internal static class ModulePermissionsMatrix
{
    /// <summary>The built table, and the way to show other permissions in it.</summary>
    internal sealed class Handle
    {
        /// <summary>
        /// Each pair is a row's mark and text label, in the same order Lines returns, because
        /// Update writes them back by index.
        /// </summary>
        private readonly List<(TextElement Mark, TextElement Text)> rows;
        private readonly TextElement? note;
        /// <summary>
        /// Kept from Build, so every later Update limits graph, panel and embed rights by the same
        /// holder; null (the publish form) shows only the author's choices.
        /// </summary>
        private readonly ModuleAccessDecision? decision;

        internal Handle(VerticalStackElement root, List<(TextElement, TextElement)> rows, TextElement? note, ModuleAccessDecision? decision)
        {
            Root = root;
            this.rows = rows;
            this.note = note;
            this.decision = decision;
        }

        public VerticalStackElement Root { get; }

        public void Update(ModulePermissions? permissions)
        {
            // Null permissions are read as a default ModulePermissions, so the table still gets a
            // full set of lines.
            var lines = Lines(permissions ?? new ModulePermissions(), decision);
            // Lines always returns seven entries, so both counts match; the double bound keeps a
            // shorter list from indexing past either.
            for (var i = 0; i < rows.Count && i < lines.Count; i++)
            {
                var (allowed, text) = lines[i];
                rows[i].Mark.Set<GustUI.Traits.TextTrait>(new TVText(allowed ? "✓" : "✗"));
                rows[i].Mark.Set<GustUI.Traits.ForegroundColorTrait>(new TVColor(allowed ? Good : Dim));
                rows[i].Text.Set<GustUI.Traits.TextTrait>(new TVText(text));
                rows[i].Text.Set<GustUI.Traits.ForegroundColorTrait>(new TVColor(allowed ? Body : Dim));
            }
            // The note exists only if permissions were given at Build; a later null makes Note say
            // songs need not credit the author.
            note?.Set<GustUI.Traits.TextTrait>(new TVText(Note(permissions)));
        }
    }

    private const float RowHeight = 18f;
    private const float MarkWidth = 18f;

    private static Color Body => StaticResources.Theme.BodyText;
    private static Color Dim => StaticResources.Theme.SecondaryText;
    private static Color Good => StaticResources.Theme.AccentModPositive;

    /// <param name="decision">What this person may do, when the table is about a module they hold; null on the publish form.</param>
    internal static Handle Build(float width, ModulePermissions? permissions, ModuleAccessDecision? decision = null,
        string? name = null, string? authorName = null)
    {
        var root = new VerticalStackElement { Spacing = 2f };
        root.Set<GustUI.Traits.SizeTrait>(new TVVector(width, 0f));
        var rows = new List<(TextElement, TextElement)>();
        var lines = Lines(permissions ?? new ModulePermissions(), decision);
        for (var i = 0; i < lines.Count; i++)
        {
            // The transparent rectangle only holds the two labels: the mark takes the first 18
            // pixels and the text the rest, so a 300-wide table has 282-wide text.
            var row = new FilledRectangleElement(0, 0, (int)width, (int)RowHeight, new TVFillSolidColor(Color.Transparent));
            var mark = Label(0f, MarkWidth);
            var text = Label(MarkWidth, width - MarkWidth);
            row.AddChild(mark, "mark");
            row.AddChild(text, "text");
            root.AddChild(row, "right-" + i);
            rows.Add((mark, text));
        }
        TextElement? note = null;
        if (permissions is not null)
        {
            note = new TextElement { WordWrap = true };
            note.Set<GustUI.Traits.SizeTrait>(new TVVector(width, RowHeight * 2));
            note.Set<GustUI.Traits.FontTrait>(StaticResources.Theme.UiFontSmall);
            note.Set<GustUI.Traits.ForegroundColorTrait>(new TVColor(() => Dim));
            root.AddChild(note, "note");
        }
        var handle = new Handle(root, rows, note, decision);
        // Without this call the rows would stay blank until the caller's first Update.
        handle.Update(permissions);
        // The refusal is written once here, and Update never changes it; it needs both a denied
        // use and a module name.
        if (decision is { CanUse: false } && !string.IsNullOrEmpty(name))
        {
            var refusal = new TextElement { WordWrap = true };
            refusal.Set<GustUI.Traits.SizeTrait>(new TVVector(width, RowHeight * 2));
            refusal.Set<GustUI.Traits.FontTrait>(StaticResources.Theme.UiFontSmall);
            refusal.Set<GustUI.Traits.ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.AccentWarning));
            // Whether the holder may still hear the module picks the wording; a blank author name
            // reads as "its author".
            refusal.Set<GustUI.Traits.TextTrait>(new TVText(decision.CanHear
                ? $"You can hear {name} in songs, but not use it until you hold a licence from {(string.IsNullOrWhiteSpace(authorName) ? "its author" : authorName)}."
                : $"You cannot use {name} here yet."));
            root.AddChild(refusal, "refusal");
        }
        return handle;
    }

    /// <summary>Each right: whether it is given, and the line that says so.</summary>
    private static List<(bool Allowed, string Text)> Lines(ModulePermissions p, ModuleAccessDecision? decision) =>
    [
        (p.LicenceToHear, p.LicenceToHear ? "Anyone can hear it in a song, without owning it" : "Listeners need a licence to hear it in a song"),
        (p.GraphOpen && (decision?.CanOpenGraph ?? true), "Open its graph"),
        (p.PanelEditable && (decision?.CanEditPanel ?? true), "Rearrange its panel"),
        (p.RemixAllowed, "Remix it" + Royalty(p.RemixRoyaltyPercent)),
        (p.RemixAllowed && p.RemixSaleAllowed, "Sell remixes of it"),
        (p.EmbedAllowed && (decision?.CanEmbed ?? true), "Build it into other modules" + Royalty(p.EmbedRoyaltyPercent)),
        (p.PresetPacksAllowed, "Make preset packs for it" + Royalty(p.PresetPackRoyaltyPercent)),
    ];

    /// <summary>
    /// Zero or negative gives no suffix; 15 gives " — 15% of each sale to its author".
    /// </summary>
    private static string Royalty(int percent) => percent > 0 ? $" — {percent}% of each sale to its author" : "";

    /// <summary>
    /// Null permissions, or attribution not required, both give the "need not credit" sentence.
    /// </summary>
    private static string Note(ModulePermissions? p) =>
        p is { AttributionRequired: true } ? "Songs that use it credit its author." : "Songs that use it need not credit its author.";

    private static TextElement Label(float x, float width)
    {
        var label = new TextElement { WordWrap = false };
        label.Set<GustUI.Traits.PositionTrait>(new TVVector(x, 0f));
        label.Set<GustUI.Traits.SizeTrait>(new TVVector(width, RowHeight));
        label.Set<GustUI.Traits.FontTrait>(StaticResources.Theme.UiFontSmall);
        return label;
    }
}
