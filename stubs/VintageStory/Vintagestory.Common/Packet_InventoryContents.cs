// Stand-in of the game's type Vintagestory.Common.Packet_InventoryContents: the network form of an inventory's contents.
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
    public class Packet_InventoryContents
    {
        public string InventoryClass;
        public string InventoryId;
        public Packet_ItemStack[] ItemStacks = Array.Empty<Packet_ItemStack>();
        public int ItemstacksCount;
    }
}
