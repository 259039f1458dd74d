using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Data;
using GustUI;
using GustUI.Models;

namespace RalriTor;

/// <summary>
/// The one place the device palette comes from - the same folders, the same
/// names, whoever asks.
/// </summary>
/// <remarks>
/// Every source goes through the same folders, and every module definition's
/// name through <see cref="LegacyEffects.PickerName"/>, so a device is filed
/// under the same category wherever it is picked from.
///
/// One builder is the whole decision.
/// </remarks>
internal static class DevicePickerMenu
{
    private static string FactoryIcon => UIFont.Icon(UIFont.Symbol.InstrumentsLibrary);
    private static string InSongIcon => UIFont.Icon(UIFont.Symbol.ModuleInSong);
    private static string MineIcon => UIFont.Icon(UIFont.Symbol.YourModules);
    private static string StoreIcon => UIFont.Icon(UIFont.Symbol.ModuleStore);

    /// <summary>
    /// The whole palette as one submenu per folder.
    /// </summary>
    /// <param name="song">
    /// The open song, so its own instruments and processors, the ones in the
    /// song, the user's own and the installed ones are offered too, or
    /// <c>null</c> when there is no song to ask.
    /// </param>
    /// <param name="onFactoryDevice">
    /// Receives a fresh factory device.
    /// </param>
    internal static List<MenuItemModel> Build(
        Song? song,
        Action<ChainDevice> onFactoryDevice,
        Action<ModuleDefinition> onDefinition,
        Action<InstalledModuleEntry> onInstalled)
    {
        // Keyed by folder and ordered by the menu's own comparer, so submenus come out in that
        // order whatever order the sources add them in.
        var groups = new SortedDictionary<string, List<MenuItemModel>>(ModuleCategories.MenuOrder);

        foreach (var device in FactoryDevices.All)
        {
            // Holds the factory rather than a device, so every pick builds a fresh one.
            var capture = device.Create;
            // A device is listed once in each folder it belongs to, and in none when no folder is
            // returned.
            foreach (var folder in ModuleCategories.FoldersFor(device.Category, false, device.Legacy))
                Add(groups, folder, FactoryIcon, device.Name, () => onFactoryDevice(capture()));
        }

        if (song != null)
        {
            var sources = ModuleLibrary.SplitDefinitions(song);
            AddDefinitions(groups, sources.Instruments, FactoryIcon, onDefinition);
            AddDefinitions(groups, sources.Processors, FactoryIcon, onDefinition);
            AddDefinitions(groups, sources.InSong, InSongIcon, onDefinition);
            AddDefinitions(groups, sources.Mine, MineIcon, onDefinition);
            foreach (var group in sources.Installed)
                AddInstalled(groups, group, onInstalled);
        }

        var menu = new List<MenuItemModel>(groups.Count);
        foreach (var (folder, items) in groups)
        {
            if (items.Count == 0)
                continue;
            // Case-insensitive, in the current culture. List.Sort is not stable, so two items with
            // the same text from different sources may come in either order.
            Sort(items);
            menu.Add(new MenuItemModel { Text = folder, SubItems = items });
        }

        return menu;
    }

    private static void Add(
        SortedDictionary<string, List<MenuItemModel>> groups,
        string category,
        string icon,
        string text,
        Action action,
        bool enabled = true)
    {
        if (!groups.TryGetValue(category, out var items))
            groups[category] = items = [];
        // The menu's click argument is dropped, and the actions take none.
        items.Add(new MenuItemModel { Text = text, Icon = icon, Enabled = enabled, Action = _ => action() });
    }

    private static void AddDefinitions(
        SortedDictionary<string, List<MenuItemModel>> groups,
        IReadOnlyList<ModuleDefinition>? definitions,
        string icon,
        Action<ModuleDefinition> onDefinition)
    {
        if (definitions == null)
            return;

        foreach (var definition in definitions)
        {
            var capture = definition;
            // A blank name is shown as "(unnamed)" and never goes through PickerName.
            var name = string.IsNullOrWhiteSpace(definition.Name) ? "(unnamed)" : LegacyEffects.PickerName(definition);
            foreach (var folder in ModuleCategories.FoldersFor(definition.Category, ModuleRegistry.UsesAudioInputBank(definition), LegacyEffects.IsLegacy(definition.Id)))
                Add(groups, folder, icon, name, () => onDefinition(capture));
        }
    }

    private static void AddInstalled(
        SortedDictionary<string, List<MenuItemModel>> groups,
        InstalledModuleGroup group,
        Action<InstalledModuleEntry> onInstalled)
    {
        if (group.Modules == null)
            return;

        foreach (var installed in group.Modules)
        {
            var capture = installed;
            // An installed module says which version it will load and who
            // made it.
            var name = string.IsNullOrWhiteSpace(installed.Name) ? installed.Flc : installed.Name;
            // Reads, for example, "Delay  v2", with the author after a middle dot when one is
            // known.
            if (installed.LatestCompatible > 0)
                name += $"  v{installed.LatestCompatible}";
            if (!string.IsNullOrWhiteSpace(group.AuthorName))
                name += $"  ·  {group.AuthorName}";

            // Unlike a definition, an installed module goes under a single folder.
            var category = ModuleCategories.Of(installed.Category, installed.Kind == ChainDeviceKind.AudioInput);
            // One the library could not supply a version of cannot be added either.
            Add(groups, category, StoreIcon, name, () => onInstalled(capture),
                installed.LatestCompatible > 0);
        }
    }

    private static void Sort(List<MenuItemModel> items)
        => items.Sort((a, b) => string.Compare(a.Text, b.Text, StringComparison.CurrentCultureIgnoreCase));
}
