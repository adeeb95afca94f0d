// Stand-in of the game's type Vintagestory.GameContent.BlockBehaviorHorizontalOrientable: places the block's variant that faces the player horizontally.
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
    /// The variantCode property can rename the facing group. Placement puts down the block for the
    /// player's suggested facing and fails when that block is missing or refuses the spot.
    /// </summary>
    public class BlockBehaviorHorizontalOrientable : BlockBehavior
    {
        /// <summary>The variant group that holds the facing.</summary>
        public string variantCode = "horizontalorientation";
        public BlockBehaviorHorizontalOrientable(Block block) : base(block) { }
        public override void Initialize(JsonObject properties)
        {
            base.Initialize(properties);
            variantCode = properties["variantCode"].AsString(variantCode);
        }
        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode)
        {
            handling = EnumHandling.PreventDefault;
            BlockFacing facing = Block.SuggestedHVOrientation(byPlayer, blockSel)[0];
            Block oriented = world.BlockAccessor.GetBlock(block.CodeWithVariant(variantCode, facing.Code));
            if (oriented == null || !oriented.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
            return oriented.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        }
    }
}
