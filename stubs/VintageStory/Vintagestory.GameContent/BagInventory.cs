// Stand-in of the game's type Vintagestory.GameContent.BagInventory: writes changed bag slots back into the bag stack.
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
    /// <summary>
    /// Without a stack in the bag slot, SaveSlotIntoBag neither stores the slot nor calls the save
    /// callback.
    /// </summary>
    public class BagInventory
    {
        readonly IHeldBag bag;
        readonly ItemSlot bagSlot;
        readonly Action onRequireSave;
        public BagInventory(IHeldBag bag, ItemSlot bagSlot, Action onRequireSave) { this.bag = bag; this.bagSlot = bagSlot; this.onRequireSave = onRequireSave; }
        public void SaveSlotIntoBag(ItemSlotBagContent slot)
        {
            if (bagSlot?.Itemstack == null) return;
            bag.Store(bagSlot.Itemstack, slot);
            onRequireSave?.Invoke();
        }
    }
}
