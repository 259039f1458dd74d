using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;

namespace RalriTor;

/// <summary>
/// One small popup under a trigger offering a fixed set of choices, marking the current one:
/// the one idiom a module's choice parameters share.
/// </summary>
internal static class ChoiceMenu
{
    private const int Padding = 56;

    public static void Open(
        Element trigger,
        IReadOnlyList<string> options,
        int current,
        Action<int> choose)
    {
        // One open at a time: any popup menu already open is closed first.
        // The snapshot, since Kill rearranges the panel it iterates.
        foreach (var child in StaticResources.RootWindow.Children.Items.ToList())
        {
            if (child is FruitPopupMenu)
            {
                child.Kill();
            }
        }

        // An empty list still closes any menu that is already open, and then opens nothing.
        if (options.Count == 0)
        {
            return;
        }

        var items = new List<MenuItemModel>();
        float widest = 0f;
        for (int i = 0; i < options.Count; i++)
        {
            // The for variable is shared across iterations, so each lambda needs its own copy;
            // otherwise every item would call choose(options.Count).
            int index = i;
            string option = options[i];
            widest = Math.Max(widest, StaticResources.FontManager
                .MeasureSdfText(StaticResources.Theme.UiFont, option).X);
            items.Add(new MenuItemModel
            {
                Text = option,
                Icon = i == current ? UIFont.Icon(UIFont.Symbol.Check) : null,
                Action = _ => choose(index),
            });
        }

        // The choices drop below the box: at least its width, and wide enough for the
        // longest label plus padding.
        int width = (int)Math.Max(trigger.GetSize().X, widest + Padding);

        var menu = new FruitPopupMenu(items, width, trigger);
        var origin = trigger.GetActualXnaPosition();

        menu.Set<PositionTrait>(new TVVector(origin.X, origin.Y + trigger.GetSize().Y), "Open");
        StaticResources.RootWindow.AddChild(menu, "choice-menu");
    }
}
