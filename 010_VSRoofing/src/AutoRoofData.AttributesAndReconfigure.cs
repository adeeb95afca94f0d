/*
 * Saves the roof's shape and materials into tree attributes, copies the configuration subset onto
 * pick-block stacks, and remaps stored block and item ids when a world's id mappings differ.
 * ReconfigureEntity asks AutoRoofSlopeResolver for fresh slope, corner or ridge data for the
 * current RoofType, puts the old slope back when Locked, and compares the result with a snapshot
 * taken first. When the shape changed it calls ReconfigureEntity on nearby roof entities, which
 * only cascade further if they change too, so propagation stops once neighbours settle. Any change
 * then rebuilds collision and selection boxes, drops client meshes and marks the owner dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VSRoofing.Lifecycle;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;

namespace VSRoofing
{
    //Auto roof data, maintains information about encapsulated, automatically generated roofing.
    public partial class AutoRoofData : IRotatable
    {
        /// <summary>
        /// Optional keys are written only when they differ from a default: HardLocked only when
        /// true, Type only for non-Standard roofs, CornerType only when not None, Tool, Offhand and
        /// Plant only when set, HiddenBeams and Materials only when non-empty. A tree missing one
        /// of these keys therefore stands for the default value, not lost data. HiddenBeams are
        /// joined with ';' into a single string.
        /// </summary>
        public void ToTreeAttributes(ITreeAttribute tree)
        {
            if (HardLocked)
            {
                tree.SetBool("HardLocked", true);
            }
            tree.SetBool("Locked", Locked);

            tree.SetBytes("Info", SerializerUtil.Serialize(Info));
            if (RoofType != AutoRoofType.Standard)
            {
                tree.SetInt("Type", (int)RoofType);

                if (RoofType == AutoRoofType.Ridge)
                {
                    // Ridge slots are keyed by the code of the first four BlockFacing.ALLFACES
                    // entries, and empty slots are left out of the dictionary rather than stored
                    // as nulls.
                    Dictionary<string, AutoSlopeInfo> ri = new Dictionary<string, AutoSlopeInfo>();
                    for (int i = 0; i < 4; i++)
                    {
                        if (RidgeInfo[i].HasValue)
                        {
                            ri[BlockFacing.ALLFACES[i].Code] = RidgeInfo[i].Value;
                        }
                    }
                    tree.SetBytes("RidgeInfo", SerializerUtil.Serialize(ri));
                    tree.SetBytes("RidgeConnectInfo", SerializerUtil.Serialize(RidgeConnectInfo));
                    tree.SetBytes("RidgeRoofInfo", SerializerUtil.Serialize(RidgeRoofInfo));
                    tree.SetBool("RidgeShapeResolved", true);
                }
            }
            if (RoofCornerType != AutoSlopeCornerType.None)
            {
                tree.SetInt("CornerType", (int)RoofCornerType);
            }
            // Inner and Outer corners store one CornerInfo value. InnerRidge stores a dictionary
            // with "cw" and "ccw" keys, each present only when that side has a value. None writes
            // no CornerInfo key.
            switch (RoofCornerType)
            {
                case AutoSlopeCornerType.Outer:
                case AutoSlopeCornerType.Inner:
                    tree.SetBytes("CornerInfo", SerializerUtil.Serialize(CornerInfo));
                    break;
                case AutoSlopeCornerType.InnerRidge:
                    Dictionary<string, AutoSlopeCornerInfo> cornerInfos = new Dictionary<string, AutoSlopeCornerInfo>();
                    if (RidgeCornerInfo.HasValue && RidgeCornerInfo.Value.cw.HasValue) { 
                        cornerInfos["cw"] = RidgeCornerInfo.Value.cw.Value;
                    }
                    if (RidgeCornerInfo.HasValue && RidgeCornerInfo.Value.ccw.HasValue)
                    {
                        cornerInfos["ccw"] = RidgeCornerInfo.Value.ccw.Value;
                    }
                    tree.SetBytes("CornerInfo", SerializerUtil.Serialize(cornerInfos));
                    break;
            }
            // The frame is saved as a numeric item id, so it depends on StoreCollectibleMappings
            // and LoadCollectibleMappings to stay valid when id assignments change between worlds.
            tree.SetInt("Frame", FrameStack.Id);

            if (Offhand.Tool != null)
            {
                tree.SetInt("Tool", (int)Offhand.Tool);
            }
            if (Offhand.Collectible != null)
            {
                tree.SetItemstack("Offhand", Offhand.Collectible);
            }
            tree.SetInt("SideEaveVariant", (int)SideEaveVariant);
            tree.SetBytes("RoofInfo", SerializerUtil.Serialize(RoofInfo));
            if (HiddenBeams.Count > 0)
            {
                tree.SetString("HiddenBeams", string.Join(";", HiddenBeams));
            }
            if (MaterialsReadOnly.Count > 0)
            {
                tree.SetBytes("Materials", SerializerUtil.Serialize(MaterialsReadOnly.ToList()));
            }
            tree.SetInt("SnowCovered", SnowCovered);

            //Used for syncing
            tree.SetInt("BuildNumber", 1);

            if (Plant != null)
            {
                tree.SetItemstack("Plant", Plant);
            }
        }

        // Attributes carried by a chiseled roof block's pick-block ItemStack so chisel-picking it back recovers
        // the autoRoof configuration (slopes, offhand, materials) instead of reverting to a plain "vsroofing".
        // Value serialization is delegated to ToTreeAttributes so we only filter: configuration keys are copied
        // through, other keys (plant, hidden beams, ...) are excluded.
        public void ToPickBlockAttributes(ITreeAttribute tree)
        {
            // The full attribute set is written into a scratch tree first, so the pick-block stack
            // gets exactly the same encoding. Keys that ToTreeAttributes left out as defaults are
            // not copied, so tree keeps whatever values it already had under those names.
            var source = new TreeAttribute();
            tree.SetBool("PickBlock", true);
            ToTreeAttributes(source);
            foreach (var key in ConfigurationAttributes)
            {
                if (source.HasAttribute(key))
                {
                    tree[key] = source[key];
                }
            }
        }

        /// <summary>
        /// Records an id-to-code entry for every collectible id the saved state refers to: the
        /// frame (always as an item), the offhand, each material's primary and additional stacks,
        /// and the plant. Any stack whose class is not Item is recorded as a block. Repeated ids
        /// simply overwrite the entry with the same code.
        /// </summary>
        public void StoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping)
        {
            itemIdMapping[FrameStack.Id] = FrameStack.Item.Code;
            if (Offhand.Collectible?.Class == EnumItemClass.Item)
            {
                itemIdMapping[Offhand.Collectible.Id] = Offhand.Collectible.Item.Code;
            }else if (Offhand.Collectible?.Class == EnumItemClass.Block)
            {
                blockIdMapping[Offhand.Collectible.Id] = Offhand.Collectible.Block.Code;
            }
            foreach (var materialSet in Materials)
            {
                if (materialSet.Primary.Class == EnumItemClass.Item)
                {
                    itemIdMapping[materialSet.Primary.Item.Id] = materialSet.Primary.Item.Code;
                }
                else
                {
                    blockIdMapping[materialSet.Primary.Block.BlockId] = materialSet.Primary.Block.Code;
                }
                if (materialSet.Additional == null)
                {
                    continue;
                }
                foreach (ItemStack additional in materialSet.Additional)
                {
                    if (additional.Class == EnumItemClass.Item)
                    {
                        itemIdMapping[additional.Item.Id] = additional.Item.Code;
                    }
                    else
                    {
                        blockIdMapping[additional.Block.BlockId] = additional.Block.Code;
                    }
                }
            }
            if (Plant != null)
            {
                blockIdMapping[Plant.Id] = Plant.Block.Code;
            }
        }

        public void LoadCollectibleMappings(IWorldAccessor worldForNewMappings, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping)
        {
            // If the frame id cannot be resolved in the new world, it is replaced with a single
            // stick, so the roof keeps a valid frame stack.
            if (!FrameStack.FixMapping(oldBlockIdMapping, oldItemIdMapping, worldForNewMappings))
            {
                Owner.Api?.ModLoader.GetModSystem<VSRoofingModSystem>(true).Mod.Logger.Error($"Failed to resolve frame item id {FrameStack.Id}, falling back to stick so it isn't broken.");
                FrameStack = new ItemStack(worldForNewMappings.GetItem(new AssetLocation("game:stick")), 1);
            }
            // The results for the offhand and plant remaps are ignored; only the frame and
            // material failures have fallbacks.
            Offhand.Collectible?.FixMapping(oldBlockIdMapping, oldItemIdMapping, worldForNewMappings);
            foreach (var materialSet in Materials)
            {
                // Despite its name, this flag is also set when an additional stack fails to remap.
                // The inner break stops checking the rest of that set once one failure is found.
                var primaryFailStale = false;
                if (!materialSet.Primary.FixMapping(oldBlockIdMapping, oldItemIdMapping, worldForNewMappings))
                {
                    primaryFailStale = true;
                }
                if(materialSet.Additional != null)
                {
                    foreach (var additional in materialSet.Additional)
                    {
                        if (!additional.FixMapping(oldBlockIdMapping, oldItemIdMapping, worldForNewMappings))
                        {
                            primaryFailStale = true;
                            break;
                        }
                    }
                }
                // A failure in any material set clears every material, including sets already
                // remapped, and stops the loop, so the roof never keeps a partly resolved material
                // list.
                if (primaryFailStale)
                {
                    Owner.Api?.ModLoader.GetModSystem<VSRoofingModSystem>(true).Mod.Logger.Error($"Failed to resolve roof material(s). Clearing roof materials.");
                    ClearMaterials();
                    break;
                }
            }
            Plant?.FixMapping(oldBlockIdMapping, oldItemIdMapping, worldForNewMappings);
        }

        //Reconfigures whether this roof is sloped.
        public bool ReconfigureEntity(bool initialise = false, bool reconfigureChisel = true)
        {
            // Nothing is resolved unless the owner is a RoofBlock with a "side" variant.
            // HardLocked freezes the shape entirely, while Locked below still lets corners and
            // ridges resolve but keeps the slope.
            if(!(Owner.Block is RoofBlock rb) || !rb.Variant.ContainsKey("side") || HardLocked)
            {
                return false;
            }
            var changed = false;

            // Snapshots of the current shape, compared with the resolved values further down to
            // decide whether anything changed.
            var oldInfo = Info;
            var oldCorners = RoofCornerType;
            var oldCornerInfo = CornerInfo;
            var oldRidgeCornerInfo = RidgeCornerInfo;
            var oldRidgeInfo = RidgeInfo;
            var oldRidgeConnectInfo = RidgeConnectInfo;
            switch (RoofType)
            {
                case AutoRoofType.Standard:
                    // The Standard resolver returns slope info, a corner type and a cw/ccw pair.
                    // Inner and Outer keep only cw in CornerInfo, InnerRidge keeps both in
                    // RidgeCornerInfo, and None clears both. The corner field not used by the new
                    // type is left as it was.
                    var (resolvedInfoS, resolvedCornerS, corners) = AutoRoofSlopeResolver.ResolveStandardSlope(BuildStandardContext());
                    Info = resolvedInfoS;
                    RoofCornerType = resolvedCornerS;
                    var cw = corners.cw;
                    var ccw = corners.ccw;
                    switch (RoofCornerType)
                    {
                        case AutoSlopeCornerType.None:
                            CornerInfo = null;
                            RidgeCornerInfo = null;
                            break;
                        case AutoSlopeCornerType.Inner:
                        case AutoSlopeCornerType.Outer:
                            CornerInfo = cw;
                            break;
                        case AutoSlopeCornerType.InnerRidge:
                            RidgeCornerInfo = (cw, ccw);
                            break;
                    }
                    break;
                case AutoRoofType.Eave:
                    // For eaves, the third value is the side corner info, and it goes into
                    // CornerInfo.
                    var (resolvedInfoE, resolvedCornerE, resolvedSideE) = AutoRoofSlopeResolver.ResolveEaveSlope(BuildEaveContext());
                    Info = resolvedInfoE;
                    RoofCornerType = resolvedCornerE;
                    CornerInfo = resolvedSideE;
                    break;
                case AutoRoofType.Ridge:
                    // Ridge resolution only updates the ridge slots and their connect pairs; Info
                    // and the corner fields keep their previous values.
                    var (resolvedRidgeInfo, resolvedRidgeConnect) = AutoRoofSlopeResolver.ResolveRidgeSlope(BuildRidgeContext());
                    RidgeInfo = resolvedRidgeInfo;
                    RidgeConnectInfo = resolvedRidgeConnect;
                    break;
            }

            // A locked roof keeps its previous slope. Every ridge slot and connect entry that
            // resolution made present is rewritten to that slope, with Even placement for slope 3
            // and Left otherwise. For example, a locked slope of 2 turns each present slot into
            // Slope 2, Left. Connect entries keep their direction and eave variant, and a missing
            // variant falls back to Straight.
            if (Locked)
            {
                Info = oldInfo;
                for (int i = 0; i < 4; i++)
                {
                    if (RidgeInfo[i].HasValue)
                    {
                        RidgeInfo[i] = new AutoSlopeInfo()
                        {
                            Slope = Info.Slope,
                            Placement = Info.Slope == 3 ? AutoSlopePlacement.Even : AutoSlopePlacement.Left
                        };
                    }
                }
                for (int i = 0; i < 4; i++)
                {
                    if (RidgeConnectInfo[i].cw != null)
                    {
                        RidgeConnectInfo[i].cw = new AutoSlopeCornerInfo()
                        {
                            Slope = Info.Slope,
                            Placement = Info.Slope == 3 ? AutoSlopePlacement.Even : AutoSlopePlacement.Left,
                            Direction = RidgeConnectInfo[i].cw?.Direction,
                            SideEaveVariant = RidgeConnectInfo[i].cw?.SideEaveVariant ?? EaveVariant.Straight
                        };
                    }
                    if (RidgeConnectInfo[i].ccw != null)
                    {
                        RidgeConnectInfo[i].ccw = new AutoSlopeCornerInfo()
                        {
                            Slope = Info.Slope,
                            Placement = Info.Slope == 3 ? AutoSlopePlacement.Even : AutoSlopePlacement.Left,
                            Direction = RidgeConnectInfo[i].ccw?.Direction,
                            SideEaveVariant = RidgeConnectInfo[i].ccw?.SideEaveVariant ?? EaveVariant.Straight
                        };
                    }
                }
            }

            // A different corner type is already a change. Only when the type is unchanged are the
            // corner details compared.
            changed |= RoofCornerType != oldCorners;
            if (!changed)
            {
                switch (RoofCornerType)
                {
                    case AutoSlopeCornerType.None:
                        break;
                    case AutoSlopeCornerType.Inner:
                    case AutoSlopeCornerType.Outer:
                        changed |= !CornerInfo.Equals(oldCornerInfo);
                        break;
                    case AutoSlopeCornerType.InnerRidge:
                        // The cw side counts as changed when exactly one of old and new has it, or
                        // both have it and they differ. The ccw side uses the same test and is
                        // only checked if cw matched.
                        if (((RidgeCornerInfo == null || RidgeCornerInfo.Value.cw == null) && oldRidgeCornerInfo != null && oldRidgeCornerInfo.Value.cw != null) ||
                            (RidgeCornerInfo != null && RidgeCornerInfo.Value.cw != null && (oldRidgeCornerInfo == null || oldRidgeCornerInfo.Value.cw == null)) ||
                            (RidgeCornerInfo != null && RidgeCornerInfo.Value.cw != null && oldRidgeCornerInfo != null && oldRidgeCornerInfo.Value.cw != null && !RidgeCornerInfo.Value.cw.Equals(oldRidgeCornerInfo.Value.cw)))
                        {
                            changed = true;
                        }
                        else
                        {
                            if (((RidgeCornerInfo == null || RidgeCornerInfo.Value.ccw == null) && oldRidgeCornerInfo != null && oldRidgeCornerInfo.Value.ccw != null) ||
                                (RidgeCornerInfo != null && RidgeCornerInfo.Value.ccw != null && (oldRidgeCornerInfo == null || oldRidgeCornerInfo.Value.ccw == null)) ||
                                (RidgeCornerInfo != null && RidgeCornerInfo.Value.ccw != null && oldRidgeCornerInfo != null && oldRidgeCornerInfo.Value.ccw != null && !RidgeCornerInfo.Value.ccw.Equals(oldRidgeCornerInfo.Value.ccw)))
                            {
                                changed = true;
                            }
                        }
                        break;
                }
            }
            var ridgeChanged = false;
            if(RoofType == AutoRoofType.Ridge)
            {
                for(int i = 0; i < 4; i++)
                {
                    // The same three-way presence test is applied to each ridge slot, and the loop
                    // stops at the first slot that differs.
                    ridgeChanged = (RidgeInfo[i] == null && oldRidgeInfo[i] != null) ||
                        (RidgeInfo[i] != null && oldRidgeInfo[i] == null) ||
                        (RidgeInfo[i] != null && oldRidgeInfo[i] != null && !RidgeInfo[i].Equals(oldRidgeInfo[i]));
                    if (ridgeChanged)
                    {
                        break;
                    }
                }
            }
            // Neighbour updates and chisel reshaping run only on initialisation or a change in
            // slope, corner or ridge slots. Chisel voxels are rebuilt only when the caller allows
            // it and the entity has voxels to rebuild.
            if (initialise || !oldInfo.Equals(Info) || changed || ridgeChanged)
            {
                UpdateNeighbourEntities();
                changed = true;
                if (reconfigureChisel && Owner is AutoRoofEntityChiseled chiseledEntity && chiseledEntity.VoxelCuboids.Count > 0)
                {
                    chiseledEntity.ReconfigureChisel();
                }
            }

            // RoofInfo, and for ridges RidgeRoofInfo and the connect pairs, are compared after the
            // neighbour pass. A difference there marks the entity changed and rebuilds its boxes,
            // but does not reconfigure neighbours.
            var oldRoofInfo = RoofInfo;
            RoofInfo = CalculateRoofInfo();
            if(RoofType == AutoRoofType.Ridge)
            {
                var oldRidgeRoofInfo = RidgeRoofInfo;
                RidgeRoofInfo = CalculateRidgeRoofInfo();
                if (!SameRidgeRoofInfo(oldRidgeRoofInfo, RidgeRoofInfo)) 
                {
                    changed = true;
                }
                changed |= !SameRidgeConnectInfo(oldRidgeConnectInfo, RidgeConnectInfo);
            }
            changed |= !oldRoofInfo.Equals(RoofInfo);

            // CheckSlopeSupport is always called, whatever came before, and a true result counts
            // as a change.
            changed |= CheckSlopeSupport();

            // Boxes are rebuilt on both sides, but cached mesh data is only cleared on the client.
            // MarkDirty(true) sends the new state out and asks for a redraw. The return value lets
            // callers tell whether the entity changed.
            if (changed)
            {
                //Recalculate the hitboxes/collision boxes
                GenerateCollisionBoxes();
                GenerateSelectionBoxes();
                if(Owner.Api?.Side == EnumAppSide.Client)
                {
                    ClearMeshData();
                }
                Owner.MarkDirty(true);
            }
            return changed;
        }

        /// <summary>
        /// Two null arrays count as equal, while one null array counts as different. Otherwise the
        /// arrays must have the same length and match pair by pair, using tuple equality on the cw
        /// and ccw values.
        /// </summary>
        private static bool SameRidgeConnectInfo((AutoSlopeCornerInfo? cw, AutoSlopeCornerInfo? ccw)[] a, (AutoSlopeCornerInfo? cw, AutoSlopeCornerInfo? ccw)[] b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (!a[i].Equals(b[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same null and length rules as SameRidgeConnectInfo, with plain enum comparison for each
        /// element.
        /// </summary>
        private static bool SameRidgeRoofInfo(EaveVariant[] a, EaveVariant[] b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each RoofType touches a different set of positions. Standard covers all six faces, the
        /// block below and in front (opposite the side), the same spot along the corner direction
        /// for outer corners, and the forward-up blocks. Ridge covers the four horizontal
        /// neighbours and the block below each. Eave covers the four neighbours and the forward-up
        /// blocks. When Owner.Api is null, no entity is found and nothing runs.
        /// </summary>
        private void UpdateNeighbourEntities()
        {
            switch (RoofType)
            {
                case AutoRoofType.Standard:
                    for (int i = 0; i < 6; i++)
                    {
                        var neighbourPos = Owner.Pos.AddCopy(BlockFacing.ALLFACES[i]);
                        if ((Owner.Api?.World.BlockAccessor.GetBlockEntity(neighbourPos) as IAutoRoofEntity) is IAutoRoofEntity neighbourEntity)
                        {
                            _ = neighbourEntity.ReconfigureEntity();
                        }
                    }
                    // For example, with side "north" the opposite is south, so this looks one
                    // block south and one block down.
                    var forwardDown = Owner.Pos.AddCopy(BlockFacing.FromCode(((RoofBlock)Owner.Block).Variant["side"]).Opposite).AddCopy(BlockFacing.DOWN);
                    if ((Owner.Api?.World.BlockAccessor.GetBlockEntity(forwardDown) as IAutoRoofEntity) is IAutoRoofEntity forwardDownEntity)
                    {
                        _ = forwardDownEntity.ReconfigureEntity();
                    }
                    if (RoofCornerType == AutoSlopeCornerType.Outer)
                    {
                        var forwardCwDown = Owner.Pos.AddCopy(BlockFacing.FromCode(CornerInfo?.Direction).Opposite).AddCopy(BlockFacing.DOWN);
                        if ((Owner.Api?.World.BlockAccessor.GetBlockEntity(forwardCwDown) as IAutoRoofEntity) is IAutoRoofEntity forwardCwDownEntity)
                        {
                            _ = forwardCwDownEntity.ReconfigureEntity();
                        }
                    }
                    ReconfigureForwardUpNeighbours();
                    break;
                case AutoRoofType.Ridge:
                    for(int i = 0; i < 4; i++)
                    {
                        var neighbourPos = Owner.Pos.AddCopy(BlockFacing.ALLFACES[i]);
                        if ((Owner.Api?.World.BlockAccessor.GetBlockEntity(neighbourPos) as IAutoRoofEntity) is IAutoRoofEntity neighbourEntity)
                        {
                            _ = neighbourEntity.ReconfigureEntity();
                        }
                        var neighbourBelowPos = Owner.Pos.AddCopy(BlockFacing.ALLFACES[i]).AddCopy(BlockFacing.DOWN);
                        if ((Owner.Api?.World.BlockAccessor.GetBlockEntity(neighbourBelowPos) as IAutoRoofEntity) is IAutoRoofEntity neighbourBelowEntity)
                        {
                            _ = neighbourBelowEntity.ReconfigureEntity();
                        }
                    }
                    break;
                case AutoRoofType.Eave:
                    for (int i = 0; i < 4; i++)
                    {
                        var neighbourPos = Owner.Pos.AddCopy(BlockFacing.ALLFACES[i]);
                        if ((Owner.Api?.World.BlockAccessor.GetBlockEntity(neighbourPos) as IAutoRoofEntity) is IAutoRoofEntity neighbourEntity)
                        {
                            _ = neighbourEntity.ReconfigureEntity();
                        }
                    }
                    ReconfigureForwardUpNeighbours();
                    break;
            }
        }

        //This one changes potentially adjacent eave/corner blocks above this eave.
        private void ReconfigureForwardUpNeighbours()
        {
            // Forward-up uses the side direction itself, not its opposite. For side "east" it
            // checks one block east and one up, while the forward-down check in
            // UpdateNeighbourEntities goes west and down.
            ReconfigureForwardUpNeighbour(((RoofBlock)Owner.Block).Variant["side"]);
            // Only Inner and Outer corners have a second direction in CornerInfo to follow upward.
            if(RoofCornerType == AutoSlopeCornerType.Outer || RoofCornerType == AutoSlopeCornerType.Inner)
            {
                ReconfigureForwardUpNeighbour(CornerInfo?.Direction);
            }
        }

        private void ReconfigureForwardUpNeighbour(string direction)
        {
            // A null direction, such as a missing CornerInfo, is skipped so that
            // BlockFacing.FromCode is never called with it.
            if(direction == null) { return; }
            var forwardUpPos = Owner.Pos.AddCopy(BlockFacing.FromCode(direction)).AddCopy(BlockFacing.UP);
            if ((Owner.Api?.World.BlockAccessor.GetBlockEntity(forwardUpPos) as IAutoRoofEntity) is IAutoRoofEntity neighbourEntity)
            {
                _ = neighbourEntity.ReconfigureEntity();
            }
        }
    }
}
