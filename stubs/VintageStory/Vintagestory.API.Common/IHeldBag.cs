// Stand-in of the game's type Vintagestory.API.Common.IHeldBag: a collectible that is a bag: its contents live in the stack's "backpack" attributes.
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

namespace Vintagestory.API.Common
{
    public interface IHeldBag
    {
        int GetQuantitySlots(ItemStack bagstack);
        ItemStack[] GetContents(ItemStack bagstack, IWorldAccessor world);
        bool IsEmpty(ItemStack bagstack);
        void Clear(ItemStack backPackStack);
        void Store(ItemStack bagstack, ItemSlotBagContent slot);
        List<ItemSlotBagContent> GetOrCreateSlots(ItemStack bagstack, InventoryBase parentinv, int bagIndex, IWorldAccessor world);
    }
}
