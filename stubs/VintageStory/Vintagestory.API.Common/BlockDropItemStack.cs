// Stand-in of the game's type Vintagestory.API.Common.BlockDropItemStack: an item stack that a block drops.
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
    public class BlockDropItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public ItemStack ResolvedItemstack;
        public string DropModbyStat;
        public bool LastDrop;
        /// <summary>The stack this drop gives (the stand-in drops its whole resolved stack).</summary>
        public ItemStack GetNextItemStack(float dropQuantityMultiplier = 1f) => ResolvedItemstack?.Clone();
        public BlockDropItemStack() { }
        public BlockDropItemStack(ItemStack stack) { Type = stack.Class; Code = stack.Collectible?.Code; ResolvedItemstack = stack; }
        public BlockDropItemStack Clone() => new BlockDropItemStack { Type = Type, Code = Code?.Clone(), ResolvedItemstack = ResolvedItemstack?.Clone(), DropModbyStat = DropModbyStat, LastDrop = LastDrop };
    }
}
