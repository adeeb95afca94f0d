// Stand-in of the game's type Vintagestory.GameContent.BlockEntityCrate: the crate block entity.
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
    public class BlockEntityCrate : BlockEntityContainer
    {
        InventoryGeneric inventory;
        BlockCrate ownBlock;
        string type = "wood-aged";
        int quantitySlots = 16;
        public override InventoryBase Inventory => inventory ??= new InventoryGeneric(quantitySlots, "crate-0", null);
        public override string InventoryClassName => "crate";
    }
}
