// Stand-in of the game's type Vintagestory.API.Common.Block: a block type; its interaction and placement hooks hand on to the world.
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
    public class Block : CollectibleObject
    {
        public BlockBehavior GetBehavior(Type type, bool withInheritance) => BlockBehaviors.FirstOrDefault(b => withInheritance ? type.IsInstanceOfType(b) : b.GetType() == type);
        public virtual bool IsReplacableBy(Block block) => Replaceable >= 6000 && block.Replaceable < Replaceable;
        public int BlockId;
        public override int Id => BlockId;
        public override EnumItemClass ItemClass => EnumItemClass.Block;
        public string EntityClass;
        public Dictionary<string, CompositeTexture> Textures = new Dictionary<string, CompositeTexture>();
        public SmallBoolArray SideSolid = new SmallBoolArray(SmallBoolArray.OnAllSides);
        public EnumDrawType DrawType = EnumDrawType.Cube;
        public ColorMap ClimateColorMapResolved;
        public ColorMap SeasonColorMapResolved;
        // A block with a "cover" variant group has a snow-covered ("snow") and a free ("free") variant.
        public virtual Block GetSnowCoveredVariant(BlockPos pos, float snowLevel)
            => Variant.ContainsKey("cover") ? api.World.GetBlock(CodeWithVariant("cover", snowLevel > 0 ? "snow" : "free")) : null;
        public CompositeShape Shape = new CompositeShape();
        public Cuboidf[] CollisionBoxes = { Cuboidf.Default() };
        public Cuboidf[] SelectionBoxes = { Cuboidf.Default() };
        public EnumBlockMaterial BlockMaterial = EnumBlockMaterial.Stone;
        public int Replaceable;
        public int RequiredMiningTier;
        public float Resistance = 1;
        public int LightAbsorption;
        public int LiquidLevel;
        public Block() { LightHsv = new byte[3]; }
        public BlockBehavior[] BlockBehaviors = Array.Empty<BlockBehavior>();
        public BlockEntityBehaviorType[] BlockEntityBehaviors = Array.Empty<BlockEntityBehaviorType>();
        /// <summary>Whether the block is a liquid (water or lava): its material says so.</summary>
        public bool IsLiquid() => BlockMaterial is EnumBlockMaterial.Liquid or EnumBlockMaterial.Lava;
        public static BlockFacing[] SuggestedHVOrientation(IPlayer byPlayer, BlockSelection blockSel)
        {
            BlockPos target = blockSel.Position;
            var pos = byPlayer?.Entity?.Pos;
            double dx = pos == null ? 0 : pos.X - (target.X + blockSel.HitPosition.X);
            double dz = pos == null ? 1 : pos.Z - (target.Z + blockSel.HitPosition.Z);
            // The player looks from their position toward the block: angle 0 is east, a quarter turn north (-z).
            float angle = (float)Math.Atan2(dz, -dx);
            var hor = BlockFacing.HorizontalFromAngle(angle);
            var ver = blockSel.Face == BlockFacing.DOWN ? BlockFacing.DOWN : BlockFacing.UP;
            return new[] { hor, ver };
        }
        public T GetBlockEntity<T>(BlockPos pos) where T : BlockEntity => api.World.BlockAccessor.GetBlockEntity(pos) as T;
        public T GetBehavior<T>() where T : BlockBehavior => BlockBehaviors.OfType<T>().FirstOrDefault();
        /// <summary>
        /// Checks only the block already there and land claims. The game also asks the block
        /// behaviours, and refuses a spot where an entity stands in the new block's collision
        /// boxes.
        /// </summary>
        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
        {
            var existing = world.BlockAccessor.GetBlock(blockSel.Position);
            if (existing.BlockId != 0 && existing.Replaceable < 6000) { failureCode = "notreplaceable"; return false; }
            return world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak) || (failureCode = "claimed") == null;
        }
        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            // A behaviour that handles the placement decides it; otherwise the block places itself.
            bool handled = false, result = true;
            foreach (var b in BlockBehaviors)
            {
                var handling = EnumHandling.PassThrough;
                bool placed = b.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref handling, ref failureCode);
                if (handling == EnumHandling.PassThrough) continue;
                handled = true; result &= placed;
                if (handling == EnumHandling.PreventSubsequent) break;
            }
            if (handled) return result;
            if (!CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
            return DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        }
        /// <summary>
        /// Sets the block without asking the block behaviours, which the game's version does before
        /// placing.
        /// </summary>
        public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            world.BlockAccessor.SetBlock(BlockId, blockSel.Position, byItemStack);
            return true;
        }
        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
        {
            if (EntityClass != null) world.BlockAccessor.SpawnBlockEntity(EntityClass, blockPos, byItemStack);
        }
        /// <summary>The block entity is told first (a container drops its contents), then the block's drops fall and the block goes.</summary>
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            if (EntityClass != null) world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
            if (world.Side == EnumAppSide.Server && byPlayer?.WorldData.CurrentGameMode != EnumGameMode.Creative)
                foreach (var drop in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? Array.Empty<ItemStack>())
                    world.SpawnItemEntity(drop, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            world.BlockAccessor.SetBlock(0, pos);
        }
        /// <summary>An explosion reached the block: it is removed.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void OnBlockExploded(IWorldAccessor world, BlockPos pos, BlockPos explosionCenter, EnumBlastType blastType, string ignitedByPlayerUid)
        {
            // Only air is set here. The game's block can also drop its items when blown up, which
            // never happens in this stub.
            world.BlockAccessor.SetBlock(0, pos);
        }
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            world.BlockAccessor.GetBlockEntity(pos)?.OnBlockRemoved();
            world.BlockAccessor.RemoveBlockEntity(pos);
        }
        public BlockSounds Sounds = new BlockSounds();
        public CompositeShape ShapeInventory;
        public BlockDropItemStack[] Drops;
        public AdvancedParticleProperties[] ParticleProperties;
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            bool preventDefault = false;
            List<ItemStack> drops = new List<ItemStack>();
            foreach (var b in BlockBehaviors)
            {
                EnumHandling h = EnumHandling.PassThrough;
                var bdrops = b.GetDrops(world, pos, byPlayer, ref dropQuantityMultiplier, ref h);
                if (bdrops != null) drops.AddRange(bdrops);
                if (h == EnumHandling.PreventSubsequent) return bdrops;
                if (h == EnumHandling.PreventDefault) preventDefault = true;
            }
            // The Drops field is never read: the default drop is one stack of this block. The game
            // rolls each entry of Drops with dropQuantityMultiplier.
            if (!preventDefault && dropQuantityMultiplier > 0) drops.Add(new ItemStack(this));
            return drops.ToArray();
        }
        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        {
            ItemStack stack = null;
            bool preventDefault = false;
            foreach (var b in BlockBehaviors)
            {
                EnumHandling h = EnumHandling.PassThrough;
                var bstack = b.OnPickBlock(world, pos, ref h);
                if (h != EnumHandling.PassThrough) { stack = bstack; preventDefault = true; }
                if (h == EnumHandling.PreventSubsequent) return stack;
            }
            return preventDefault ? stack : new ItemStack(this);
        }
        public virtual BlockDropItemStack[] GetDropsForHandbook(ItemStack handbookStack, IPlayer forPlayer) => new[] { new BlockDropItemStack(handbookStack.Clone()) };
        public virtual BlockSounds GetSounds(IBlockAccessor blockAccessor, BlockSelection blockSel, ItemStack stack = null) => Sounds;
        public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => base.GetLightHsv(blockAccessor, pos, stack);
        public virtual bool DoPartialSelection(IWorldAccessor world, BlockPos pos) => false;
        public virtual int GetRetention(BlockPos pos, BlockFacing facing, EnumRetentionType type) => 0;
        public virtual bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, Cuboidi attachmentArea = null) => true;
        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) => Array.Empty<WorldInteraction>();
        /// <summary>
        /// Always 0 here, where the game derives the colour from the block's textures and its
        /// climate or season tint.
        /// </summary>
        public virtual int GetColor(ICoreClientAPI capi, BlockPos pos) => 0;
        public virtual Vec4f GetSelectionColor(ICoreClientAPI capi, BlockPos pos) => new Vec4f(0, 0, 0, 0.5f);
        public override void GetHeldItemInfo(ItemSlot inSlot, System.Text.StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            foreach (var b in BlockBehaviors) b.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        }
        public virtual float GetResistance(IBlockAccessor blockAccessor, BlockPos pos) => Resistance;
        // Breaking progress: the stand-in takes off one resistance unit a second.
        public virtual float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter) => remainingResistance - dt;
        public virtual int GetRandomColor(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, int rndIndex = -1) => 0;
        public virtual int GetColorWithoutTint(ICoreClientAPI capi, BlockPos pos) => 0;
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            bool preventDefault = false;
            foreach (var b in BlockBehaviors)
            {
                EnumHandling h = EnumHandling.PassThrough;
                bool r = b.OnBlockInteractStart(world, byPlayer, blockSel, ref h);
                if (h != EnumHandling.PassThrough) { preventDefault = true; if (h == EnumHandling.PreventSubsequent) return r; }
            }
            return preventDefault;
        }
        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }
        public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) => true;
        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) { }
        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
        public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => SelectionBoxes;
        public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
        public virtual void PerformSnowLevelUpdate(IBlockAccessor blockAccessor, BlockPos pos, Block newBlock, float snowLevel)
        {
            if (newBlock != null && newBlock.BlockId != blockAccessor.GetBlock(pos).BlockId) blockAccessor.ExchangeBlock(newBlock.BlockId, pos);
        }
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var sb = new System.Text.StringBuilder();
            world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, sb);
            return sb.ToString();
        }
        public virtual void OnServerGameTick(IWorldAccessor world, BlockPos pos, object extra = null) { }
        public virtual Cuboidf GetParticleBreakBox(IBlockAccessor blockAccess, BlockPos pos, BlockFacing facing) => GetSelectionBoxes(blockAccess, pos)?.FirstOrDefault();
        public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => GetHeldItemName(new ItemStack(this));
        public bool RainPermeable;
        public int MaterialDensity = 9999;
        public bool PlacedPriorityInteract;
        public virtual JsonObject GetAttributes(IBlockAccessor blockAccessor, BlockPos pos) => Attributes;
        public virtual bool DisplacesLiquids(IBlockAccessor blockAccess, BlockPos pos) => false;
        public virtual float GetLiquidBarrierHeightOnSide(BlockFacing face, BlockPos pos) => 0;
        public virtual bool CanCreatureSpawnOn(IBlockAccessor blockAccessor, BlockPos pos, EntityProperties type, BaseSpawnConditions sc) => true;
        public virtual bool SideIsSolid(BlockPos pos, int faceIndex) => SideIsSolid(api.World.BlockAccessor, pos, faceIndex);
        /// <summary>
        /// Any block but air (id 0) counts as solid on every side here, and the SideSolid field is
        /// not read. The game answers from SideSolid for the face.
        /// </summary>
        public virtual bool SideIsSolid(IBlockAccessor blockAccessor, BlockPos pos, int faceIndex) => BlockId != 0;
        public virtual bool ShouldReceiveServerGameTicks(IWorldAccessor world, BlockPos pos, Random offThreadRandom, out object extra) { extra = null; return false; }
        public virtual float GetSnowLevel(BlockPos pos) => 0;
        public virtual bool AllowSnowCoverage(IWorldAccessor world, BlockPos blockPos) => true;
        public virtual bool CanAcceptFallOnto(IWorldAccessor world, BlockPos pos, Block fallingBlock, TreeAttribute blockEntityAttributes) => false;
        public virtual bool OnFallOnto(IWorldAccessor world, BlockPos pos, Block block, TreeAttribute blockEntityAttributes) => false;
        public virtual int GetLightAbsorption(IBlockAccessor blockAccessor, BlockPos pos) => LightAbsorption;
        public virtual int GetLightAbsorption(IWorldChunk chunk, BlockPos pos) => LightAbsorption;
        public virtual EnumBlockMaterial GetBlockMaterial(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => BlockMaterial;
        public virtual bool DoEmitSideAo(IGeometryTester caller, BlockFacing facing) => false;
        public virtual bool DoEmitSideAoByFlag(IGeometryTester caller, Vec3iAndFacingFlags vec, int flags) => false;
        public virtual AssetLocation GetRotatedBlockCode(int angle) => Code;
        // Decals, colours and particles belong to the renderer, which the stand-in does not run.
        public bool Climbable;
        public virtual bool IsClimbable(BlockPos pos) => Climbable;
        public virtual void GetDecal(IWorldAccessor world, BlockPos pos, ITexPositionSource decalTexSource, ref MeshData decalModelData, ref MeshData blockModelData) { }
        public virtual void SpawnBlockBrokenParticles(BlockPos pos, IPlayer plr = null) { }
    }
}
