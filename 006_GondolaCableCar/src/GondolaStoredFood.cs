/*
 * On the server, once at least ten seconds of tick time have built up, walks an entity's
 * inventory, opens each non-empty held bag and advances perishable transitions for every stack
 * inside. Slots with transition states are written back into the bag, and the supplied save
 * callback runs once if any stack changed. Ticks do nothing on the client or without an inventory,
 * and while the entity is interaction-locked the timer keeps growing, so the update runs on the
 * first unlocked tick.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>Preserves the vanilla perishable transition exposure without a block entity.</summary>
internal sealed class GondolaStoredFood
{
   private float elapsed;

   internal void Tick(float dt, Entity entity, InventoryBase? inventory, Action save)
   {
      if (entity.Api?.Side != EnumAppSide.Server || inventory is null) return;
      elapsed += dt;
      if (elapsed < 10 || VirtualTransportInteractionLocks.IsLocked(entity)) return;
      elapsed = 0;
      for (int slot = 0; slot < inventory.Count; slot++)
      {
         var contents = inventory[slot];
         if (contents.Itemstack?.Collectible.GetCollectibleInterface<IHeldBag>() is not CollectibleBehaviorHeldBag bag
             || bag.IsEmpty(contents.Itemstack))
            continue;
         var workspace = bag.getOrCreateContainerWorkspace(slot, entity, save);
         // A workspace without a wrapper inventory is loaded first, and a failed load skips that
         // bag.
         if (workspace.WrapperInv is null && !workspace.TryLoadInv(contents, slot, entity)) continue;
         if (workspace.WrapperInv is { } wrapper)
            UpdateSlots(entity.World, wrapper, workspace.BagInventory, save);
      }
   }

   internal static void UpdateSlots(IWorldAccessor world, InventoryBase contents, BagInventory bag, Action save)
   {
      bool saved = false;
      foreach (var slot in contents)
      {
         if (slot.Empty) continue;
         var before = slot.Itemstack!;
         var code = before.Collectible.Code;
         int quantity = before.StackSize;
         var states = before.Collectible.UpdateAndGetTransitionStates(world, slot);
         // Compares against the code and size captured before the update to detect a stack that
         // was emptied, swapped for another item or resized.
         bool changed = slot.Empty || slot.Itemstack.Collectible.Code != code || slot.StackSize != quantity;
         if (states is null && !changed) continue;
         // A slot with transition states is saved into the bag even when unchanged, but only
         // changed slots are marked dirty and count toward the final save.
         bag.SaveSlotIntoBag((ItemSlotBagContent)slot);
         if (changed) slot.MarkDirty();
         saved |= changed;
      }
      if (saved) save();
   }
}
