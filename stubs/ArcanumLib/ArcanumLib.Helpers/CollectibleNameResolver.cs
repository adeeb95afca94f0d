// Stand-in of the maker's type ArcanumLib.Helpers.CollectibleNameResolver: the display name of an item, block or entity code.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ArcanumLib.Helpers
{
    public static class CollectibleNameResolver
    {
        public static string GetCollectibleDisplayName(CollectibleObject obj, bool plain, ICoreAPI api)
        {
            if (obj?.Code == null) return null;
            try
            {
                string name = new ItemStack(obj).GetName();
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            catch { }
            string kind = obj is Block ? "block-" : "item-";
            return Lang.GetMatching(obj.Code.Domain + ":" + kind + obj.Code.Path);
        }

        /// <summary>False when the name is empty or just the untranslated lang key / code.</summary>
        public static bool IsValidDisplayName(CollectibleObject obj, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (obj?.Code != null && (name.Equals(obj.Code.ToString(), StringComparison.OrdinalIgnoreCase) || name.Equals(obj.Code.Path, StringComparison.OrdinalIgnoreCase))) return false;
            return !(name.StartsWith("item-") || name.StartsWith("block-") || name.Contains(":item-") || name.Contains(":block-"));
        }

        /// <summary>Item, then block, then the given fallback (e.g. entity names); null when none gives a real name.</summary>
        public static string GetDisplayName(ICoreAPI api, string code, Func<string, string> fallback = null)
        {
            if (string.IsNullOrWhiteSpace(code) || api?.World == null) return null;
            var loc = new AssetLocation(code);
            CollectibleObject obj = api.World.GetItem(loc);
            if (obj == null) obj = api.World.GetBlock(loc);
            if (obj != null)
            {
                string name = GetCollectibleDisplayName(obj, true, api);
                if (IsValidDisplayName(obj, name)) return name;
            }
            string fb = fallback?.Invoke(code);
            return !string.IsNullOrWhiteSpace(fb) && !fb.Equals(code, StringComparison.OrdinalIgnoreCase) ? fb : null;
        }
    }
}
