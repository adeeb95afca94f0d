/*
 * Block entity for an automatic roof block that hands placement, loading, saving, meshing,
 * rotation and collectible mapping to an AutoRoofData instance. When chisel data or a fill or
 * wattle interaction is involved, it replaces itself at the same position with an
 * AutoRoofEntityChiseled and passes over the same data object. The data's Owner field marks which
 * entity may dispose the meshes, so detaching it before replacement keeps them alive. Schematic
 * placement relies on FromTreeAttributes and OnLoadCollectibleMappings having run first, because
 * they cache the tree and id mappings that a chiseled replacement needs.
 */
using System.Collections.Generic;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.Common;
using Vintagestory.ServerMods;
using Vec3i = Vintagestory.API.MathTools.Vec3i;
using Vec3f = Vintagestory.API.MathTools.Vec3f;
using Vintagestory.API.Config;

namespace VSRoofing
{
    public class AutoRoofEntity: BlockEntity, IAutoRoofEntity, IRotatable
    {
        /// <summary>
        /// Holds the loaded tree only when it carried chisel data; a non-null value makes schematic
        /// placement spawn the chiseled entity instead.
        /// </summary>
        ITreeAttribute? schematicChiselTree;
        /// <summary>
        /// These mappings and the seed are captured in OnLoadCollectibleMappings and replayed onto
        /// the chiseled replacement during schematic placement.
        /// </summary>
        Dictionary<int, AssetLocation>? schematicBlockIdMapping;
        Dictionary<int, AssetLocation>? schematicItemIdMapping;
        int schematicSeedForChisel = 0;

        public AutoRoofData RoofData { get; private set; }
        Block IAutoRoofEntity.Block => this.Block;

        public AutoRoofEntity()
        {
            // Each new entity starts with its own data, owned by itself, until AttachRoofData
            // hands it transferred data.
            RoofData = new AutoRoofData { Owner = this };
        }

        internal void AttachRoofData(AutoRoofData data)
        {
            RoofData = data;
            // Setting Owner back lets this entity's removal and unload handlers dispose the meshes
            // again.
            RoofData.Owner = this;
        }

        public static AutoRoofEntityChiseled? UpgradeToChiseled(IWorldAccessor world, BlockPos pos)
        {
            // If the position holds something other than this class, it is returned as the
            // chiseled type, or null when it is not one, so a repeated call does not spawn again.
            if (world.BlockAccessor.GetBlockEntity(pos) is not AutoRoofEntity oldEntity)
                return world.BlockAccessor.GetBlockEntity(pos) as AutoRoofEntityChiseled;
            AutoRoofData data = oldEntity.RoofData;
            // Clearing Owner first means the replaced entity fails its Owner check in
            // OnBlockRemoved and OnBlockUnloaded and leaves alone the meshes that now belong to
            // the new entity.
            data.Owner = null;
            world.BlockAccessor.SpawnBlockEntity("vsroofing.AutoRoofEntity", pos);
            // The null-forgiving operator assumes the freshly spawned entity is the chiseled type.
            AutoRoofEntityChiseled roofEntity = (world.BlockAccessor.GetBlockEntity(pos) as AutoRoofEntityChiseled)!;
            roofEntity.AttachRoofData(data);
            return roofEntity;
        }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            RoofData.OnBlockPlaced(byItemStack);
            base.OnBlockPlaced(byItemStack);
        }

