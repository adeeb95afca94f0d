// Stand-in of the game's type Vintagestory.GameContent.InventoryQuern: the quern's inventory: input and output.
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
    /// Both slots here take any item; in the game, the second is an output slot nothing can be put
    /// into.
    /// </summary>
    public class InventoryQuern : InventoryGeneric
    {
        public InventoryQuern(string inventoryID, ICoreAPI api) : base(2, inventoryID, api) { }
    }
}
