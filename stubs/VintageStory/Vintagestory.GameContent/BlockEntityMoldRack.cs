// Stand-in of the game's type Vintagestory.GameContent.BlockEntityMoldRack: the mold rack block entity.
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
    public class BlockEntityMoldRack : BlockEntity
    {
        /// <summary>The rack's own block.</summary>
        Block block;
        public InventoryGeneric Inventory { get; } = new InventoryGeneric(5, "moldrack-0", null);
    }
}