        public void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping,
            EnumAxis? flipAxis)
        {
            RoofData.OnTransformed(worldAccessor, tree, degreeRotation, oldBlockIdMapping, oldItemIdMapping, flipAxis);

            // Chisel data is transformed only for rotations, not flips: a throwaway microblock
            // entity at this position runs its own rotation over the same tree and is never added
            // to the world.
            if (flipAxis == null && AutoRoofEntityChiseled.HasChiselData(tree))
            {
                var be = new BlockEntityMicroBlock();
                be.Pos = Pos;
                be.OnTransformed(worldAccessor, tree, degreeRotation, oldBlockIdMapping, oldItemIdMapping, flipAxis);
            }
        }

        public override void OnPlacementBySchematic(ICoreServerAPI api, IBlockAccessor blockAccessor, BlockPos pos,
            Dictionary<int, Dictionary<int, int>> replaceBlocks, int centerrockblockid, Block layerBlock, bool resolveImports)
        {
            // The schematic's tree and mappings are replayed in the same order the engine used on
            // this entity, tree first and then mappings, before the chiseled entity handles
            // placement itself and this method returns.
            if (schematicChiselTree != null)
            {
                blockAccessor.SpawnBlockEntity("vsroofing.AutoRoofEntity", pos);
                AutoRoofEntityChiseled roofEntity = (blockAccessor.GetBlockEntity(pos) as AutoRoofEntityChiseled)!;
                roofEntity.FromTreeAttributes(schematicChiselTree, api.World);
                roofEntity.OnLoadCollectibleMappings(api.World, schematicBlockIdMapping!, schematicItemIdMapping!, schematicSeedForChisel, resolveImports);
                roofEntity.OnPlacementBySchematic(api, blockAccessor, pos, replaceBlocks, centerrockblockid, layerBlock, resolveImports);
                return;
            }

            base.OnPlacementBySchematic(api, blockAccessor, pos, replaceBlocks, centerrockblockid, layerBlock, resolveImports);
            RoofData.OnPlacementBySchematic();
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            // The meshes belong to whichever entity now owns the data, so only the owner frees
            // them.
            if (RoofData.Owner != this) return;
            RoofData.RoofMesh?.Dispose();
            RoofData.FenceConnectMesh?.Dispose();
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            RoofData.Initialize();
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            if (RoofData.Owner != this) return;
            RoofData.RoofMesh?.Dispose();
            RoofData.FenceConnectMesh?.Dispose();
            RoofData.PlantMesh?.Dispose();
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            RoofData.FromTreeAttributes(tree, worldAccessForResolve);

            // Keeping the whole tree lets schematic placement rebuild a chiseled entity from it
            // later; without chisel data the field is cleared.
            schematicChiselTree = AutoRoofEntityChiseled.HasChiselData(tree) ? tree : null;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            RoofData.ToTreeAttributes(tree);
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            // Returning false keeps the default block mesh when no roof frame exists yet.
            if (RoofData.Frame == null || Block is not RoofBlock) return false;
            RoofData.AddRoofMeshes(mesher, tessThreadTesselator);
            return true;
        }

        public Cuboidf[] GetSelectionBoxes(IBlockAccessor world, BlockPos pos, IPlayer? forPlayer = null)
        {
            // Example: with the config option on, no materials added and building mode active, a
            // single full-block cuboid replaces the computed boxes.
            if (VSRoofingModSystem.Config.SimpleSelectionBoxesWhileBuilding && RoofData.MaterialsReadOnly.Count == 0 && RoofData.BuildingMode)
                return new[] { Cuboidf.Default() };
            return RoofData.SelectionBoxes;
        }

        public override void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping)
        {
            base.OnStoreCollectibleMappings(blockIdMapping, itemIdMapping);
            RoofData.StoreCollectibleMappings(blockIdMapping, itemIdMapping);
        }

        public override void OnLoadCollectibleMappings(IWorldAccessor worldForNewMappings, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed,
            bool resolveImports)
        {
            // Cached before the base call because schematic placement later passes these same
            // mappings and seed to a chiseled replacement.
            schematicBlockIdMapping = oldBlockIdMapping;
            schematicItemIdMapping = oldItemIdMapping;
            schematicSeedForChisel = schematicSeed;

            base.OnLoadCollectibleMappings(worldForNewMappings, oldBlockIdMapping, oldItemIdMapping, schematicSeed, resolveImports);
            RoofData.LoadCollectibleMappings(worldForNewMappings, oldBlockIdMapping, oldItemIdMapping);
        }

        // daub interface
        public bool OnWrenchInteraction(IPlayer byPlayer) => false;
        /// <summary>
        /// Daub is not handled in this state and reports false, like the wrench handler above.
        /// </summary>
        public bool OnDaubInteraction(IWorldAccessor world, IPlayer byPlayer, Item daubraw) => false;
        public bool OnAddFillInteraction(IPlayer byPlayer, Block block)
        {
            // Invalid material is rejected before the upgrade, so the block is not converted when
            // nothing will be filled.
            if (!RoofData.IsValidFillMaterial(block))
            {
                return false;
            }
            return UpgradeToChiseled(Api.World, Pos)!.OnAddFillInteraction(byPlayer, block);
        }

        public bool OnBlockWattleFenceInteraction(IWorldAccessor world, IPlayer byPlayer)
        {
            bool hasDaub = false;
            // Finds the first stack whose code path starts with daubraw and holds at least 6
            // items; returning false from the callback ends the walk, so with stacks of 3 and 8
            // the walk succeeds on the 8.
            byPlayer.Entity.WalkInventory(slot =>
            {
                if (slot.Empty) return true;
                if (slot.Itemstack?.Collectible?.Code?.Path.StartsWithFast("daubraw") != true) return true;
                if (slot.Itemstack.StackSize >= 6)
                {
                    hasDaub = true;
                    return false;
                }
                return true;
            });
            // On the server Api is not a client API, so no message is shown and only false is
            // returned.
            if (!hasDaub)
            {
                (Api as ICoreClientAPI)?.TriggerIngameError(this, "missing-daub", Lang.Get("vsroofing:missing-daub"));
                return false;
            }
            // The chiseled entity repeats the interaction with the same world and player after it
            // has replaced this one.
            return UpgradeToChiseled(world, Pos)!.OnBlockWattleFenceInteraction(world, byPlayer);
        }
    }
}
