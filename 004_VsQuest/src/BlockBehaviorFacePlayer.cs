/*
 * Placement behaviour that puts down the horizontal variant facing the player. TryPlaceBlock takes
 * over placement completely: it picks the variant whose side is opposite the suggested
 * orientation, checks it can go there, and places it.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest {
    public class BlockBehaviorFacePlayer : BlockBehaviorHorizontalOrientable, ILookAwarePlacement
    {
        public BlockBehaviorFacePlayer(Block block) : base(block)
        {
        }

        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode)
        {
            // Set before any check, so even a failed placement does not fall back to the default
            // behaviour.
            handling = EnumHandling.PreventDefault;

            Block block = GetLookAwareBlockVariant(byPlayer, itemstack, blockSel);

            if (!block.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode))
            {
                return false;
            }

            block.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
            return true;
        }

        public Block GetLookAwareBlockVariant(IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel)
        {
            // The first suggested orientation points away from the player; the code of its
            // opposite is used so the block faces them.
            BlockFacing facing = Block.SuggestedHVOrientation(byPlayer, blockSel)[0];

            AssetLocation loc = block.CodeWithVariant(variantCode, facing.Opposite.Code);

            // Throws when the block has no variant for that side instead of returning null.
            return byPlayer.Entity.World.BlockAccessor.GetBlock(loc) ?? throw new NullReferenceException($"Unable to find a rotated block with code {loc}");
        }
    }
}
