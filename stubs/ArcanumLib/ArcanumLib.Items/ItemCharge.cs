// Stand-in of the maker's library type ArcanumLib.Items.ItemCharge: reads, spends and refills the charge an item stack carries in its attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ArcanumLib.Items
{
    public static class ItemCharge
    {
        public static ItemChargeConfig DefaultConfig { get; } = new ItemChargeConfig();

        private static IEnumerable<string> AttrPrefixes(ItemChargeConfig c) => new[] { c.AttributePrefix }.Concat(c.LegacyAttributePrefixes ?? new List<string>());
        private static IEnumerable<string> MetaPrefixes(ItemChargeConfig c) => new[] { c.MetaPrefix }.Concat(c.LegacyMetaPrefixes ?? new List<string>());

        private static IEnumerable<string> ChargeKeys(ItemStack stack, ItemChargeConfig c)
        {
            var attrs = stack?.Attributes;
            if (attrs == null) yield break;
            foreach (var kv in attrs)
            {
                foreach (var prefix in AttrPrefixes(c))
                {
                    if (!kv.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    if (c.IsChargeAttribute(kv.Key.Substring(prefix.Length))) { yield return kv.Key; break; }
                }
            }
        }

        private static string ShortKeyOf(string fullKey, ItemChargeConfig c)
        {
            if (fullKey == null) return null;
            foreach (var prefix in AttrPrefixes(c).OrderByDescending(p => p.Length))
                if (fullKey.StartsWith(prefix, StringComparison.Ordinal)) return fullKey.Substring(prefix.Length);
            return fullKey;
        }

        private static float Meta(ItemStack stack, string shortKey, string name, float fallback, ItemChargeConfig c)
        {
            foreach (var prefix in MetaPrefixes(c))
            {
                string key = prefix + shortKey + ":" + name;
                if (stack.Attributes.HasAttribute(key)) return stack.Attributes.GetFloat(key, fallback);
            }
            return fallback;
        }

        /// <summary>The full attribute key of the stack's first charge, or null.</summary>
        public static string FindChargeKey(ItemStack stack, ItemChargeConfig c) => ChargeKeys(stack, c).FirstOrDefault();
        public static string GetChargeShortKey(ItemStack stack, ItemChargeConfig c) => ShortKeyOf(FindChargeKey(stack, c), c);
        public static float GetChargeValue(ItemStack stack, ItemChargeConfig c)
        {
            string key = FindChargeKey(stack, c);
            return key == null ? 0f : stack.Attributes.GetFloat(key, 0f);
        }
        public static void SetChargeValue(ItemStack stack, float value, ItemChargeConfig c)
        {
            if (stack?.Attributes == null) return;
            string key = FindChargeKey(stack, c) ?? c.AttributePrefix + "charge";
            stack.Attributes.SetFloat(key, Math.Clamp(value, 0f, GetChargeMax(stack, c)));
        }
        public static float GetChargeMax(ItemStack stack, ItemChargeConfig c)
        {
            string sk = GetChargeShortKey(stack, c);
            return sk == null ? c.DefaultChargeMax : Meta(stack, sk, "max", c.DefaultChargeMax, c);
        }
        public static float GetChargePerUnit(ItemStack stack, ItemChargeConfig c)
        {
            string sk = GetChargeShortKey(stack, c);
            return sk == null ? c.DefaultChargePerUnit : Meta(stack, sk, "perunit", c.DefaultChargePerUnit, c);
        }
        /// <summary>Item code patterns that refill the charge (meta "materials").</summary>
        public static List<string> GetChargeMaterials(ItemStack stack, ItemChargeConfig c)
        {
            string sk = GetChargeShortKey(stack, c);
            if (sk == null) return new List<string>();
            foreach (var prefix in MetaPrefixes(c))
            {
                var arr = stack.Attributes.GetStringArray(prefix + sk + ":materials");
                if (arr != null) return arr.ToList();
            }
            return new List<string>();
        }
        public static bool HasChargeMaterials(ItemStack stack, ItemChargeConfig c) => GetChargeMaterials(stack, c).Count > 0;
        public static bool IsCharged(ItemStack stack, ItemChargeConfig c) => FindChargeKey(stack, c) != null && GetChargeValue(stack, c) > c.DepletedThreshold;
        public static string GetFirstChargeMaterialDisplayName(ItemStack stack, ItemChargeConfig c)
        {
            string first = GetChargeMaterials(stack, c).FirstOrDefault();
            return first == null ? null : c.MaterialDisplayNameResolver?.Invoke(first, stack) ?? first;
        }
        public static string GetChargeDisplayName(ItemStack stack, string shortKey, ItemChargeConfig c) => c.DisplayNameResolver?.Invoke(shortKey) ?? shortKey;
        public static string GetChargeUnit(string shortKey, ItemChargeConfig c) => c.UnitResolver?.Invoke(shortKey) ?? "";
        public static bool CanRechargeWith(ItemStack sink, ItemStack source, ItemChargeConfig c)
        {
            if (sink == null || source?.Collectible?.Code == null) return false;
            string code = source.Collectible.Code.ToString();
            return GetChargeMaterials(sink, c).Any(p => code.Contains(p, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>Fills the charge by whole units up to its max; gives the units used.</summary>
        public static bool TryRecharge(ItemStack sink, out int consumedQuantity, ItemChargeConfig c)
        {
            consumedQuantity = 0;
            if (FindChargeKey(sink, c) == null) return false;
            float value = GetChargeValue(sink, c), max = GetChargeMax(sink, c), per = GetChargePerUnit(sink, c);
            if (per <= 0 || value >= max) return false;
            consumedQuantity = (int)Math.Ceiling((max - value) / per);
            SetChargeValue(sink, value + consumedQuantity * per, c);
            return consumedQuantity > 0;
        }
        public static bool TryConsumeCharge(ItemStack stack, float amount, ItemChargeConfig c)
        {
            float value = GetChargeValue(stack, c);
            if (FindChargeKey(stack, c) == null || value < amount) return false;
            SetChargeValue(stack, value - amount, c);
            return true;
        }
        /// <summary>How strongly a charged attribute works: MinActive..MaxActive by charge up to FullChargeThreshold; false when empty.</summary>
        public static bool TryGetChargeGatingMultiplier(ItemStack stack, string attributeName, out float multiplier, ItemChargeConfig c)
        {
            multiplier = 1f;
            if (FindChargeKey(stack, c) == null) return false;
            float value = GetChargeValue(stack, c);
            if (value <= c.DepletedThreshold) { multiplier = 0f; return true; }
            float t = c.FullChargeThreshold <= 0 ? 1f : Math.Clamp(value / c.FullChargeThreshold, 0f, 1f);
            multiplier = c.MinActiveMultiplier + (c.MaxActiveMultiplier - c.MinActiveMultiplier) * t;
            return true;
        }
        public static List<string> GetTimeChargeKeys(ItemStack stack, ItemChargeConfig c)
            => ChargeKeys(stack, c).Where(k => c.IsTimeChargeAttribute(ShortKeyOf(k, c))).ToList();
        public static bool HasAnyTimeCharge(ItemStack stack, ItemChargeConfig c) => GetTimeChargeKeys(stack, c).Count > 0;
        /// <summary>Drains elapsed hours from every time charge; true when any changed.</summary>
        public static bool TryDrainTimeCharge(ItemStack stack, float elapsedHours, ItemChargeConfig c)
        {
            bool changed = false;
            foreach (var key in GetTimeChargeKeys(stack, c))
            {
                float v = stack.Attributes.GetFloat(key, 0f);
                if (v <= 0f) continue;
                stack.Attributes.SetFloat(key, Math.Max(0f, v - elapsedHours));
                changed = true;
            }
            return changed;
        }
    }
}
