/*
 * Finds the highest protection tier among the items in a player's character inventory. Items that
 * report as armor through IWearableStatsSupplier use its protection modifiers. Any other item
 * falls back to the protectionModifiers.protectionTier attribute. The method returns 0 when there
 * is no entity or inventory, or when no item carries a tier. For example, worn items of tier 2 and
 * tier 3 give 3.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Combat.Challenges
{
    public static class EncounterArmorTierUtils
    {
        public static int GetMaxArmorTier(IServerPlayer player)
        {
            if (player?.Entity == null) return 0;

            var inventory = player.InventoryManager?.GetOwnInventory("character");
            if (inventory == null) return 0;

            int maxTier = 0;
            foreach (ItemSlot slot in inventory)
            {
                // Empty slots, and slots whose stack has no collectible, add nothing to the
                // result.
                if (slot?.Itemstack?.Collectible == null || slot.Empty) continue;

                var wearable = slot.Itemstack.Collectible.GetCollectibleInterface<IWearableStatsSupplier>();
                if (wearable != null && wearable.IsArmorType(slot))
                {
                    var modifiers = wearable.GetProtectionModifiers(slot);
                    // Modifiers that are null are ignored, so that armor piece adds nothing.
                    if (modifiers != null && modifiers.ProtectionTier > maxTier)
                        maxTier = modifiers.ProtectionTier;
                }
                else
                {
                    var attributes = slot.Itemstack.Collectible.Attributes;
                    if (attributes != null)
                    {
                        // A missing attribute path counts as tier 0.
                        int tier = attributes["protectionModifiers"]?["protectionTier"].AsInt(0) ?? 0;
                        if (tier > maxTier) maxTier = tier;
                    }
                }
            }
            return maxTier;
        }
    }
}
