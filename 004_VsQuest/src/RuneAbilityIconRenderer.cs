/*
 * Draws ability icons on a Cairo context. The definition overload tries the catalog image through
 * ImageIconCache at 94% of the given size. Failing that, it falls back to the type overload, which
 * looks up a "vsquest:"-prefixed registry glyph and otherwise strokes a small circle.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest
{
    public static class RuneAbilityIconRenderer
    {
        /// <summary>Draws the canonical icon glyph for an ability type (hotbar / cast bar).</summary>
        public static void DrawIcon(Context ctx, string? abilityType, float cx, float cy, float size)
        {
            // Lower-casing makes the lookup ignore the case of the ability type; a null type
            // becomes an empty key.
            string key = abilityType?.ToLowerInvariant() ?? string.Empty;
            if (CustomIconRegistry.TryDraw("vsquest:" + key, ctx, cx, cy, size, default)) return;
            // The fallback circle has a radius of 0.2 × size and is stroked with the context's
            // current colour and line width.
            ctx.Arc(cx, cy, size * 0.20f, 0, Math.PI * 2);
            ctx.Stroke();
        }

        /// <summary>Draws the ability's catalog-specified icon, falling back to the canonical glyph.</summary>
        public static void DrawIcon(
            Context ctx,
            RuneActiveAbilityDef? def,
            float cx,
            float cy,
            float size,
            RGBA color,
            IconFit fit = IconFit.FillCover)
        {
            float iconSize = size * 0.94f;
            if (!string.IsNullOrWhiteSpace(def?.IconAsset)
                && ImageIconCache.TryDrawIcon(ctx, def.IconAsset, cx, cy, iconSize, color, fit))
                return;
            // Passes the already shrunk size, so the glyph fallback is also drawn at 94%.
            DrawIcon(ctx, def?.AbilityType, cx, cy, iconSize);
        }
    }
}
