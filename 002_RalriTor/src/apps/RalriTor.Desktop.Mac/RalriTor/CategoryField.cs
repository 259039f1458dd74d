using Selbevex.Core;
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// A Category box with somewhere to look: a list of the matching categories
/// that opens as you type, and a chevron that opens or shuts it.
/// </summary>
/// <remarks>
/// Every keystroke reopens the list with the categories that still match what
/// is typed, so typing *too much* still shows what is left to pick from. The
/// list opens just under the field, in the window that holds it.
/// </remarks>
internal static class CategoryField
{
    private const float RowHeight = 22f;
    private const int MaxRows = 8;
    private const float Pad = 6f;


    /// <summary>
    /// Attaches the suggestions to a Category box, and - given the element to
    /// put it on - its chevron: what you expect on the inside of a box that
    /// has choices for you.
    /// </summary>
    /// <remarks>
    /// The chevron opens every suggestion when the list is shut and shuts it
    /// when it is open; typing opens the ones that match.
    /// </remarks>
    internal static Handle Attach(
        WindowElement window,
        TextFieldElement field,
        IReadOnlyList<string> offered,
        Element? chevronHost = null,
        float chevronX = 0,
        float chevronY = 0)
    {
        // The popover that is up, if any, so opening again, a pick or the
        // handle can shut it.
        PopoverElement? live = null;

        void Close()
        {
            live?.Kill();
            live = null;
        }

        void Open(string typed)
        {
            // Shut first, so each keystroke replaces the list rather than stacking another popover
            // on it. With no matches the list simply stays shut.
            Close();
            if (window == null)
                return;

            var matches = ModuleCategories.Matching(offered, typed);
            if (matches.Count == 0)
                return;

            // Capped at eight rows, and further matches are not shown. Three matches make a
            // 78-high popover (3 × 22 + 2 × 6), and twenty make one 188 high.
            var rows = Math.Min(MaxRows, matches.Count);
            var boxPos = field.GetActualPosition();
            var boxSize = field.GetSize();
            // Never narrower than 140, even under a narrower box.
            var width = Math.Max(140f, boxSize.X);

            var popover = new PopoverElement(
                new TVVector(width, rows * RowHeight + Pad * 2),
                field);
            // Two below the box's bottom edge.
            popover.Set<PositionTrait>(new TVVector(boxPos.X, boxPos.Y + boxSize.Y + 2));
            // When the popover goes by some other way, live is cleared too, so the chevron's next
            // press opens the list rather than shutting it.
            popover.OnClosed = () => live = null;
            window.AddChild(popover, "category-suggestions");
            live = popover;

            for (var index = 0; index < rows; index++)
            {
                // Declared inside the loop, so each row's click handler keeps its own suggestion
                // rather than the shared index.
                var suggestion = matches[index];
                var row = new FilledRectangleElement(
                    (int)Pad,
                    (int)(Pad + index * RowHeight),
                    (int)(width - Pad * 2),
                    (int)RowHeight,
                    new TVFillSolidColor(Color.Transparent));

                var text = new TextElement { WordWrap = false };
                // Vertically centres a 16-high line in the 22-high row: (22 - 16) / 2 = 3. The
                // width leaves a pad on both sides within the row, so a 140-wide popover gives a
                // label 116 wide.
                text.Set<PositionTrait>(new TVVector(Pad, (RowHeight - 16f) / 2f));
                text.Set<SizeTrait>(new TVVector(width - Pad * 2 - Pad * 2, RowHeight));
                text.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
                text.Set<ForegroundColorTrait>(new TVColor(Color.Black));
                text.Set<TextTrait>(new TVText(suggestion));
                row.AddChild(text, "label");

                // The row lights when the pointer is over it, in the menu's
                // highlight colours, and a click puts the category in and
                // shuts the list.
                row.AddTrait<OnEnterTrait>()
                    .Set(new TVEvent<ClickEventArgs>(_ =>
                    {
                        row.Set<BackgroundFillTrait>(new TVFillSolidColor(
                            () => StaticResources.Theme.MenuHighlight));
                        text.Set<ForegroundColorTrait>(new TVColor(
                            () => StaticResources.Theme.MenuHighlightInk));
                    }));
                row.AddTrait<OnExitTrait>()
                    .Set(new TVEvent<ClickEventArgs>(_ =>
                    {
                        row.Set<BackgroundFillTrait>(new TVFillSolidColor(Color.Transparent));
                        text.Set<ForegroundColorTrait>(new TVColor(Color.Black));
                    }));
                row.AddTrait<OnMouseRelease>()
                    .Set(new TVEvent<ClickEventArgs>(_ =>
                    {
                        // The text goes in before the list is shut, so any list the change handler
                        // reopens is shut as well.
                        field.Text = suggestion;
                        Close();
                    }));

                popover.AddChild(row, $"row-{index}");
            }
        }

        // Chains onto whatever handler the box already had, which still runs, and runs first.
        var previous = field.OnTextChanged;
        field.OnTextChanged = text =>
        {
            previous?.Invoke(text);
            Open(text);
        };

        if (chevronHost != null)
            IconButton.Build(
                chevronHost,
                (int)chevronX,
                (int)chevronY,
                22,
                22,
                UIFont.Icon(UIFont.Symbol.ChevronDown),
                () => StaticResources.Theme.BodyText,
                new TVFillSolidColor(Color.Transparent),
                "category-chevron",
                "Categories already in use, and the usual ones",
                () =>
                {
                    if (live != null)
                        Close();
                    else
                        Open("");
                });

        // The handle reads the box each time it is asked, so its value follows later typing.
        return new Handle(field, Close, () => field.Text);
    }

    /// <summary>
    /// What the caller holds on to the field with - reading it, and letting go
    /// of the popover when the box is not what is open any longer.
    /// </summary>
    internal sealed class Handle(TextFieldElement field, Action close, Func<string> read)
    {
        internal TextFieldElement Field { get; } = field;
        private Action CloseAction { get; } = close;
        private Func<string> Read { get; } = read;

        /// <summary>
        /// The canonical form of what was typed.
        /// </summary>
        internal string Value => ModuleCategories.Normalise(Read());

        internal void Close() => CloseAction();
    }
}
