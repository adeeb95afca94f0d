// Stand-in of the game's type Vintagestory.API.Common.IBlockEntityContainer: a block entity that holds an inventory.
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
    public interface IBlockEntityContainer
    {
        IInventory Inventory => null;
        string InventoryClassName => null;
        void DropContents(Vec3d atPos) { }
        void CheckInventoryClearedMidTick() { }
    }
}
