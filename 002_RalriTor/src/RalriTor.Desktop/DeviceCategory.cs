using Selbevex.Audio;
using Selbevex.Core;
using GustUI.Resources;
using Microsoft.Xna.Framework;

namespace RalriTor
{
    /// <summary>Maps a device's audio category to its UI colour, using the theme's category palette.</summary>
    public static class DeviceCategory
    {
        public const int TabWidth = 3;

        /// <summary>Colour for a device's category tab, based on its audio type.</summary>
        public static Color TabColor(ChainDevice device)
        {
            return ColorOf(ModuleRegistry.ResolveDeviceCategory(device));
        }

        /// <summary>Colour for a device's category tab, keyed by plugin component type id.</summary>
        public static Color TabColorForType(string moduleTypeId)
        {
            return ColorOf(ModuleRegistry.ComponentCategory(moduleTypeId));
        }

        private static Color ColorOf(string category)
        {
            // The theme is read on every call, so colours follow whichever theme is current when
            // the tab is drawn.
            var theme = StaticResources.Theme;
            // Any other category, including null, gets the utility colour.
            return category switch
            {
                "source" => theme.CategorySource,
                "effects" => theme.CategoryEffects,
                "modulation" => theme.CategoryModulation,
                "composite" => theme.CategoryComposite,
                _ => theme.CategoryUtility
            };
        }
    }
}
