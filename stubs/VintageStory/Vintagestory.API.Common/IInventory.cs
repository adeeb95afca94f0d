// Stand-in of the game's type Vintagestory.API.Common.IInventory: an inventory.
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

namespace Vintagestory.API.Common
{
    public interface IInventory : IEnumerable<ItemSlot>
    {
        /// <summary>Raised with the slot id when a slot's content changed.</summary>
        event Action<int> SlotModified;
        string InventoryID { get; }
        string ClassName => InventoryID?.Split('-')[0];
        int Count { get; }
        ItemSlot this[int slotId] { get; set; }
        bool Empty { get; }
    }
}
