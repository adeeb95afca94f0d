// Stand-in of the game's type Vintagestory.Common.Packet_ItemStack: the network form of an item stack.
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
    public class Packet_ItemStack
    {
        public int ItemClass;
        public int ItemId;
        public int StackSize;
        public byte[] Attributes;
    }
}
