/*
 * Lists sound asset paths as domain-qualified strings and adds a string extension that wraps any
 * of them in an AssetLocation. Most paths omit the file extension; TickOgg alone ends in .ogg, and
 * TranslocateActiveOgg holds the same text as TranslocateActive.
 */
using Vintagestory.API.Common;

namespace VsQuest.Constants
{
    /// <summary>
    /// Sound asset paths used across the mod. The constants are
    /// <see cref="AssetLocation"/>-ready strings; convert via
    /// <see cref="ToAssetLocation"/>.
    /// </summary>
    public static class SoundPaths
    {
        public const string TranslocateActive = "game:sounds/effect/translocate-active";
        public const string TranslocateActiveOgg = "game:sounds/effect/translocate-active";
        public const string MediumExplosion = "game:sounds/effect/mediumexplosion";
        public const string Rockslide = "game:sounds/effect/rockslide";
        public const string BowDraw = "game:sounds/bow-draw";
        public const string Sling = "game:sounds/tool/sling1";
        public const string HammerHit1 = "game:sounds/effect/anvilhit1";
        public const string Tick = "game:sounds/tick";
        public const string TickOgg = "game:sounds/tick.ogg";
        public const string Coin = "game:sounds/player/coin1";
        public const string Writing = "game:sounds/effect/writing";
        public const string Rift = "game:sounds/effect/rift";

        /// <summary>
        /// Declared with this inside a static class, so it can be called as
        /// SoundPaths.Tick.ToAssetLocation(); each call builds a new AssetLocation.
        /// </summary>
        public static AssetLocation ToAssetLocation(this string path)
        {
            return new AssetLocation(path);
        }
    }
}
