/*
 * Publishes one shared ItemModeConfig that keeps item modes under the brinevan attribute keys and
 * localizes each mode name, keeping the raw name when Lang.Get finds no translation.
 */
using ArcanumLib.Items;
using Vintagestory.API.Config;

namespace VsQuest
{
    public static class CyterexItemModeConfig
    {
        public static readonly ItemModeConfig Config = new ItemModeConfig
        {
            ModesAttributeKey = "brinevan:modes",
            ModeIndexAttributeKey = "brinevan:mode",
            NameResolver = name =>
            {
                if (string.IsNullOrWhiteSpace(name)) return name;
                var localized = Lang.Get(name);
                return localized == name ? name : localized;
            }
        };
    }
}
