/*
 * Finds and updates the charge count of a second-chance item. The lookup walks the player's
 * inventories in their ordered sequence and takes the first stack that carries the charges
 * attribute; the getter, setter and sound helper then work on that stack and player.
 */
using System;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// The second-chance charm: an item that carries the float attribute "secondchancecharges".
    /// The first such item in the player's inventories (character slots first) holds the charges.
    /// </summary>
    public static class SecondChanceHelper
    {
        public const string ChargesAttr = "secondchancecharges";
        private const string ProcSound = "game:sounds/effect/latch";

        /// <summary>
        /// Returns true on the first slot whose stack has the attribute at all, even one with zero
        /// charges; returns false when the player, its inventory manager or its inventory list is
        /// null.
        /// </summary>
        public static bool TryGetSecondChanceSlot(EntityPlayer player, out ItemSlot slot)
        {
            slot = null;
            var inv = player?.Player?.InventoryManager;
            if (inv?.Inventories == null) return false;
            foreach (var inventory in inv.InventoriesOrdered)
            {
                if (inventory == null) continue;
                foreach (var s in inventory)
                {
                    if (s?.Itemstack?.Attributes?.HasAttribute(ChargesAttr) == true)
                    {
                        slot = s;
                        return true;
                    }
                }
            }
            return false;
        }

        public static float GetSecondChanceCharges(ItemStack stack)
            => stack?.Attributes?.GetFloat(ChargesAttr, 0f) ?? 0f;

        public static void SetSecondChanceCharges(ItemStack stack, float charges, EntityPlayer player)
        {
            if (stack?.Attributes == null) return;
            // Negative values are stored as 0, so subtracting past empty (e.g. 1 - 2) leaves 0
            // charges.
            stack.Attributes.SetFloat(ChargesAttr, Math.Max(0f, charges));
        }

        public static void TryPlaySecondChanceSound(EntityPlayer player)
        {
            if (player?.World == null) return;
            player.World.PlaySoundAt(new AssetLocation(ProcSound), player, null, true, 16f, 1f);
        }
    }
}
