// Stand-in of the game's type Vintagestory.API.Common.BlockBehavior: a behaviour attached to a block.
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
    public abstract class BlockBehavior : CollectibleBehavior
    {
        public Block block;
        protected BlockBehavior(Block block) : base(block) { this.block = block; }
        /// <summary>
        /// These defaults leave handling as the caller passed it, unlike the game's BlockBehavior,
        /// which sets it to PassThrough before returning.
        /// </summary>
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref float dropChanceMultiplier, ref EnumHandling handling) => null;
        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) => null;
        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode) => false;
    }
}
