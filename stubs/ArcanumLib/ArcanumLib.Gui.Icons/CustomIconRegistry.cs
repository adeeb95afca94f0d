// Stand-in of the maker's library type ArcanumLib.Gui.Icons.CustomIconRegistry: vector icon renderers by code
// (case-insensitive); TryDraw draws the icon centred at (cx, cy) in a square of the given size.
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace ArcanumLib.Gui.Icons
{
    public static class CustomIconRegistry
    {
        private static readonly Dictionary<string, ICustomIconRenderer> renderers = new Dictionary<string, ICustomIconRenderer>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string code, ICustomIconRenderer renderer)
        {
            if (string.IsNullOrWhiteSpace(code) || renderer == null) return;
            lock (renderers) renderers[code] = renderer;
        }

        public static bool TryGet(string code, out ICustomIconRenderer renderer)
        {
            renderer = null;
            if (string.IsNullOrWhiteSpace(code)) return false;
            lock (renderers) return renderers.TryGetValue(code, out renderer);
        }

        public static bool TryDraw(string code, Context ctx, double cx, double cy, double size, RGBA color)
        {
            if (ctx == null || !TryGet(code, out var renderer)) return false;
            ctx.Save();
            color.Apply(ctx);
            renderer.Draw(ctx, cx, cy, size / 2);
            ctx.Restore();
            return true;
        }
    }
}
