/*
 * An inventory slot for disenchanting that accepts only allowed item codes and can be frozen.
 * Locks are kept in a static set keyed by inventory id, ignoring case, and shared by all slots.
 * While an inventory is locked, its slots refuse both taking and clicking.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace VsQuest.Systems.Disenchant
{
    public class DisenchantSlot : ItemSlot
    {
        /// <summary>
        /// When null or empty, CanHold falls back to accepting any action item.
        /// </summary>
        public HashSet<string>? AllowedItemCodes { get; set; }

        public DisenchantSlot(InventoryBase inventory) : base(inventory)
        {
        }

        /// <summary>
        /// Static, so a lock stays until UnlockInventory is called with the same id, whichever slot
        /// instance set it.
        /// </summary>
        private static readonly HashSet<string> _lockedInventoryIds = new(System.StringComparer.OrdinalIgnoreCase);

        public static void LockInventory(string inventoryId)
        {
            if (string.IsNullOrWhiteSpace(inventoryId)) return;
            _lockedInventoryIds.Add(inventoryId);
        }

        public static void UnlockInventory(string inventoryId)
        {
            if (string.IsNullOrWhiteSpace(inventoryId)) return;
            _lockedInventoryIds.Remove(inventoryId);
        }

        /// <summary>
        /// A blank id, including an inventory without an id, is never locked.
        /// </summary>
        public static bool IsLocked(string inventoryId)
        {
            if (string.IsNullOrWhiteSpace(inventoryId)) return false;
            return _lockedInventoryIds.Contains(inventoryId);
        }

        public override bool CanHold(ItemSlot itemstackFromSourceSlot)
        {
            if (itemstackFromSourceSlot?.Itemstack?.Collectible?.Code == null) return false;
            string itemCode = itemstackFromSourceSlot.Itemstack.Collectible.Code.ToString();
            if (string.IsNullOrWhiteSpace(itemCode)) return false;
            if (AllowedItemCodes != null && AllowedItemCodes.Count > 0)
                return AllowedItemCodes.Contains(itemCode);
            return ItemAttributeUtils.IsActionItem(itemstackFromSourceSlot.Itemstack);
        }

        public override bool CanTake()
        {
            if (IsLocked(Inventory?.InventoryID)) return false;
            return base.CanTake();
        }

        /// <summary>
        /// Clicks with shift held are ignored, so shift-moves are refused as well as clicks on a
        /// locked inventory.
        /// </summary>
        public override void ActivateSlot(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            if (IsLocked(Inventory?.InventoryID)) return;
            if ((op.Modifiers & EnumModifierKey.SHIFT) != 0) return;
            base.ActivateSlot(sourceSlot, ref op);
        }
    }
}
