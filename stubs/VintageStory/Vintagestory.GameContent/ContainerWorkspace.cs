// Stand-in of the game's type Vintagestory.GameContent.ContainerWorkspace: the opened contents of a bag attached to an entity: a wrapper inventory over the bag's slots.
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

namespace Vintagestory.GameContent
{
    public class ContainerWorkspace
    {
        readonly CollectibleBehaviorHeldBag bag;
        readonly Action onRequireSave;
        public InventoryGeneric WrapperInv;
        public BagInventory BagInventory;
        public ContainerWorkspace(CollectibleBehaviorHeldBag bag, Action onRequireSave) { this.bag = bag; this.onRequireSave = onRequireSave; }
        /// <summary>Loads the bag in the slot into the wrapper inventory; false when the slot holds no bag.</summary>
        public bool TryLoadInv(ItemSlot bagSlot, int slotIndex, Entity entity)
        {
            var stack = bagSlot?.Itemstack;
            if (stack == null) return false;
            var slots = bag.GetOrCreateSlots(stack, null, slotIndex, entity.World);
            WrapperInv = new InventoryGeneric(slots.Count, "mountedbaginv-" + slotIndex + "-" + entity.EntityId, entity.Api);
            for (int i = 0; i < slots.Count; i++) WrapperInv[i].Itemstack = slots[i].Itemstack;
            BagInventory = new BagInventory(bag, bagSlot, onRequireSave);
            return true;
        }
    }
}
