// Stand-in of the game's type Vintagestory.API.Common.ItemSlotBagContent: a slot of a bag's contents: the bag's index in its inventory and the slot's index in the bag.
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
    public class ItemSlotBagContent : ItemSlot
    {
        public int BagIndex;
        public int SlotIndex;
        public ItemSlotBagContent(InventoryBase inventory, int BagIndex, int SlotIndex, EnumItemStorageFlags storageType = EnumItemStorageFlags.General) : base(inventory) { this.BagIndex = BagIndex; this.SlotIndex = SlotIndex; }
        public ItemSlotBagContent(InventoryBase inventory) : base(inventory) { }
    }
}
