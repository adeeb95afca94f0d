/*
 * Implements a pickaxe whose stack attributes scale its durability and mining speed, and which
 * breaks a second, nearby block after each server-side break. GetMaxDurability multiplies the base
 * value by a factor chosen from the "brinevan:qualityId" attribute. GetMiningSpeed adds a speed-up
 * that grows with the stored bonus percent. OnBlockBrokenWith gets the extra position from
 * GetSecondPos, then TryBreakSecond checks it and breaks it at the cost of one more durability
 * point.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    /// <summary>
    /// 高镐：品质影响耐久上限与采集速度（加速百分比按品质换算）。
    /// 双破：破方块时会一并破上/下一格，或在竖直面上破前方一格（潜行时不触发）。
    /// </summary>
    public class ItemTallPickaxe : Item
    {
        /// <summary>
        /// Speed gained per bonus percent: a bonus of 50 gives 1 + 50 × 0.006 = 1.3 times the base
        /// mining speed.
        /// </summary>
        private const float QualitySpeedPerBonusPercent = 0.006f;

        /// <summary>
        /// Unknown ids get 1.0, the same as "duat-weathered".
        /// </summary>
        private static float QualityDurabilityMult(string qualityId)
        {
            return qualityId switch
            {
                "duat-weathered" => 1.0f,
                "duat-gilded" => 1.3f,
                "duat-sunforged" => 1.7f,
                _ => 1.0f
            };
        }

        public override int GetMaxDurability(ItemStack itemstack)
        {
            var baseMax = base.GetMaxDurability(itemstack);
            var qualityId = itemstack?.Attributes?.GetString("brinevan:qualityId");
            if (string.IsNullOrEmpty(qualityId))
            {
                return baseMax;
            }

            // Example: a base of 1000 becomes 1300 for "duat-gilded" and 1700 for
            // "duat-sunforged".
            return (int)Math.Round(baseMax * QualityDurabilityMult(qualityId));
        }

        public override float GetMiningSpeed(IItemStack itemstack, BlockSelection blockSel, Block block, IPlayer forPlayer)
        {
            var spd = base.GetMiningSpeed(itemstack, blockSel, block, forPlayer);
            var bonusPercent = itemstack?.Attributes?.GetFloat("brinevan:qualityBonusPercent", 0f) ?? 0f;
            // A bonus of zero or below leaves the base speed unchanged.
            if (bonusPercent > 0f)
            {
                return spd * (1f + bonusPercent * QualitySpeedPerBonusPercent);
            }

            return spd;
        }

        public override bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1)
        {
            BlockPos secondPos = world.Side == EnumAppSide.Server ? GetSecondPos(byEntity, blockSel) : null;
            var handled = base.OnBlockBrokenWith(world, byEntity, itemslot, blockSel, dropQuantityMultiplier);
            // The base call can use up the tool, so the second break happens only if the slot
            // still holds this item.
            if (secondPos != null && itemslot.Itemstack?.Collectible == this)
            {
                TryBreakSecond(world, byEntity, itemslot, secondPos, dropQuantityMultiplier);
            }

            return handled;
        }

        private static BlockPos GetSecondPos(Entity byEntity, BlockSelection blockSel)
        {
            if (blockSel?.Position == null || byEntity is not EntityPlayer player)
            {
                return null;
            }

            // Sneaking disables the second break.
            if (player.Controls.Sneak)
            {
                return null;
            }

            var pos = blockSel.Position;
            var face = blockSel.Face;
            // IsVertical holds for the up and down faces; hitting those takes the horizontal
            // neighbour in the direction the player faces.
            if (face != null && face.IsVertical)
            {
                var horizontal = BlockFacing.HorizontalFromYaw(player.Pos.Yaw);
                return pos.AddCopy(horizontal);
            }

            // For side faces: with the player at Y 64.0, a block at 65 pairs with 64 below it, and
            // a block at 64 pairs with 65 above it.
            var eyeY = (int)Math.Floor(player.Pos.Y + 0.01);
            return pos.Y > eyeY ? pos.DownCopy() : pos.UpCopy();
        }

        private void TryBreakSecond(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockPos pos, float dropQuantityMultiplier)
        {
            var player = (byEntity as EntityPlayer)?.Player;
            if (player == null)
            {
                return;
            }

            var block = world.BlockAccessor.GetBlock(pos);
            // Skips air (id 0), blocks with a Replaceable value of 6000 or more, and, below, block
            // entities, materials this tool has no speed for, tiers above ToolTier and positions
            // the player's claims don't allow.
            if (block == null || block.Id == 0 || block.Replaceable >= 6000)
            {
                return;
            }

            if (world.BlockAccessor.GetBlockEntity(pos) != null)
            {
                return;
            }

            if (MiningSpeed == null || !MiningSpeed.ContainsKey(block.BlockMaterial))
            {
                return;
            }

            if (block.RequiredMiningTier > ToolTier)
            {
                return;
            }

            if (!world.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak))
            {
                return;
            }

            world.BlockAccessor.BreakBlock(pos, player, dropQuantityMultiplier);
            // The second block costs one extra point of durability.
            DamageItem(world, byEntity, itemslot, 1);
        }
    }
}
