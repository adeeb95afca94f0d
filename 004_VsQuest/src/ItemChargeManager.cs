/*
 * Wraps ArcanumLib's ItemCharge behind one fixed configuration so callers never pass a config
 * themselves. CreateCyterexConfig sets the current and legacy attribute and meta prefixes, the
 * charge defaults, and three resolvers for display names, units and material names. The config is
 * built once into a static field and reused by every forwarding member except the three
 * attribute-kind checks.
 */
using ArcanumLib.Items;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace VsQuest
{
    public static class ItemChargeManager
    {
        private static ItemChargeConfig CreateCyterexConfig()
        {
            // The numeric values are handed to ItemCharge as they stand, and ItemCharge decides
            // how they affect charging.
            return new ItemChargeConfig
            {
                AttributePrefix = "arcanumlib:attr:",
                LegacyAttributePrefixes = new List<string> { "brinevan:attr:", "" },
                MetaPrefix = "arcanumlib:",
                LegacyMetaPrefixes = new List<string> { "brinevan:" },
                DefaultChargeMax = 100f,
                DefaultChargePerUnit = 8f,
                FullChargeThreshold = 24f,
                MinActiveMultiplier = 0.4f,
                MaxActiveMultiplier = 1f,
                DepletedThreshold = 0.05f,
                DisplayNameResolver = shortKey => ItemAttributeUtils.GetDisplayName(shortKey),
                UnitResolver = shortKey =>
                {
                    // Only short keys ending in "chargehours" get a unit, the localized hours
                    // label; every other key gets an empty unit.
                    if (shortKey.EndsWith("chargehours")) return LocalizationUtils.GetSafe("brinevan:attr-unit-hours");
                    return "";
                },
                MaterialDisplayNameResolver = (pattern, stack) => ResolveMaterialDisplayName(pattern)
            };
        }

        private static string ResolveMaterialDisplayName(string pattern)
        {
            // Trailing hyphens are stripped for every key except the game item key, which keeps
            // the raw pattern. Example: "quartz-" tries brinevan:item-material-quartz, then
            // game:item-quartz-, game:item-ore-quartz, game:ore-quartz and game:quartz.
            string patternTrimmed = pattern.TrimEnd('-');

            string[] tryKeys =
            {
                "brinevan:item-material-" + patternTrimmed,
                "game:item-" + pattern,
                "game:item-ore-" + patternTrimmed,
                "game:ore-" + patternTrimmed,
                "game:" + patternTrimmed
            };

            foreach (var key in tryKeys)
            {
                // Lang.Get returns the key itself when no translation exists, so a result that
                // differs from the key is a hit, and the first hit in list order wins.
                string result = Vintagestory.API.Config.Lang.Get(key);
                if (result != key)
                {
                    // Prefer the parenthetical part of the display name if present
                    // e.g. "Ore (Quartz)" → "Quartz"
                    int lparen = result.IndexOf('(');
                    int rparen = result.LastIndexOf(')');
                    // The text between the first '(' and the last ')' is used; empty or blank
                    // parentheses fall back to the whole translation.
                    if (lparen >= 0 && rparen > lparen)
                    {
                        string inner = result.Substring(lparen + 1, rparen - lparen - 1).Trim();
                        if (!string.IsNullOrEmpty(inner)) return inner;
                    }
                    return result;
                }
            }

            // With no translation found, the raw pattern is shown, trailing hyphens included.
            return pattern;
        }

        private static readonly ItemChargeConfig CyterexConfig = CreateCyterexConfig();

        /// <summary>
        /// The three Is*Attribute checks use ItemCharge.DefaultConfig rather than CyterexConfig,
        /// unlike the other members below.
        /// </summary>
        public static bool IsChargeAttribute(string shortKey) => ItemCharge.DefaultConfig.IsChargeAttribute(shortKey);

        public static bool IsTimeChargeAttribute(string shortKey) => ItemCharge.DefaultConfig.IsTimeChargeAttribute(shortKey);

        public static bool IsUseChargeAttribute(string shortKey) => ItemCharge.DefaultConfig.IsUseChargeAttribute(shortKey);

        /// <summary>
        /// The remaining members forward to ItemCharge with CyterexConfig.
        /// </summary>
        public static string FindChargeKey(ItemStack stack) => ItemCharge.FindChargeKey(stack, CyterexConfig);

        public static string GetChargeShortKey(ItemStack stack) => ItemCharge.GetChargeShortKey(stack, CyterexConfig);

        public static float GetChargeValue(ItemStack stack) => ItemCharge.GetChargeValue(stack, CyterexConfig);

        public static void SetChargeValue(ItemStack stack, float value) => ItemCharge.SetChargeValue(stack, value, CyterexConfig);

        public static float GetChargeMax(ItemStack stack) => ItemCharge.GetChargeMax(stack, CyterexConfig);

        public static float GetChargePerUnit(ItemStack stack) => ItemCharge.GetChargePerUnit(stack, CyterexConfig);

        public static List<string> GetChargeMaterials(ItemStack stack) => ItemCharge.GetChargeMaterials(stack, CyterexConfig);

        public static bool HasChargeMaterials(ItemStack stack) => ItemCharge.HasChargeMaterials(stack, CyterexConfig);

        public static bool IsCharged(ItemStack stack) => ItemCharge.IsCharged(stack, CyterexConfig);

        public static string GetFirstChargeMaterialDisplayName(ItemStack stack) => ItemCharge.GetFirstChargeMaterialDisplayName(stack, CyterexConfig);

        public static string GetChargeDisplayName(ItemStack stack, string shortKey) => ItemCharge.GetChargeDisplayName(stack, shortKey, CyterexConfig);

        public static string GetChargeUnit(string shortKey) => ItemCharge.GetChargeUnit(shortKey, CyterexConfig);

        public static bool CanRechargeWith(ItemStack sinkStack, ItemStack sourceStack) => ItemCharge.CanRechargeWith(sinkStack, sourceStack, CyterexConfig);

        public static bool TryRecharge(ItemStack sinkStack, out int consumedQuantity) => ItemCharge.TryRecharge(sinkStack, out consumedQuantity, CyterexConfig);

        public static bool TryConsumeCharge(ItemStack stack, float amount) => ItemCharge.TryConsumeCharge(stack, amount, CyterexConfig);

        public static bool TryGetChargeGatingMultiplier(ItemStack stack, string attributeName, out float multiplier) =>
            ItemCharge.TryGetChargeGatingMultiplier(stack, attributeName, out multiplier, CyterexConfig);

        public static bool TryDrainTimeCharge(ItemStack stack, float elapsedHours) => ItemCharge.TryDrainTimeCharge(stack, elapsedHours, CyterexConfig);

        public static List<string> GetTimeChargeKeys(ItemStack stack) => ItemCharge.GetTimeChargeKeys(stack, CyterexConfig);

        public static bool HasAnyTimeCharge(ItemStack stack) => ItemCharge.HasAnyTimeCharge(stack, CyterexConfig);
    }
}
