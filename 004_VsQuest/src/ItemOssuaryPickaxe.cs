/*
 * Implements a pickaxe with four tool modes stored as an int on the stack: single-block or 3x3
 * area breaking, each with a turbo variant. Turbo multiplies mining speed by 2.4 while charge is
 * available. On the server, each turbo break spends one charge and passes a drop multiplier of 0.
 * Charge is a counter on the stack, refilled by taking one configured charge item from the
 * player's non-creative inventory. Durability never falls below 1, and at 1 the tool counts as
 * blunt: flat speed, no turbo, no area.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    public class ItemOssuaryPickaxe : Item
    {
        /// <summary>
        /// Both keys live in the stack's attributes: the selected mode index and the remaining
        /// charge counter.
        /// </summary>
        public const string ModeKey = "brinevan:pickMode";
        public const string ChargeKey = "brinevan:boneCharge";
        public const float TurboSpeedMul = 2.4f;

        /// <summary>
        /// Mode indices double as positions in ModeLang and ModeLetter, so the order here must
        /// match those arrays.
        /// </summary>
        private const int Mode1x1 = 0;
        private const int Mode3x3 = 1;
        private const int ModeTurbo1x1 = 2;
        private const int ModeTurbo3x3 = 3;

        private static readonly AssetLocation SoundMode = new AssetLocation("melnevio", "sounds/ossuary/pickaxe-mode");
        private static readonly AssetLocation SoundErase = new AssetLocation("melnevio", "sounds/ossuary/pickaxe-erase");
        private static readonly AssetLocation SoundCharge = new AssetLocation("melnevio", "sounds/ossuary/pickaxe-charge");

        /// <summary>
        /// Parallel arrays whose length (4) is the mode count used for every clamp; adding a mode
        /// means extending both.
        /// </summary>
        private static readonly string[] ModeLang = new string[] { "1x1", "3x3", "turbo1x1", "turbo3x3" };
        private static readonly string[] ModeLetter = new string[] { "1", "3", "T", "T3" };

        /// <summary>
        /// Built only on the client in OnLoaded, so it stays null on the server.
        /// </summary>
        private SkillItem[] toolModes;

        private int chargePerItem = 16;
        private int maxCharge = 256;
        private string[] chargeItems = new string[] { "game:bone" };

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);

            // The trailing ?? keeps the defaults when the item has no attributes at all. Missing
            // chargeItems keeps the bone default, and unprefixed codes get the "game" domain.
            chargePerItem = Attributes?["chargePerItem"].AsInt(16) ?? 16;
            maxCharge = Attributes?["maxCharge"].AsInt(256) ?? 256;
            chargeItems = Attributes?["chargeItems"].AsArray<string>(null, "game") ?? chargeItems;

            // Each mode's SkillItem code and translated name come from the same ModeLang entry,
            // drawn with its ModeLetter as the icon.
            if (api is ICoreClientAPI capi)
            {
                toolModes = new SkillItem[ModeLang.Length];
                for (int i = 0; i < ModeLang.Length; i++)
                {
                    toolModes[i] = new SkillItem
                    {
                        Code = new AssetLocation("brinevan:ossuarypick-" + ModeLang[i]),
                        Name = Lang.Get("brinevan:ossuarypick-mode-" + ModeLang[i])
                    }.WithLetterIcon(capi, ModeLetter[i]);
                }
            }
        }

        public override SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel)
        {
            return toolModes;
        }

        public override int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection)
        {
            // Clamps stored values so a corrupted attribute still maps to a real mode, e.g. 7
            // becomes 3 and -2 becomes 0.
            int mode = slot?.Itemstack?.Attributes?.GetInt(ModeKey, 0) ?? 0;
            return Math.Clamp(mode, 0, ModeLang.Length - 1);
        }

        /// <summary>
        /// Clamps, stores and marks the slot dirty so the new mode syncs. The switch sound plays
        /// only on the server.
        /// </summary>
        public override void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode)
        {
            if (slot?.Itemstack?.Attributes == null) return;

            slot.Itemstack.Attributes.SetInt(ModeKey, Math.Clamp(toolMode, 0, ModeLang.Length - 1));
            slot.MarkDirty();

            if (api?.Side == EnumAppSide.Server && byPlayer?.Entity != null)
            {
                api.World.PlaySoundAt(SoundMode, byPlayer.Entity, null, true, 8f, 0.7f);
            }
        }

        private static bool IsTurbo(int mode)
        {
            return mode == ModeTurbo1x1 || mode == ModeTurbo3x3;
        }

        private static bool IsArea(int mode)
        {
            return mode == Mode3x3 || mode == ModeTurbo3x3;
        }

        private int ModeOf(ItemStack stack)
        {
            int mode = stack?.Attributes?.GetInt(ModeKey, 0) ?? 0;
            return Math.Clamp(mode, 0, ModeLang.Length - 1);
        }

        /// <summary>
        /// DamageItem stops at 1 durability, so reaching 1 means blunt rather than broken.
        /// </summary>
        private static bool IsBlunt(ItemStack stack)
        {
            return stack.Collectible.GetRemainingDurability(stack) <= 1;
        }

        public override void OnHeldIdle(ItemSlot slot, EntityAgent byEntity)
        {
            base.OnHeldIdle(slot, byEntity);

            if (byEntity.World.Side == EnumAppSide.Server && byEntity is EntityPlayer entityPlayer)
            {
                SoulboundItems.TryBind(slot, entityPlayer.Player);
            }
        }

        private int Charge(ItemStack stack)
        {
            return stack?.Attributes?.GetInt(ChargeKey, 0) ?? 0;
        }

        private bool IsChargeItem(ItemStack stack)
        {
            if (stack?.Collectible?.Code == null) return false;

            string code = stack.Collectible.Code.ToString();
            foreach (string item in chargeItems)
            {
                if (code == item) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first non-empty, non-creative slot holding a charge item. Returning false
        /// from the callback after a match ends the walk. A null player yields null.
        /// </summary>
        private ItemSlot FindChargeSlot(IPlayer player)
        {
            ItemSlot found = null;
            if (player == null) return found;

            player.Entity?.WalkInventory(slot =>
            {
                if (slot != null && !slot.Empty && slot.Inventory?.ClassName != "creative" && IsChargeItem(slot.Itemstack))
                {
                    found = slot;
                    return false;
                }

                return true;
            });

            return found;
        }

        /// <summary>
        /// Only checks availability without spending, so mining speed reflects turbo even before
        /// any charge item is consumed.
        /// </summary>
        private bool TurboReady(ItemStack stack, IPlayer player)
        {
            return Charge(stack) > 0 || FindChargeSlot(player) != null;
        }

        /// <summary>
        /// When charge is 0, consumes one charge item and refills to min(maxCharge, chargePerItem),
        /// then spends one. Example with defaults: charge 0 takes a bone, refills to 16 and stores
        /// 15; the next call stores 14. Returns false, changing nothing, when both charge and items
        /// are absent.
        /// </summary>
        private bool TrySpendCharge(ItemSlot slot, IPlayer player)
        {
            ItemStack stack = slot.Itemstack;
            int charge = Charge(stack);

            if (charge <= 0)
            {
                ItemSlot chargeSlot = FindChargeSlot(player);
                if (chargeSlot == null) return false;

                chargeSlot.TakeOut(1);
                chargeSlot.MarkDirty();
                player.Entity.World.PlaySoundAt(SoundCharge, player.Entity, null, true, 8f, 0.6f);
                charge = Math.Min(maxCharge, chargePerItem);
            }

            stack.Attributes.SetInt(ChargeKey, charge - 1);
            slot.MarkDirty();
            return true;
        }

        /// <summary>
        /// Checks run in order: a non-ItemStack uses base speed, an unusable stack gets 0.001, and
        /// a blunt tool gets a flat 1. Otherwise base speed applies, times 2.4 in a ready turbo
        /// mode, e.g. 6 becomes 14.4.
        /// </summary>
        public override float GetMiningSpeed(IItemStack itemstack, BlockSelection blockSel, Block block, IPlayer forPlayer)
        {
            if (!(itemstack is ItemStack stack)) return base.GetMiningSpeed(itemstack, blockSel, block, forPlayer);
            if (!SoulboundItems.CanUse(stack, forPlayer)) return 0.001f;
            if (IsBlunt(stack)) return 1f;

            float speed = base.GetMiningSpeed(itemstack, blockSel, block, forPlayer);
            if (IsTurbo(ModeOf(stack)) && TurboReady(stack, forPlayer)) speed *= TurboSpeedMul;
            return speed;
        }

        /// <summary>
        /// Mode effects apply only on the server with a player, a stack and a position; every other
        /// case is plain base behaviour.
        /// </summary>
        public override bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1f)
        {
            IPlayer player = (byEntity as EntityPlayer)?.Player;
            ItemStack stack = itemslot?.Itemstack;

            if (world.Side != EnumAppSide.Server || player == null || stack == null || blockSel?.Position == null)
            {
                return base.OnBlockBrokenWith(world, byEntity, itemslot, blockSel, dropQuantityMultiplier);
            }

            int mode = ModeOf(stack);
            bool usable = SoulboundItems.CanUse(stack, player) && !IsBlunt(stack);
            // Short-circuiting means a charge is spent for the main block only when the tool is
            // usable and in a turbo mode.
            bool turbo = usable && IsTurbo(mode) && TrySpendCharge(itemslot, player);
            // A null area means no extra blocks; it is computed only when usable and in an area
            // mode.
            List<BlockPos> area = usable && IsArea(mode) ? AreaPositions(blockSel, player) : null;

            // A turbo break passes drop multiplier 0 for the targeted block.
            bool result = base.OnBlockBrokenWith(world, byEntity, itemslot, blockSel, turbo ? 0f : dropQuantityMultiplier);

            if (turbo)
            {
                world.PlaySoundAt(SoundErase, blockSel.Position.X + 0.5, blockSel.Position.Y + 0.5, blockSel.Position.Z + 0.5, null, true, 12f, 0.8f);
            }

            if (area == null) return result;

            foreach (BlockPos pos in area)
            {
                // Each extra block costs durability, so the loop stops once the tool turns blunt
                // or is no longer in the slot.
                if (itemslot.Itemstack?.Collectible != this || IsBlunt(itemslot.Itemstack)) break;

                // Ineligible neighbours are skipped without spending charge or durability.
                if (!CanBreakExtra(world, player, pos)) continue;

                // Charge is spent per extra block. If it runs out mid-area, the remaining blocks
                // break with the normal drop multiplier.
                bool spent = turbo && TrySpendCharge(itemslot, player);
                TryBreakExtra(world, byEntity, player, itemslot, pos, spent ? 0f : dropQuantityMultiplier);
            }

            return result;
        }

        /// <summary>
        /// Returns the 8 neighbours in the plane perpendicular to the clicked face's axis, e.g.
        /// face Up (Y axis) gives the X/Z ring on the same layer. Without a face, the player's
        /// horizontal yaw facing chooses the plane.
        /// </summary>
        private static List<BlockPos> AreaPositions(BlockSelection sel, IPlayer player)
        {
            BlockFacing facing = sel.Face ?? BlockFacing.HorizontalFromYaw(player.Entity.Pos.Yaw);
            List<BlockPos> positions = new List<BlockPos>(8);

            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    if (i == 0 && j == 0) continue;

                    BlockPos pos = sel.Position.Copy();
                    switch (facing.Axis)
                    {
                        case EnumAxis.X:
                            pos.Add(0, i, j);
                            break;
                        case EnumAxis.Y:
                            pos.Add(i, 0, j);
                            break;
                        default:
                            pos.Add(i, j, 0);
                            break;
                    }

                    positions.Add(pos);
                }
            }

            return positions;
        }

        /// <summary>
        /// Rejects air (id 0), blocks with Replaceable of 6000 or more, blocks with a block entity,
        /// materials missing from MiningSpeed, tiers above ToolTier, and positions the player's
        /// claims forbid breaking.
        /// </summary>
        private bool CanBreakExtra(IWorldAccessor world, IPlayer player, BlockPos pos)
        {
            Block block = world.BlockAccessor.GetBlock(pos);
            if (block == null || block.Id == 0 || block.Replaceable >= 6000) return false;
            if (world.BlockAccessor.GetBlockEntity(pos) != null) return false;
            if (MiningSpeed == null || !MiningSpeed.ContainsKey(block.BlockMaterial)) return false;
            if (block.RequiredMiningTier > ToolTier) return false;
            return world.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak);
        }

        /// <summary>
        /// Each extra block costs 1 durability through the clamped DamageItem.
        /// </summary>
        private void TryBreakExtra(IWorldAccessor world, Entity byEntity, IPlayer player, ItemSlot itemslot, BlockPos pos, float dropMul)
        {
            world.BlockAccessor.BreakBlock(pos, player, dropMul);
            DamageItem(world, byEntity, itemslot, 1, true);
        }

        /// <summary>
        /// Never destroys the tool: damage is capped so at least 1 durability remains. Example: 5
        /// remaining and amount 10 applies 4, leaving 1; at 1 nothing happens.
        /// </summary>
        public override void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1, bool destroyOnZeroDurability = true)
        {
            ItemStack stack = itemslot?.Itemstack;
            if (stack == null) return;

            int remaining = GetRemainingDurability(stack);
            if (remaining <= 1) return;

            base.DamageItem(world, byEntity, itemslot, Math.Min(amount, remaining - 1), false);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            // Adds a newline if the base text lacks one, so the mode line starts on its own line.
            if (dsc.Length > 0 && dsc[dsc.Length - 1] != '\n') dsc.AppendLine();

            ItemStack stack = inSlot?.Itemstack;
            if (stack == null) return;

            dsc.AppendLine(Lang.Get("brinevan:ossuarypick-info-mode", Lang.Get("brinevan:ossuarypick-mode-" + ModeLang[ModeOf(stack)])));
            if (IsBlunt(stack)) dsc.AppendLine(Lang.Get("brinevan:ossuarypick-info-blunt"));
            SoulboundItems.AppendInfo(stack, dsc);
        }
    }
}
