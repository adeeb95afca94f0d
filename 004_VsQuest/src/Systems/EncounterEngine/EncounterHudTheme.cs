/*
 * Defines the encounter HUD's visual theme (frame style, panel sizing, colors and fonts) along
 * with three built-in presets. Resolve hands the theme name, the custom themes, CreateBuiltIn and
 * a fresh default to the shared HudThemeResolver. Merge layers an overlay theme over this one
 * field by field and returns a new theme, leaving both inputs unchanged.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Hud;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Encounter HUD theme. "Gold" is an alias for "default".
    /// Use EncounterHudTextResolver for text resolution.
    /// </summary>
    [Serializable]
    public class EncounterHudTheme : HudTheme
    {
        /// <summary>
        /// Resolve a theme by name: try built-in themes first, then custom themes.
        /// </summary>
        public static EncounterHudTheme Resolve(string name, Dictionary<string, EncounterHudTheme> customThemes)
        {
            // A new default instance is built on every call and passed to the resolver.
            return HudThemeResolver.Resolve(name, customThemes, CreateBuiltIn, CreateDefault());
        }

        public override EncounterHudTheme Merge(HudTheme overlay)
        {
            // An overlay that is not an encounter theme is ignored, and this same instance is
            // returned rather than a copy.
            var o = overlay as EncounterHudTheme;
            if (o == null) return this;
            // Each nullable scalar from the overlay wins when it is set. Colors, fonts and layout
            // are combined through their own Merge methods. When this theme lacks one of those
            // sections, the overlay's section is used as it is.
            return new EncounterHudTheme
            {
                frame = o.frame ?? this.frame,
                frameSymbol = o.frameSymbol ?? this.frameSymbol,
                hideCornerSymbols = o.hideCornerSymbols ?? this.hideCornerSymbols,
                panelWidth = o.panelWidth ?? this.panelWidth,
                maxPanelWidth = o.maxPanelWidth ?? this.maxPanelWidth,
                padding = o.padding ?? this.padding,
                textShadow = o.textShadow ?? this.textShadow,
                colors = this.colors?.Merge(o.colors) ?? o.colors,
                fonts = this.fonts?.Merge(o.fonts) ?? o.fonts,
                layout = this.layout?.Merge(o.layout) ?? o.layout
            };
        }

        /// <summary>
        /// Each call returns a new instance, so changing the result does not affect other resolved
        /// themes.
        /// </summary>
        public static EncounterHudTheme CreateDefault()
        {
            return new EncounterHudTheme
            {
                frame = "cartouche",
                frameSymbol = "ankh",
                panelWidth = 260,
                maxPanelWidth = 600,
                padding = 10,
                textShadow = false,
                colors = new HudThemeColors
                {
                    bgTop = "#2E2419", bgBottom = "#1F1810", bgAlpha = 0.95,
                    border = "#A86E3C", borderAlpha = 0.9,
                    textPrimary = "#E9DDCE", textSecondary = "#C9B79C",
                    accent = "#F0C86A", accentSecondary = "#D49D5A",
                    danger = "#CD665C", success = "#6EC86E",
                    title = "#CD665C",
                    barBg = "#1A1208", barFill = "#C58948", barFillLow = "#CD665C",
                    parchment = "#E9DDCE", pending = "#808080"
                },
                fonts = new HudThemeFonts { label = 12, value = 13, timer = 14, title = 14 },
                layout = new HudThemeLayout()
            };
        }

        /// <summary>
        /// Uses the same sizes, padding and fonts as the default preset; only the frame, symbol and
        /// colors differ.
        /// </summary>
        public static EncounterHudTheme CreateBone()
        {
            return new EncounterHudTheme
            {
                frame = "bone",
                frameSymbol = "crossbone",
                panelWidth = 260,
                maxPanelWidth = 600,
                padding = 10,
                textShadow = false,
                colors = new HudThemeColors
                {
                    bgTop = "#1A1817", bgBottom = "#3C3834", bgAlpha = 0.93,
                    border = "#8A8278", borderAlpha = 0.9,
                    textPrimary = "#F2EBE0", textSecondary = "#C8BFB2",
                    accent = "#F2EBE0", accentSecondary = "#C8BFB2",
                    danger = "#B83D3D", success = "#6EC86E",
                    title = "#B83D3D",
                    barBg = "#1A1208", barFill = "#C8BFB2", barFillLow = "#B83D3D",
                    parchment = "#F2EBE0", pending = "#808080"
                },
                fonts = new HudThemeFonts { label = 12, value = 13, timer = 14, title = 14 },
                layout = new HudThemeLayout()
            };
        }

        /// <summary>
        /// Compared with the other presets, it uses a wider panel, a higher width cap, text shadow
        /// and a more transparent background.
        /// </summary>
        public static EncounterHudTheme CreateVoid()
        {
            return new EncounterHudTheme
            {
                frame = "glass",
                frameSymbol = "void",
                panelWidth = 380,
                maxPanelWidth = 800,
                padding = 10,
                textShadow = true,
                colors = new HudThemeColors
                {
                    bgTop = "#000000", bgBottom = "#000000", bgAlpha = 0.70,
                    border = "#FF6B35", borderAlpha = 0.34,
                    textPrimary = "#E5E7EB", textSecondary = "#9CA3AF",
                    accent = "#FF6B35", accentSecondary = "#3B82F6",
                    danger = "#EF4444", success = "#22C55E",
                    title = "#EF4444",
                    barBg = "#1A1208", barFill = "#C58948", barFillLow = "#CD665C",
                    parchment = "#E5E7EB", pending = "#9CA3AF"
                },
                fonts = new HudThemeFonts { label = 12, value = 13, timer = 14, title = 14 },
                layout = new HudThemeLayout()
            };
        }

        /// <summary>
        /// Create a built-in HUD theme by public name. Returns null for unknown names.
        /// </summary>
        public static EncounterHudTheme CreateBuiltIn(string name)
        {
            // Names match ignoring case, and "gold" and "default" return the same preset. Blank or
            // unknown names return null.
            if (string.IsNullOrWhiteSpace(name)) return null;
            switch (name.ToLowerInvariant())
            {
                case "default":
                case "gold": return CreateDefault();
                case "bone": return CreateBone();
                case "void": return CreateVoid();
                default: return null;
            }
        }
    }
}
