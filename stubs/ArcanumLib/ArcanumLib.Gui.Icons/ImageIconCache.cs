// Stand-in of the maker's library type ArcanumLib.Gui.Icons.ImageIconCache: image icons (PNG assets) loaded once and
// drawn into a Cairo square. The stand-in game ships no textures, so every asset is remembered as unavailable and
// TryDrawIcon reports false, which makes callers fall back to their vector icons.
using System.Collections.Generic;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace ArcanumLib.Gui.Icons
{
    public static class ImageIconCache
    {
        private static readonly HashSet<string> missing = new HashSet<string>();

        public static void Preload(string assetPath)
        {
            if (string.IsNullOrWhiteSpace(assetPath)) return;
            lock (missing) missing.Add(assetPath);
        }

        /// <summary>Binds the cache to the client (the stand-in keeps no textures, so nothing to load).</summary>
        public static void Init(global::Vintagestory.API.Client.ICoreClientAPI capi) { }

        /// <summary>As the other form; the tint flag changes nothing here, since no image is drawn.</summary>
        public static bool TryDrawIcon(Context ctx, string assetPath, double cx, double cy, double size, RGBA color, IconFit fit, bool tint)
            => TryDrawIcon(ctx, assetPath, cx, cy, size, color, fit);

        public static bool TryDrawIcon(Context ctx, string assetPath, double cx, double cy, double size, RGBA color, IconFit fit = IconFit.Contain)
        {
            if (ctx == null || string.IsNullOrWhiteSpace(assetPath)) return false;
            Preload(assetPath);
            return false;
        }
    }
}
