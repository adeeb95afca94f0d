/*
 * Registers and draws icons for runes whose Type is core. RegisterCoreIcons wraps each such
 * RuneDef in a CoreIcon renderer under a code built from its Id. DrawCoreIcon looks that code up
 * and falls back to the generic rune currency icon when the Id is blank or unregistered, so custom
 * core icons appear only after registration has run. CoreIcon itself tries an image asset first,
 * then a shape registered for its icon type, then the same generic icon.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest{
    public static class RuneCoreIconRenderer {
        public static void RegisterCoreIcons(IReadOnlyDictionary<string, RuneDef> registry) {
            if (registry == null) return;
            foreach (var kvp in registry) {
                var def = kvp.Value;
                // Only defs whose Type is "core", compared case-insensitively, are registered;
                // null entries are skipped.
                if (def == null || !string.Equals(def.Type, "core", StringComparison.OrdinalIgnoreCase)) continue;
                var iconCode = $"brinevan:rune-core-{def.Id}";
                CustomIconRegistry.Register(iconCode, new CoreIcon(def));
            }
        }

            public static void DrawCoreIcon(Context ctx, double cx, double cy, double radius, RuneDef def, RGBA color) {
            var iconCode = $"brinevan:rune-core-{def?.Id}";
            if (!string.IsNullOrWhiteSpace(def?.Id) && CustomIconRegistry.TryGet(iconCode, out var renderer)) {
                renderer.Draw(ctx, cx, cy, radius);
                return;
            }
            RuneCurrencyRenderer.DrawIcon(ctx, cx, cy, radius, color, false);
        }

        private class CoreIcon : ICustomIconRenderer {
            private readonly RuneDef def;
            private readonly RGBA color;

            public CoreIcon(RuneDef def) {
                this.def = def;
                // Color is computed once here from the def and its attunement, so it does not
                // follow later changes to those values.
                color = RuneCurrencyRenderer.GetRuneColor(def, def.Attunement);
            }

            public void Draw(Context ctx, double cx, double cy, double radius) {
                // Save and Restore bracket every exit path, so the round line cap and join do not
                // leak into the caller's context.
                ctx.Save();
                ctx.LineCap = LineCap.Round;
                ctx.LineJoin = LineJoin.Round;
                if (!string.IsNullOrWhiteSpace(def?.IconAsset)) {
                    ImageIconCache.TryDrawIcon(ctx, def.IconAsset, cx, cy, radius * 0.75, color, IconFit.Contain, false);
                    ctx.Restore();
                    return;
                }

                var iconType = def?.IconType?.ToLowerInvariant() ?? string.Empty;
                var shapeCode = $"vsquest:rune-core-{iconType}";
                if (!string.IsNullOrWhiteSpace(iconType) && CustomIconRegistry.TryDraw(shapeCode, ctx, cx, cy, radius, color)) {
                    ctx.Restore();
                    return;
                }

                RuneCurrencyRenderer.DrawIcon(ctx, cx, cy, radius, color, false);
                ctx.Restore();
            }
        }
    }
}
