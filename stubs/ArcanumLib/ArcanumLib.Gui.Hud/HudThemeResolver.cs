// Stand-in of the maker's type ArcanumLib.Gui.Hud.HudThemeResolver: picks a theme by name from the built-ins, then the custom ones, else the fallback.
using System;
using System.Collections.Generic;

namespace ArcanumLib.Gui.Hud
{
    public static class HudThemeResolver
    {
        public static T Resolve<T>(string name, Dictionary<string, T> customThemes, Func<string, T> builtIn, T fallback) where T : HudTheme
        {
            if (string.IsNullOrWhiteSpace(name)) return fallback;
            var b = builtIn?.Invoke(name);
            if (b != null) return b;
            if (customThemes != null)
                foreach (var kv in customThemes)
                    if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase) && kv.Value != null) return kv.Value;
            return fallback;
        }
    }
}
