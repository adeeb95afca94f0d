using Cairo;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Helpers for the Rune Shop GUI: rune colours, level labels, currency names
    /// and the hexagon currency icon.
    /// </summary>
    public static class RuneCurrencyRenderer
    {
        // --- Per-rune-color hexagon ---
        public static RGBA GetRuneColor(RuneDef def, string attunement)
        {
            // ParticleColor wins over the attunement colour; both fall back to DefaultColor when
            // they do not parse.
            if (def != null && !string.IsNullOrWhiteSpace(def.ParticleColor))
                return RuneColorParser.Parse(def.ParticleColor, DefaultColor);
            
            string defaultColor = RuneSystem.GetAttunementDefaultColor(attunement);
            return RuneColorParser.Parse(defaultColor, DefaultColor);
        }

        /// <summary>Default dull purple used when a rune's colour cannot be parsed.</summary>
        private static readonly RGBA DefaultColor = new RGBA(0.55, 0.3, 0.7, 1.0);

        /// <summary>Formats a rune level as "Lv.3/10"; empty when the rune has a single level.</summary>
        public static string FormatRuneLevel(int level, int maxLevel, string levelPrefix = null)
        {
            // Single-level runes show no level text at all.
            if (maxLevel <= 1) return string.Empty;
            if (levelPrefix == null) levelPrefix = LocalizationUtils.GetSafe("brinevan:runes-level-prefix", "Lv.");
            return $"{levelPrefix}{level}/{maxLevel}";
        }

        public static RGBA GetRarityColor(string rarity)
        {
            if (string.Equals(rarity, "legendary", StringComparison.OrdinalIgnoreCase))
                return new RGBA(1.0, 0.75, 0.20, 1.0);
            if (string.Equals(rarity, "rare", StringComparison.OrdinalIgnoreCase))
                return new RGBA(0.35, 0.65, 0.95, 1.0);
            return ArcanumGuiTheme.TextPrimary;
        }

        /// <summary>
        /// Name of the currency used to buy a given rune in the Rune Shop.
        /// Derived from the rune's NameLangKey by replacing "-name" with "-currency":
        ///   rune-dmg-t2-shard-obsidian-name         → rune-dmg-t2-shard-obsidian-currency
        /// Falls back to the generic shop currency name if the key cannot be resolved.
        /// </summary>
        public static string GetRuneCurrencyName(RuneDef def)
        {
            // Example: "rune-x-name" gives the key "rune-x-currency". Every "-name" in the key is
            // replaced, not only the last one.
            if (!string.IsNullOrWhiteSpace(def?.NameLangKey))
            {
                // Preserve prefix. Replace every "-name" occurrence with "-currency".
                string key = def.NameLangKey.Replace("-name", "-currency", StringComparison.OrdinalIgnoreCase);
                string resolved = LocalizationUtils.GetSafe(key);
                // If the key didn't translate (returned back unchanged/empty), fall through to the generic fallback.
                if (!string.IsNullOrWhiteSpace(resolved) && !string.Equals(resolved, key, StringComparison.OrdinalIgnoreCase))
                    return resolved;
            }
            return LocalizationUtils.GetSafe("brinevan:rune-shop-currency", "Currency");
        }

        /// <summary>
        /// Draws the rune currency icon in the given colour.
        /// 
        /// <para>
        /// <paramref name="simple"/> picks the <c>vsquest:rune-currency-simple</c> icon
        /// instead of <c>vsquest:rune-currency</c>.
        /// ArcanumLib's <see cref="CustomIconRegistry"/> is tried first, with a hand-drawn
        /// hexagon as the fallback when it cannot draw the icon.
        /// </para>
        /// </summary>
        public static void DrawIcon(Context ctx, double cx, double cy, double size, RGBA color, bool simple = false)
        {
            string iconId = simple ? "vsquest:rune-currency-simple" : "vsquest:rune-currency";
            if (CustomIconRegistry.TryDraw(iconId, ctx, cx, cy, size, color))
                return;
            // The fallback hexagon is drawn at 85% of size, so it stays within the icon's box.
            DrawHexagon(ctx, cx, cy, size * 0.85, color);
        }

        private static void DrawHexagon(Context ctx, double cx, double cy, double r, RGBA color)
        {
            for (int i = 0; i < 6; i++)
            {
                // Starts at -90 degrees, so the first corner points straight up; each further
                // corner is 60 degrees on.
                double angle = -Math.PI / 2 + i * 2 * Math.PI / 6;
                double x = cx + Math.Cos(angle) * r;
                double y = cy + Math.Sin(angle) * r;
                if (i == 0) ctx.MoveTo(x, y);
                else ctx.LineTo(x, y);
            }
            ctx.ClosePath();
            // Fill is drawn at 75% of the colour's alpha; FillPreserve keeps the path for the
            // outline stroke.
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A * 0.75);
            ctx.FillPreserve();
            // The outline is 20% brighter than the fill; channels near 1 can go past 1.0 here.
            ctx.SetSourceRGBA(color.R * 1.2, color.G * 1.2, color.B * 1.2, color.A);
            // Line width scales with the radius, 8% of it, so small and large icons keep the same
            // look.
            ctx.LineWidth = r * 0.08;
            ctx.Stroke();
        }
    }
}
