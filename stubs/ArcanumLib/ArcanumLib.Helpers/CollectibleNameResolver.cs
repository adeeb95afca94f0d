// Stand-in of the maker's type ArcanumLib.Helpers.CollectibleNameResolver: the display name of an item, block or entity code.
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ArcanumLib.Helpers
{
    public static class CollectibleNameResolver
    {
        public static string GetCollectibleDisplayName(this CollectibleObject obj, bool plain, ICoreAPI api)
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
        public static bool IsValidDisplayName(this CollectibleObject obj, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (obj?.Code != null && (name.Equals(obj.Code.ToString(), StringComparison.OrdinalIgnoreCase) || name.Equals(obj.Code.Path, StringComparison.OrdinalIgnoreCase))) return false;
            return !(name.StartsWith("item-") || name.StartsWith("block-") || name.Contains(":item-") || name.Contains(":block-"));
        }

        /// <summary>
        /// The name under the item or block lang key of the lookup value ("game:plank-" → "game:item-plank", then "game:block-plank");
        /// null when neither key is translated.
        /// </summary>
        public static string ResolveNameFromLangKey(string code, string lookupValue)
        {
            if (string.IsNullOrWhiteSpace(lookupValue)) return null;
            var loc = new AssetLocation(lookupValue.TrimEnd('*', '-'));
            foreach (string kind in new[] { "item-", "block-" })
            {
                string name = Lang.GetIfExists(loc.Domain + ":" + kind + loc.Path);
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            return null;
        }

        /// <summary>The code of an item or block to draw for the code: the code itself when it exists, else the first that its wildcard matches; null when none.</summary>
        public static string ResolveIconCode(ICoreAPI api, string code)
        {
            if (string.IsNullOrWhiteSpace(code) || api?.World == null) return null;
            var loc = new AssetLocation(code);
            if (!code.Contains('*'))
            {
                return api.World.GetItem(loc) != null || api.World.GetBlock(loc) != null ? loc.ToString() : null;
            }
            foreach (CollectibleObject obj in api.World.Items.Cast<CollectibleObject>().Concat(api.World.Blocks))
            {
                if (obj?.Code != null && global::Vintagestory.API.Util.WildcardUtil.Match(loc, obj.Code)) return obj.Code.ToString();
            }
            return null;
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
