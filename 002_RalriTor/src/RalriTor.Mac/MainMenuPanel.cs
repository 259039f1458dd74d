/*
 * Builds the list of items for the New menu and shows it as a popup anchored to a trigger element.
 * The deferred flag decides whether each item asks the game to act later or acts at once. PopUnder
 * always builds with deferred set to true.
 */
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// The New <chevron> menu: the empty and persisted templates, popped up from
/// the button and dismissed by clicking away. File → New is the empty item.
internal static class NewProjectMenu
{
    internal static List<MenuItemModel> Items(RalriTorGame game, bool deferred)
    {
        var items = new List<MenuItemModel>
        {
            new()
            {
                Text = "Empty project", Icon = UIFont.Icon(UIFont.Symbol.add),
                Action = _ => { if (deferred) game.RequestNewProjectFromAbout(); else game.MenuNewProject(); },
            },
        };
        var templates = Data.SongTemplates.Available();
        if (templates.Count == 0)
        {
            return items;
        }
        // The blank item acts as a separator between the entries. It is added only when at least
        // one template exists.
        items.Add(new MenuItemModel { Text = "", Icon = null });
        foreach (Data.SongTemplates.Template template in templates)
        {
            // Each action is bound to its own template.
            Data.SongTemplates.Template captured = template;
            items.Add(new MenuItemModel
            {
                Text = captured.Name, Icon = UIFont.Icon(UIFont.Symbol.library_add),
                Action = _ => { if (deferred) game.RequestNewFromTemplate(captured); else game.NewFromTemplate(captured); },
            });
        }
        return items;
    }

    internal static void PopUnder(Element trigger, RalriTorGame game)
    {
        // Every popup menu already on the root window is closed first, so only one such menu stays
        // open.
        foreach (Element child in StaticResources.RootWindow.Children.Items.Where(c => c is FruitPopupMenu).ToList())
        {
            child.Kill();
        }
        var menu = new FruitPopupMenu(Items(game, deferred: true), 320, trigger);
        Vector2 anchor = trigger.GetActualXnaPosition();
        // The menu opens above the trigger, clamped to the top edge. For example, a trigger at y
        // 40 with a menu 200 high places the menu at y 0.
        menu.Set<PositionTrait>(new TVVector(anchor.X, Math.Max(0f, anchor.Y - menu.GetSize().Y)));
        StaticResources.RootWindow.AddChild(menu, "newProjectMenu");
    }
}
