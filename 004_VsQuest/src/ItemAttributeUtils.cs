/*
 * Moves the framework's item data between ActionItem definitions and an ItemStack's attribute
 * tree. ApplyActionItemAttributes writes the id, the equip and ground-storage markers, and every
 * definition attribute under the prefixed key. The Is* checks and GetAttributeFloat read these
 * back, and the float read falls back to the collectible's type attributes. The remaining helpers
 * resolve item codes to items or blocks and keep a transmogged stack's base collectible and repair
 * code fixed.
 */
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VsQuest.Constants;

namespace VsQuest
{
    /// <summary>Reads and writes the framework's attributes on item stacks ("brinevan:attr:&lt;key&gt;" and markers).</summary>
    public static class ItemAttributeUtils
    {
        public const string ActionItemIdKey = "brinevan:actionitemid";
        public const string BlockEquipKey = "brinevan:blockequip";
        public const string BlockGroundStorageKey = "brinevan:blockgroundstorage";
        public const string BrokenKey = "brinevan:broken";
        public const string QualityBonusPercentKey = "brinevan:qualityBonusPercent";

        /// <summary>Bakes the action item's id, markers and attributes onto the stack.</summary>
        public static void ApplyActionItemAttributes(ItemStack stack, ActionItem actionItem)
        {
            if (stack?.Attributes == null || actionItem == null) return;
            var attrs = stack.Attributes;
            attrs.SetString(ActionItemIdKey, actionItem.id);
            // The markers are only ever set to true here; a false flag writes nothing, so a marker
            // already on the stack stays.
            if (actionItem.blockEquip) attrs.SetBool(BlockEquipKey, true);
            if (actionItem.blockGroundStorage) attrs.SetBool(BlockGroundStorageKey, true);
            if (actionItem.attributes == null) return;
            // The reroll window reads an item's reroll group under its own key.
            if (actionItem.attributes.TryGetValue("rerollGroup", out var rerollGroup)) attrs.SetString("brinevan:rerollGroup", rerollGroup?.ToString());
            // Every attribute, the reroll group included, is also written under
            // AttributeKeys.AttrPrefix plus its name, which is where GetAttributeFloat looks
            // first.
            foreach (var kv in actionItem.attributes)
            {
                if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null) continue;
                string key = AttributeKeys.AttrPrefix + kv.Key;
                switch (kv.Value.Type)
                {
                    // Integer and float values are both stored as float, so an integer 3 comes
                    // back as 3f; booleans stay booleans.
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        attrs.SetFloat(key, kv.Value.Value<float>());
                        break;
                    case JTokenType.Boolean:
                        attrs.SetBool(key, kv.Value.Value<bool>());
                        break;
                    default:
                        // Strings, objects and arrays are stored as the token's ToString text; for
                        // an object or array that is its JSON text.
                        attrs.SetString(key, kv.Value.ToString());
                        break;
                }
            }
        }

        public static bool IsActionItem(ItemStack stack)
        {
            return !string.IsNullOrWhiteSpace(stack?.Attributes?.GetString(ActionItemIdKey, null));
        }

        public static bool IsActionItemBlockedEquip(ItemStack stack)
        {
            // IsActionItem already rules out a null stack or null attributes, so the GetBool after
            // && never sees null.
            return IsActionItem(stack) && stack.Attributes.GetBool(BlockEquipKey, false);
        }

        public static bool IsActionItemBlockedGroundStorage(ItemStack stack)
        {
            return IsActionItem(stack) && stack.Attributes.GetBool(BlockGroundStorageKey, false);
        }

        public static bool IsBroken(ItemStack stack)
        {
            return stack?.Attributes?.GetBool(BrokenKey, false) == true;
        }

