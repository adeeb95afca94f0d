using System;
using VsQuest.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using System.Collections.Generic;

namespace VsQuest.Gui.Reroll
{
    /// <summary>
    /// Resolves which reroll group an ItemStack belongs to, checking:
    /// 1. The itemstack's "brinevan:rerollGroup" attribute (direct)
    /// 2. The itemstack's "brinevan:actionitemid" attribute, then
    ///    via the static ActionItemToGroup mapping.
    /// </summary>
    public static class RerollSlotResolver
    {
        /// <summary>
        /// Static registry mapping actionitemids to their reroll group.
        /// Key = actionitemid, Value = group name.
        /// </summary>
        public static readonly Dictionary<string, string> ActionItemToGroup =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolve the reroll group from an ItemStack.
        /// Returns null if no group could be determined.
        /// </summary>
        public static string? ResolveGroup(ItemStack? stack)
        {
            // A direct rerollGroup attribute wins over the actionitemid mapping.
            if (stack?.Attributes == null) return null;

            // 1. Direct attribute
            var directGroup = stack.Attributes.GetString("brinevan:rerollGroup", null);
            if (!string.IsNullOrWhiteSpace(directGroup))
                return directGroup;

            // 2. Through actionitemid
            var actionItemId = stack.Attributes.GetString("brinevan:actionitemid", null);
            if (string.IsNullOrWhiteSpace(actionItemId))
                return null;

            // Returns null when the id has no registered mapping, which slots treat as not
            // rerollable.
            ActionItemToGroup.TryGetValue(actionItemId, out var group);
            return group;
        }
    }

    /// <summary>
    /// A slot that only accepts items belonging to a reroll group.
    /// While the target slot is occupied, only items of the same group may be placed here.
    /// Disabled while the modal is locked into processing state.
    /// </summary>
    public class RerollSourceSlot : ItemSlot
    {
        /// <summary>
        /// Assumes slot 0 is this source slot and slot 1 is the target slot.
        /// </summary>
        public RerollSourceSlot(InventoryBase inventory) : base(inventory) { }

        public override bool CanHold(ItemSlot itemstackFromSourceSlot)
        {
            if (itemstackFromSourceSlot?.Itemstack == null)
                return false;

            var group = RerollSlotResolver.ResolveGroup(itemstackFromSourceSlot.Itemstack);
            if (string.IsNullOrWhiteSpace(group))
                return false;

            // If target slot is empty, accept anything with a valid group
            var sourceSlot = Inventory?[1];
            if (sourceSlot?.Itemstack == null)
                return true;

            // Target is occupied - only accept same group
            var occupiedGroup = RerollSlotResolver.ResolveGroup(sourceSlot.Itemstack);
            // Group names compare case-insensitively, matching the resolver dictionary.
            return string.Equals(group, occupiedGroup, StringComparison.OrdinalIgnoreCase);
        }

        public override bool CanTake()
        {
            // While an inventory is locked for processing, nothing can be taken out and clicks are
            // ignored.
            if (RerollState.IsLocked(Inventory?.InventoryID))
                return false;
            return base.CanTake();
        }

        public override void ActivateSlot(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            if (RerollState.IsLocked(Inventory?.InventoryID)) return;
            // Ignore ctrl-clicks
            if ((op.Modifiers & EnumModifierBit.Ctrl) != 0) return;
            base.ActivateSlot(sourceSlot, ref op);
        }

        public override void OnItemSlotModified(ItemStack stack)
        {
            base.OnItemSlotModified(stack);
            // Every slot change raises SlotModified so the dialog can re-check its action button.
            RerollState.NotifySlotModified();
        }
    }

    /// <summary>
    /// A slot that only accepts items from the same group as the source slot.
    /// Once the source is occupied, only items of that group may be placed here.
    /// </summary>
    public class RerollTargetSlot : ItemSlot
    {
        public RerollTargetSlot(InventoryBase inventory) : base(inventory) { }

        public override bool CanHold(ItemSlot itemstackFromSourceSlot)
        {
            if (itemstackFromSourceSlot?.Itemstack == null)
                return false;

            var group = RerollSlotResolver.ResolveGroup(itemstackFromSourceSlot.Itemstack);
            if (string.IsNullOrWhiteSpace(group))
                return false;

            // If source slot is empty, accept anything with a valid group
            var sourceSlot = Inventory?[0];
            if (sourceSlot?.Itemstack == null)
                return true;

            // Source is occupied - only accept same group
            var sourceGroup = RerollSlotResolver.ResolveGroup(sourceSlot.Itemstack);
            return string.Equals(group, sourceGroup, StringComparison.OrdinalIgnoreCase);
        }

        public override bool CanTake()
        {
            if (RerollState.IsLocked(Inventory?.InventoryID))
                return false;
            return base.CanTake();
        }

        public override void ActivateSlot(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            if (RerollState.IsLocked(Inventory?.InventoryID)) return;
            if ((op.Modifiers & EnumModifierBit.Ctrl) != 0) return;
            base.ActivateSlot(sourceSlot, ref op);
        }

        public override void OnItemSlotModified(ItemStack stack)
        {
            base.OnItemSlotModified(stack);
            RerollState.NotifySlotModified();
        }
    }

    /// <summary>
    /// Simple event for notifying the dialog that slots changed
    /// so it can enable/disable the action button.
    /// </summary>
    public static class RerollState
    {
        public static event Action? SlotModified;

        // Track which inventories are locked (processing state)
        private static readonly HashSet<string> _lockedInventoryIds =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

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

        public static bool IsLocked(string? inventoryId)
        {
            // A null or blank id is never treated as locked.
            if (string.IsNullOrWhiteSpace(inventoryId)) return false;
            return _lockedInventoryIds.Contains(inventoryId);
        }

        public static void NotifySlotModified()
        {
            // Listener exceptions are swallowed so a failing handler cannot break the slot update
            // that raised the event.
            try { SlotModified?.Invoke(); }
            catch (Exception ex) { QuestLog.Swallow(ex, "quests/quest-events", "[RerollState]"); }
        }
    }
}
