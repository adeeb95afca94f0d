/*
 * Strips empty bag contents and chest labels from container stacks so that they stack with plain
 * ones when picked up or detached. BeforeDetach saves a stack's backpack tree and label, clears
 * them, and returns a disposable. Disposing it puts them back if the same stack instance is still
 * in its slot. Otherwise, on the server, it merges the held copy into matching stacks the player
 * already has.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace GondolaCableCar
{
    internal static class EmptyContainerReturn
    {
        /// <summary>
        /// Removes the backpack tree and returns true only for a native bag whose tree holds a
        /// single entry, a slots tree in which every entry is an item stack attribute with a null
        /// value or a size of zero or less. An empty slots tree also qualifies. Any other entry, or
        /// a filled slot, leaves the stack unchanged and returns false.
        /// </summary>
        internal static bool Normalize(ItemStack stack)
        {
            if (LargeContainerFurniture.NativeBag(stack.Collectible.GetCollectibleInterface<IHeldBag>()) &&
                stack.Attributes.GetTreeAttribute("backpack") is {Count: 1} attrs &&
                attrs.GetTreeAttribute("slots") is { } slots &&
                !slots.Any(p => p.Value is not ItemstackAttribute a || a.value?.StackSize > 0))
            {
                stack.Attributes.RemoveAttribute("backpack");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works on a clone, so the caller's stack keeps its attributes.
        /// </summary>
        internal static ItemStack ForPickup(ItemStack stack)
        {
            var result = stack.Clone();
            Normalize(result);
            if (LargeLabeledChest.IsChest(result.Block)) result.Attributes.RemoveAttribute("gccChestLabel");
            return result;
        }

        /// <summary>
        /// Keeps slots that are empty or, when a code is given, hold that code. Ordering by Empty
        /// puts occupied slots first, so merges fill existing stacks before free ones.
        /// </summary>
        internal static IEnumerable<ItemSlot> PickupTargets(IPlayer player, string? code = null)
        {
            return SmallSpoolPayment.PlayerSlots(player)
                .Where(s => s.Empty || code == null || s.Itemstack?.Collectible.Code.ToString() == code)
                .OrderBy(s => s.Empty);
        }

        /// <summary>
        /// Runs only on the server, and only if the held stack still has the expected class and
        /// code.
        /// </summary>
        internal static void MergeHeld(IPlayer player, ItemStack expected)
        {
            var held = player.InventoryManager.ActiveHotbarSlot;
            if (player.Entity.World.Side != EnumAppSide.Server ||
                held?.Itemstack is not { } state ||
                state.Class != expected.Class ||
                !state.Collectible.Code.Equals(expected.Collectible.Code))
                return;

            foreach (var target in PickupTargets(player, expected.Collectible.Code.ToString()))
            {
                // Stops once everything held has been moved.
                if (held.Empty) return;
                // Skips empty slots and the held slot itself, so items are merged into existing
                // stacks but never moved to a free slot.
                if (!target.Empty && !ReferenceEquals(held, target) && target.CanTakeFrom(held, EnumMergePriority.DirectMerge))
                    held.TryPutInto(player.Entity.World, target, held.StackSize);
            }
        }

        /// <summary>
        /// Returns null and changes nothing unless the stack is a native held bag that reports
        /// empty while its workspace inventory for this cabin index has a non-empty slot.
        /// </summary>
        internal static IDisposable? BeforeDetach(
            ItemSlot slot, Entity cabin, int index, IPlayer player)
        {
            if (player == null || slot?.Itemstack is not { } original) return null;
            if (original.Collectible.GetCollectibleInterface<IHeldBag>()
                is not CollectibleBehaviorHeldBag bag ||
                !LargeContainerFurniture.NativeBag(bag) || !bag.IsEmpty(original) ||
                bag.getContainerWorkspace(index, cabin)?.WrapperInv?.FirstNonEmptySlot == null)
                return null;

            // Captured before Normalize and the label removal alter the stack, so that Dispose can
            // restore them.
            var originalTree = original.Attributes.GetTreeAttribute("backpack");
            var originalLabel = LargeLabeledChest.IsChest(original.Block)
                ? original.Attributes["gccChestLabel"] : null;
            Normalize(original);
            if (originalLabel != null) original.Attributes.RemoveAttribute("gccChestLabel");
            // The clone is taken after stripping, and MergeHeld later matches the held stack
            // against it.
            return new RestoreIfRetained(slot, original, originalTree, originalLabel, player, original.Clone());
        }

        private sealed class RestoreIfRetained : IDisposable
        {
            private readonly ItemSlot slot;
            private readonly ItemStack original;
            private readonly ITreeAttribute? bag;
            private readonly IAttribute? label;
            private readonly IPlayer player;
            private readonly ItemStack expected;

            public RestoreIfRetained(
                ItemSlot slot, ItemStack original, ITreeAttribute? bag,
                IAttribute? label, IPlayer player, ItemStack expected)
            { this.slot = slot; this.original = original; this.bag = bag; this.label = label; this.player = player; this.expected = expected; }

            public void Dispose()
            {
                // If the same instance is still in the slot with items, the stack was not taken,
                // so its bag tree and label are put back.
                if (ReferenceEquals(slot.Itemstack, original) && original.StackSize > 0)
                {
                    if (bag != null) original.Attributes["backpack"] = bag;
                    if (label != null) original.Attributes["gccChestLabel"] = label;
                    return;
                }

                // Merge failures are logged rather than thrown, because the container has already
                // been collected.
                try { MergeHeld(player, expected); }
                catch (Exception ex) { player.Entity.Api.Logger.Warning("[GondolaCableCar] Container collected, but inventory consolidation failed: {0}", ex); }
            }
        }
    }
}