        /// <summary>The stack's "brinevan:attr:&lt;key&gt;", else the item type's attribute &lt;key&gt;, else the default.</summary>
        public static float GetAttributeFloat(ItemStack stack, string key, float defaultValue)
        {
            if (stack == null || string.IsNullOrWhiteSpace(key)) return defaultValue;
            string full = AttributeKeys.AttrPrefix + key;
            // A value on the stack wins over the item type's value, even when it equals the
            // default. The type attribute is read under the bare key, without the prefix.
            if (stack.Attributes != null && stack.Attributes.HasAttribute(full)) return stack.Attributes.GetFloat(full, defaultValue);
            var typeAttr = stack.Collectible?.Attributes?[key];
            return typeAttr != null && typeAttr.Exists ? typeAttr.AsFloat(defaultValue) : defaultValue;
        }

        /// <summary>GetAttributeFloat raised by the stack's quality bonus percent.</summary>
        public static float GetAttributeFloatScaled(ItemStack stack, string key, float defaultValue)
        {
            float value = GetAttributeFloat(stack, key, defaultValue);
            float bonusPct = stack?.Attributes?.GetFloat(QualityBonusPercentKey, 0f) ?? 0f;
            // Example: a value of 10 with a quality bonus of 25 gives 10 × 1.25 = 12.5. A missing,
            // zero or negative bonus leaves the value as read.
            return bonusPct > 0f ? value * (1f + bonusPct / 100f) : value;
        }

        /// <summary>Display name of an attribute's short key, from "brinevan:attr-&lt;key&gt;".</summary>
        public static string GetDisplayName(string shortKey)
        {
            return LocalizationUtils.GetSafeMatching("brinevan:attr-" + shortKey, shortKey);
        }

        public static bool TryGetHeldItemCode(ICoreClientAPI capi, out string code, out int stackSize)
        {
            code = null;
            stackSize = 0;
            // Reads the stack in the player's active hotbar slot. Any missing link in this chain
            // returns false with code null and size 0.
            var stack = capi?.World?.Player?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
            if (stack?.Collectible?.Code == null) return false;
            code = stack.Collectible.Code.ToString();
            stackSize = stack.StackSize;
            return true;
        }

        public const string TransmogBaseKey = "brinevan:transmogBase";
        public const string RepairItemCodeKey = "brinevan:repairItemCode";

        /// <summary>A stack carrying a transmog base code gets that collectible back (its look is only the transmog attribute); true if changed.</summary>
        public static bool TryRestoreBaseCollectible(IWorldAccessor world, ItemStack stack)
        {
            string baseCode = stack?.Attributes?.GetString(TransmogBaseKey, null);
            // Nothing changes when the world or the base code is missing, or when the stack
            // already is that collectible.
            if (world == null || string.IsNullOrWhiteSpace(baseCode) || stack.Collectible?.Code?.ToString() == baseCode) return false;
            var loc = new AssetLocation(baseCode);
            CollectibleObject baseObj = (CollectibleObject)world.GetItem(loc) ?? world.GetBlock(loc);
            if (baseObj == null) return false;
            stack.Collectible = baseObj;
            // Id is set together with Collectible so the stack's numeric id matches its new
            // collectible.
            stack.Id = baseObj.Id;
            return true;
        }

        /// <summary>Keeps the code of the item the stack is repaired as (its own, the first time), so a changed look does not change it.</summary>
        public static bool TryPersistRepairItemCode(ItemStack stack)
        {
            if (stack?.Attributes == null || stack.Collectible?.Code == null) return false;
            // The first stored code is kept: a later call, even after the collectible has changed,
            // returns false and writes nothing.
            if (!string.IsNullOrWhiteSpace(stack.Attributes.GetString(RepairItemCodeKey, null))) return false;
            stack.Attributes.SetString(RepairItemCodeKey, stack.Collectible.Code.ToString());
            return true;
        }

        public static bool TryResolveCollectible(ICoreAPI api, string code, out CollectibleObject collectible)
        {
            collectible = null;
            if (api?.World == null || string.IsNullOrWhiteSpace(code)) return false;
            var loc = new AssetLocation(code);
            // The code is tried as an item first and as a block only if no item has it. A missing
            // world, a blank code or an unknown code returns false.
            collectible = (CollectibleObject)api.World.GetItem(loc) ?? api.World.GetBlock(loc);
            return collectible != null;
        }
    }
}
