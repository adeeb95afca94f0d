// Stand-in of the game's type Vintagestory.GameContent.BlockEntityFirepit: the firepit block entity; the stand-in keeps its inventory and burn state.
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
    public class BlockEntityFirepit : BlockEntityOpenableContainer
    {
        internal InventorySmelting inventory = new InventorySmelting(null, null);
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "stove";
        public ItemSlot fuelSlot => inventory[0];
        public ItemSlot inputSlot => inventory[1];
        public ItemSlot outputSlot => inventory[2];
    }
}
