// Stand-in of the game's type Vintagestory.Common.InventoryPlayerCreative: the creative inventory of a player.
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

namespace Vintagestory.Common
{
    /// <summary>
    /// Has no slots: Count is 0, indexing gives null; writes, loads and saves do nothing.
    /// </summary>
    public class InventoryPlayerCreative : InventoryBasePlayer
    {
        public InventoryPlayerCreative(string inventoryID, ICoreAPI api) : base(inventoryID, api) { }
        public override int Count => 0;
        public override ItemSlot this[int slotId] { get => null; set { } }
        public override void FromTreeAttributes(ITreeAttribute tree) { }
        public override void ToTreeAttributes(ITreeAttribute tree) { }
    }
}
