/*
 * Sets up a toolbar row of icon buttons inside a modal window and keeps that modal's Panel menu up
 * to date. The constructor installs the menu, with a null list treated as empty, and adds one
 * horizontal stack to the modal's toolbar. Button adds a plain button with a fixed fill. Toggle
 * adds one with state-dependent fills that SetLit later swaps between idle and lit sets. Rehosted
 * repoints the chrome at a replacement modal, so later SetMenu calls reach the current window.
 */
using GustUI;
using GustUI.Elements;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace RalriTor
{
    public sealed class PanelChrome
    {
        public const int Height = 0;
        private const int ButtonSize = 22;
        private const int Gap = 6;
        private const int Margin = 10;

        /// <summary>
        /// Not readonly because Rehosted replaces it when the panel moves to a new modal.
        /// </summary>
        private ModalWindowElement modal;
        private readonly HorizontalStackElement buttons;

        public PanelChrome(ModalWindowElement window, List<MenuItemModel> sections, string name = "panel-tools")
        {
            modal = window;
            modal.SetMenu(sections ?? new List<MenuItemModel>());
            buttons = new HorizontalStackElement { Spacing = Gap };
            // Places the stack 10 in from the left edge and 3 down within the toolbar row.
            buttons.Set<PositionTrait>(new TVVector(Margin, 3));
            modal.AddToolbarItem(buttons, name);
        }

        public FilledRectangleElement Button(string icon, string name, string tooltip, Action onClick)
        {
            // Every button is 26 wide and 22 tall, and its fill does not change with hover or
            // press.
            return IconButton.Build(buttons, 0, 0, 26, ButtonSize, icon,
                () => StaticResources.Theme.BodyText,
                new TVFillRoundedColor(
                    () => StaticResources.Theme.SurfaceRaised,
                    radius: 0, () => StaticResources.Theme.SurfaceBorder, outlineSize: 1),
                name, tooltip, onClick);
        }

        public FilledRectangleElement Toggle(string icon, string name, string tooltip, Action onClick)
        {
            // Uses a TVSmartFill so SetLit can later swap its state set; it starts idle.
            return IconButton.Build(buttons, 0, 0, 26, ButtonSize, icon,
                () => StaticResources.Theme.BodyText, new TVSmartFill { States = IdleStates }, name, tooltip, onClick);
        }

        /// <summary>
        /// Idle hover and press blend 18% and 32% of the selection accent into the raised surface.
        /// </summary>
        private static readonly ButtonStates IdleStates = new()
        {
            NormalFill = new TVFillRoundedColor(
                () => StaticResources.Theme.SurfaceRaised,
                radius: 0, () => StaticResources.Theme.SurfaceBorder, outlineSize: 1),
            HoveredFill = new TVFillRoundedColor(
                () => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.18f),
                radius: 0, () => StaticResources.Theme.AccentSelection, outlineSize: 1),
            PressedFill = new TVFillRoundedColor(
                () => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.32f),
                radius: 0, () => StaticResources.Theme.AccentSelection, outlineSize: 1)
        };

        /// <summary>
        /// Lit fills blend 40%, 55% and 70% accent, so even a resting lit button is more accented
        /// than a pressed idle one.
        /// </summary>
        private static readonly ButtonStates LitStates = new()
        {
            NormalFill = new TVFillRoundedColor(
                () => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.4f),
                radius: 0, () => StaticResources.Theme.AccentSelection, outlineSize: 1),
            HoveredFill = new TVFillRoundedColor(
                () => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.55f),
                radius: 0, () => StaticResources.Theme.AccentSelection, outlineSize: 1),
            PressedFill = new TVFillRoundedColor(
                () => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.7f),
                radius: 0, () => StaticResources.Theme.AccentSelection, outlineSize: 1)
        };

        // Flips a Toggle: lit keeps its accent fill and fixes the glyph white,
        // idle is the stock IconButton face.
        public static void SetLit(FilledRectangleElement button, bool lit)
        {
            // Only buttons whose fill is a TVSmartFill, as from Toggle, change fill; a null button
            // is skipped.
            if (button?.ElementTrait<BackgroundFillTrait>().Value() is TVSmartFill fill)
                fill.States = lit ? LitStates : IdleStates;
            // The glyph is looked up as the child named "glyph". Lit fixes it to white, while idle
            // goes back to the theme's body-text colour, which is read each time it is drawn.
            if (button?.Children.Get("glyph") is TextElement glyph)
                glyph.ElementTrait<ForegroundColorTrait>().Set(lit
                    ? new TVColor(Color.White)
                    : new TVColor(() => StaticResources.Theme.BodyText));
        }

        /// <summary>
        /// Rebuilds the modal's Panel menu.
        /// </summary>
        public void SetMenu(List<MenuItemModel> sections)
        {
            // The null check covers a modal that was never set.
            modal?.SetMenu(sections);
        }

        /// Points at a freshly rehosted modal.
        public void Rehosted(ModalWindowElement window)
        {
            // A null window is ignored, so the chrome keeps pointing at the previous modal.
            if (window != null) modal = window;
        }

        public void Layout(float width)
        {
            // The buttons stack sits in the ModalWindowElement's toolbar row; no
            // manual positioning here.
        }
    }
}
