/*
 * Handles player interactions with a roof block's data and the shapes built from it.
 * GenerateChiselBoxes turns the slope state in Info, CornerInfo, RidgeInfo and RidgeConnectInfo
 * into stepped cuboids rotated into the block's facing. Placing a material first runs
 * CollectibleRecipeIdentifier to find the variant whose layer list matches the layers already
 * stacked plus the held item. It then checks offhand and extra inventory requirements, and only
 * after every check passes does it consume items, append the layer and rebuild boxes, meshes and
 * the variant. Saw use toggles beam keys in HiddenBeams, using the same nearest-segment targeting
 * as the highlight-mesh builders. HasSlopeSupport gates placement, and CheckSlopeSupport drops and
 * clears every layer once the slope falls outside the current variant's range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VSRoofing
{
    public partial class AutoRoofData : IRotatable
    {
        /// <summary>
        /// Builds the stepped chisel cuboids for the current RoofType, each rotated into world
        /// facing and clamped to the unit block. Each box comes from CalculateChiselStepParams plus
        /// CalculateChiselStepBox, and every coordinate is then snapped and zero-clamped. A
        /// RoofType other than Simple, Eave or Ridge matches no case and yields an empty array.
        /// </summary>
        public Cuboidf[] GenerateChiselBoxes()
        {
            var result = new List<Cuboidf>();
            switch (RoofType)
            {
                case AutoRoofType.Simple:
                case AutoRoofType.Eave:
                {
                    // An inner corner without an eave inner corner is cut at factor 3 (16/3 = 5
                    // steps) so the second pass below has room. Every other Simple or Eave shape
                    // uses factor 2 (8 steps).
                    int factor = (RoofCornerType == AutoSlopeCornerType.Inner && !HasEaveInnerCorner) ? 3 : 2;
                    var (stepStart, stepLength, stride, stepRise, stepOffset) = CalculateChiselStepParams(Info, factor);
                    // True when the corner direction is the side facing turned counter-clockwise.
                    // This decides which z edge an outer corner trims.
                    bool cornerOnLeft = BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCCW() == BlockFacing.FromCode(CornerInfo?.Direction);

                    // Eave roofs skip the lower half of the steps, and the step index starts at
                    // the matching count. With factor 2 and stride 1, position starts at 16/2/2 =
                    // 4 and stepIndex at 4. With factor 3 both start at 2.
                    int stepIndex = (RoofType == AutoRoofType.Eave) ? (16 / factor / 2 / stride) : 0;
                    for (int position = (RoofType == AutoRoofType.Eave) ? (16 / factor / 2) : 0; position < 16 / factor; position += stride)
                    {
                        var (x1, x2, y1, y2) = CalculateChiselStepBox(Info, stepIndex, stepStart, stepLength, stepRise, stepOffset, factor, stride, 1f);
                        var z1 = 0f;
                        var z2 = 1f;
                        if (RoofCornerType == AutoSlopeCornerType.Outer)
                        {
                            // On slopes steeper than 3, outer corner steps reach the far x edge of
                            // the block.
                            if (Info.Slope > 3)
                                x2 = 1;
                            // Outer corners shrink the step along z by its own x1 from the corner
                            // side, giving a diagonal outline. For example, x1 = 0.25 with the
                            // corner on the left gives z from 0 to 0.75.
                            if (cornerOnLeft)
                                z2 = 1 - x1;
                            else
                                z1 = x1;
                        }
                        else
                        {
                            // Non-outer shapes with a side eave keep only the half of the block on
                            // the eave side.
                            if (SideEaveVariant == EaveVariant.Left)
                            {
                                z2 = 0.5f;
                            }
                            else if (SideEaveVariant == EaveVariant.Right)
                            {
                                z1 = 0.5f;
                            }
                        }
                        var col = new Cuboidf(x1, y1, z1, x2, y2, z2);
                        // The box is built in a north-aligned frame, then turned about the block
                        // centre by the side's base rotation. Clamping removes any overhang left
                        // after rotation.
                        result.Add(col.RotatedCopy(0f, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]), 0f, new Vec3d(0.5, 0.5, 0.5)).ClampTo(new Vec3f(0, 0, 0), new Vec3f(1, 1, 1)));
                        stepIndex++;
                    }
                    // Inner corners get a second stair run at factor 3, built from the corner's
                    // own slope and rotated by the corner direction.
                    if (RoofCornerType == AutoSlopeCornerType.Inner && !HasEaveInnerCorner)
                    {
                        var cornerInfo = (AutoSlopeInfo)CornerInfo.Value;
                        var (cornerStart, cornerLength, cornerStride, cornerRise, cornerOffset) = CalculateChiselStepParams(cornerInfo, 3);
                        int cornerIndex = (RoofType == AutoRoofType.Eave) ? (2 / cornerStride) : 0;
                        // The limit 5 equals 16/3 in integer math, matching factor 3. Eave roofs
                        // start at position 2, which is half of 5 rounded down.
                        for (int position = (RoofType == AutoRoofType.Eave) ? (2) : 0; position < 5; position += cornerStride)
                        {
                            var (x1, x2, y1, y2) = CalculateChiselStepBox(cornerInfo, cornerIndex, cornerStart, cornerLength, cornerRise, cornerOffset, 3, cornerStride, 1f);
                            var z1 = 0f;
                            var z2 = 1;
                            var col = new Cuboidf(x1, y1, z1, x2, y2, z2);
                            result.Add(col.RotatedCopy(0, RoofBlock.GetBaseRotation(CornerInfo?.Direction), 0f, new Vec3d(0.5, 0.5, 0.5)).ClampTo(new Vec3f(0, 0, 0), new Vec3f(1, 1, 1)));
                            cornerIndex++;
                        }
                    }
                    break;
                }
                case AutoRoofType.Ridge:
                {
                    int factor = 2; // 16/8 pixels
                    // Visits the first four entries of BlockFacing.ALLFACES, the ones that have
                    // clockwise and counter-clockwise neighbours. A face with slope info gets
                    // stair boxes; a face without it may get half-width connector boxes.
                    for (int face = 0; face < 4; face++)
                    {
                        if (RidgeInfo[face] != null)
                        {
                            var info = RidgeInfo[face].Value;
                            var ccwInfo = RidgeInfo[BlockFacing.ALLFACES[face].GetCCW().Index];
                            var cwInfo = RidgeInfo[BlockFacing.ALLFACES[face].GetCW().Index];
                            var (stepStart, stepLength, stride, stepRise, stepOffset) = CalculateChiselStepParams(info, factor);
                            int stepIndex = 0;
                            for (int position = 0; position < 16 / factor; position += stride)
                            {
                                // Ridge steps pass 0.5f where Simple and Eave pass 1f, so each
                                // side fills its part of the shared ridge block.
                                var (x1, x2, y1, y2) = CalculateChiselStepBox(info, stepIndex, stepStart, stepLength, stepRise, stepOffset, factor, stride, 0.5f);
                                // Stops once a step has no width left, so the box list never holds
                                // empty or inverted cuboids.
                                if (x1 >= x2)
                                {
                                    break;
                                }
                                var z1 = 0f;
                                var z2 = 1f;
                                // When an adjacent face also slopes, the step is trimmed
                                // diagonally toward it. Both trims can apply at once.
                                if (ccwInfo != null)
                                {
                                    z2 = 1 - x1;
                                }
                                if (cwInfo != null)
                                {
                                    z1 = x1;
                                }
                                // The eave half-width rule runs after the neighbour trims and
                                // replaces the z edge they set.
                                if (RidgeRoofInfo[face] == EaveVariant.Left)
                                {
                                    z2 = 0.5f;
                                }
                                else if (RidgeRoofInfo[face] == EaveVariant.Right)
                                {
                                    z1 = 0.5f;
                                }
                                var col = new Cuboidf(x1, y1, z1, x2, y2, z2);
                                // Each face's boxes are rotated by the opposite facing's base
                                // rotation, because the slope descends away from the ridge toward
                                // that face.
                                result.Add(col.RotatedCopy(0, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[face].Opposite.Code), 0f, new Vec3d(0.5, 0.5, 0.5)).ClampTo(new Vec3f(0, 0, 0), new Vec3f(1, 1, 1)));
                                // Shallow slopes stop early. The limit is 16/2/2/(4 - slope) in
                                // integer math: slope 3 stops at position 4, slope 2 at position
                                // 2, and slopes 1 and 0 at position 1. Slopes of 4 or more run the
                                // full 8 positions.
                                if (info.Slope < 4 && position >= 16 / factor / 2 / (4 - info.Slope))
                                {
                                    break;
                                }
                                stepIndex++;
                            }
                        }
                        else
                        {
                            // The left connector fills z 0 to 0.5 and the right one fills z 0.5 to
                            // 1.
                            var (leftConnect, rightConnect) = RidgeConnectInfo[face];
                            AddRidgeConnectChiselBoxes(result, leftConnect, 0f, 0.5f, factor);
                            AddRidgeConnectChiselBoxes(result, rightConnect, 0.5f, 1f, factor);
                        }
                    }
                    // A ridge with no sloped faces and no connectors still gets one
                    // Cuboidf.Default() box, so the array is never empty in this case.
                    if (result.Count == 0)
                    {
                        result.Add(Cuboidf.Default());
                    }
                    break;
                }
            }
            // Cuboidf is a reference type, so the boxes already in the list are edited in place.
            // This runs for every branch.
            foreach (var item in result)
            {
                item.X1 = Utils.ZeroClamp(Utils.Snap01(item.X1));
                item.X2 = Utils.ZeroClamp(Utils.Snap01(item.X2));
                item.Y1 = Utils.ZeroClamp(Utils.Snap01(item.Y1));
                item.Y2 = Utils.ZeroClamp(Utils.Snap01(item.Y2));
                item.Z1 = Utils.ZeroClamp(Utils.Snap01(item.Z1));
                item.Z2 = Utils.ZeroClamp(Utils.Snap01(item.Z2));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Adds half-width stair boxes for a ridge connector, covering the z range z1 to z2. The
        /// step and early-stop rules match the ridge face loop above.
        /// </summary>
        private void AddRidgeConnectChiselBoxes(List<Cuboidf> cols, AutoSlopeCornerInfo? connect, float z1, float z2, int factor)
        {
            // Nothing is added when the connector's direction already has its own ridge slope,
            // because the main loop has drawn that face.
            if (connect == null
                || RidgeInfo[BlockFacing.FromCode(connect?.Direction).Index] != null)
            {
                return;
            }
            var autoSlopeInfo = (AutoSlopeInfo)connect.Value;
            // Rotation uses the opposite of the connector's direction, as the ridge loop does for
            // faces.
            var code = BlockFacing.FromCode(connect?.Direction).Opposite.Code;
            var (stepStart, stepLength, stride, stepRise, stepOffset) = CalculateChiselStepParams(autoSlopeInfo, factor);
            int stepIndex = 0;
            for (int position = 0; position < 16 / factor; position += stride)
            {
                var (x1, x2, y1, y2) = CalculateChiselStepBox(autoSlopeInfo, stepIndex, stepStart, stepLength, stepRise, stepOffset, factor, stride, 0.5f);
                if (x1 >= x2)
                {
                    break;
                }
                var col = new Cuboidf(x1, y1, z1, x2, y2, z2);
                cols.Add(col.RotatedCopy(0, RoofBlock.GetBaseRotation(code), 0f, new Vec3d(0.5, 0.5, 0.5)).ClampTo(new Vec3f(0, 0, 0), new Vec3f(1, 1, 1)));
                if (autoSlopeInfo.Slope < 4 && position >= 16 / factor / 2 / (4 - autoSlopeInfo.Slope))
                {
                    break;
                }
                stepIndex++;
            }
        }

        /// <summary>
        /// Finds the variant code whose recipe would accept this item as the next layer, or returns
        /// the sentinel "none". A variant qualifies only if it has exactly one more layer than is
        /// already placed. Its earlier layers must match the stored history, and its next primary
        /// must match the item and offhand.
        /// </summary>
        private string CollectibleRecipeIdentifier(CollectibleObject collectible, CollectibleObject offhand = null)
        {
            if (collectible == null)
            {
                return "none";
            }
            var materials = MaterialsReadOnly;
            int count = materials != null ? materials.Count : 0;
            foreach (var (variantCode, autoRoofVariant) in RoofBlock.AutoRoofVariants)
            {
                // With two layers placed (count 2), only variants listing exactly 3 materials are
                // considered, and layer index 2 is the one checked.
                if (autoRoofVariant.Materials == null
                    || autoRoofVariant.Materials.Length != count + 1
                    || !RoofBlock.MatchesHistoryUpTo(autoRoofVariant, materials, count)
                    || !RoofBlock.MatchesPrimaryAt(autoRoofVariant, collectible, count, offhand))
                    continue;
                // The first qualifying entry wins, in AutoRoofVariants enumeration order.
                return variantCode;
            }

            return "none";
        }

        /// <summary>
        /// Uses the same lookup as placement, so the two never disagree on which items are
        /// accepted.
        /// </summary>
        public bool CanAddMaterial(CollectibleObject collectible, CollectibleObject offhand)
        {
            return CollectibleRecipeIdentifier(collectible, offhand) != "none";
        }

        /// <summary>
        /// Attempts to add the held item as the next roof layer. Every requirement is checked
        /// before anything is consumed, so a failure shows an in-game error on the client and
        /// leaves the inventory untouched. It returns true only when the layer was added.
        /// </summary>
        public bool OnCollectibleInteraction(IPlayer byPlayer, CollectibleObject collectible)
        {
            var variantCode = CollectibleRecipeIdentifier(collectible, byPlayer.InventoryManager.OffhandHotbarSlot?.Itemstack?.Collectible);
            if (variantCode != "none")
            {
                // Copies the list so the layer index below is fixed before AddMaterial changes the
                // stored materials.
                var materials = MaterialsReadOnly.ToList();
                var roofBlock = RoofBlock.AutoRoofVariants[variantCode];
                // Requirements for the layer about to be added: index 0 for the first layer, and
                // so on.
                var materialInfos = roofBlock.Materials[materials.Count];
                if (roofBlock.Offhand != null && byPlayer.InventoryManager.OffhandHotbarSlot?.Itemstack == null)
                {
                    (Owner.Api as ICoreClientAPI)?.TriggerIngameError(this, "missing-item", Lang.Get("vsroofing:missing-item"));
                    return false;
                }

                bool offhandMatches = false;

                if (roofBlock.Offhand != null)
                {
                    if (roofBlock.Offhand.Tool != null)
                    {
                        // A tool requirement matches by equal tool type on the offhand item, not
                        // by item code.
                        offhandMatches = roofBlock.Offhand.Tool == byPlayer.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible?.Tool;
                    }
                    else if (roofBlock.Offhand.Material != null)
                    {
                        // Any wildcard pattern may match. A positive quantity also requires that
                        // many items in the offhand stack, while a quantity of 0 skips the count
                        // check.
                        foreach (var code in roofBlock.Offhand.Material.Code)
                        {
                            offhandMatches = WildcardUtil.Match(code, byPlayer.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible.Code);
                            if (offhandMatches)
                            {
                                if (roofBlock.Offhand.Material.Quantity > 0
                                    && byPlayer.InventoryManager.OffhandHotbarSlot.Itemstack.StackSize < roofBlock.Offhand.Material.Quantity)
                                {
                                    (Owner.Api as ICoreClientAPI)?.TriggerIngameError(this, "missing-item", Lang.Get("vsroofing:missing-item-quantity"));
                                    return false;
                                }
                                break;
                            }
                        }
                    }
                    if (!offhandMatches)
                    {
                        (Owner.Api as ICoreClientAPI)?.TriggerIngameError(this, "wrong-item", Lang.Get("vsroofing:wrong-item"));
                        return false;
                    }
                }

                if (byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.StackSize < materialInfos.Primary.Quantity)
                {
                    (Owner.Api as ICoreClientAPI)?.TriggerIngameError(this, "missing-material", Lang.Get("vsroofing:missing-material"));
                    return false;
                }

                // The collection records exactly what this layer consumes. CheckSlopeSupport later
                // spawns its Primary and Additional stacks back as item entities.
                var materialCollection = new AutoRoofMaterialCollection();
                materialCollection.Primary = new ItemStack(collectible, materialInfos.Primary.Quantity);
                materialCollection.Additional = [];
                if (roofBlock.Offhand != null)
                {
                    if (roofBlock.Offhand.Tool != null)
                    {
                        materialCollection.OffhandTool = roofBlock.Offhand.Tool;
                    }
                    else if (roofBlock.Offhand.Material != null)
                    {
                        // The offhand stack is cloned with StackSize set to the recipe quantity,
                        // not the amount the player holds.
                        materialCollection.OffhandCollectible = byPlayer.InventoryManager.OffhandHotbarSlot.Itemstack.GetEmptyClone();
                        materialCollection.OffhandCollectible.StackSize = roofBlock.Offhand.Material.Quantity;
                    }
                }

                // Slots and amounts are gathered here and taken only after all checks pass, which
                // keeps a failed attempt free of side effects.
                var slots = new List<(ItemSlot, int)>();
                foreach (var mat in materialInfos.Additional)
                {
                    bool foundMaterial = false;
                    // Returning false from the callback ends the walk at the first slot that holds
                    // enough. Returning true keeps searching.
                    byPlayer.Entity.WalkInventory(slot =>
                    {
                        if (slot.Empty)
                        {
                            return true;
                        }
                        foreach (var code in mat.Code)
                        {
                            foundMaterial = WildcardUtil.Match(code, slot.Itemstack.Collectible.Code);
                            if (foundMaterial)
                            {
                                break;
                            }
                        }
                        if (foundMaterial)
                        {
                            if (slot.Itemstack.StackSize >= mat.Quantity)
                            {
                                slots.Add((slot, mat.Quantity));
                                var stack = new ItemStack(slot.Itemstack.Collectible, mat.Quantity);
                                materialCollection.Additional.Add(stack);
                                foundMaterial = true;
                                return false;
                            }
                            // A slot whose code matches but holds too few items does not count.
                            // The search continues, and if no later slot qualifies the flag stays
                            // false.
                            foundMaterial = false;
                        }
                        return true;
                    });
                    // Each additional requirement must be met by one single slot; amounts spread
                    // over several slots are not combined.
                    if (!foundMaterial)
                    {
                        (Owner.Api as ICoreClientAPI)?.TriggerIngameError(this, "missing-material", Lang.Get("vsroofing:missing-material"));
                        return false;
                    }
                }
                // The chosen variant must accept this block's slope before anything is taken; see
                // HasSlopeSupport.
                if (HasSlopeSupport(variantCode))
                {
                    // Items are consumed only in survival mode; other game modes place the layer
                    // for free.
                    if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
                    {
                        byPlayer.InventoryManager.ActiveHotbarSlot?.TakeOut(materialCollection.Primary.StackSize);
                        byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
                        foreach (var (slot, takeout) in slots)
                        {
                            slot.TakeOut(takeout);
                            slot.MarkDirty();
                        }
                        if (roofBlock.Offhand?.Material?.Quantity > 0)
                        {
                            byPlayer.InventoryManager.OffhandHotbarSlot?.TakeOut(roofBlock.Offhand.Material.Quantity);
                            byPlayer.InventoryManager.OffhandHotbarSlot.MarkDirty();
                        }
                    }
                    if (RoofBlock.AutoRoofVariants[variantCode].Sounds?.Place != null)
                    {
                        Owner.Api.World.PlaySoundAt(RoofBlock.AutoRoofVariants[variantCode].Sounds.Place, Owner.Pos, -0.5, null);
                    }
                    // Read before AddMaterial so the snow reset happens only when the first layer
                    // goes onto the bare frame.
                    var isFirstMaterial = materials.Count == 0;
                    AddMaterial(materialCollection);
                    if (isFirstMaterial)
                    {
                        SnowCovered = 0;
                    }
                    // Boxes are rebuilt on both sides. Mesh and texture data are rebuilt only on
                    // the client, then the variant is synced and the block marked dirty.
                    GenerateCollisionBoxes();
                    GenerateSelectionBoxes();
                    if (Owner.Api.Side == EnumAppSide.Client)
                    {
                        ClearMeshData();
                        LoadTexturesIntoAtlas();
                    }
                    SyncTypeVariant();
                    Owner.MarkDirty(true, byPlayer);
                    return true;
                }
                else
                {
                    (Owner.Api as ICoreClientAPI)?.TriggerIngameError(this, "invalid-frame", Lang.Get("invalid-frame"));
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Places one plant on a sod roof. A second plant, or a roof variant whose name lacks
        /// "sod", is refused.
        /// </summary>
        public bool OnPlantInteraction(IPlayer byPlayer, BlockPlant plant)
        {
            if (Plant != null)
            {
                return false;
            }
            if (!_roofVariant.Contains("sod"))
            {
                return false;
            }
            // Takes one item from the active slot and keeps it as the plant, whatever the other
            // arguments hold.
            Plant = byPlayer.InventoryManager.ActiveHotbarSlot?.TakeOut(1);
            byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
            Owner.MarkDirty(true, byPlayer);
            return true;
        }

        public bool OnHammerInteraction(IPlayer byPlayer)
        {
            // Each hammer use flips HardLocked, so two uses restore the starting state.
            HardLocked = !HardLocked;
            Owner.MarkDirty(false, null);
            return true;
        }

        public bool OnSawInteraction(IPlayer byPlayer, BlockSelection blockSel)
        {
            if (blockSel?.HitPosition == null)
            {
                return false;
            }
            // Shift-sawing unhides every beam. Otherwise the single beam nearest the hit point is
            // toggled.
            if (byPlayer != null && byPlayer.Entity.Controls.ShiftKey)
            {
                HiddenBeams = [];
            }
            else
            {
                var targetedBeam = FindTargetedBeam(blockSel.HitPosition.ToVec3f(), out var type, out _);
                if (targetedBeam == null)
                {
                    return false;
                }
                // Removing the key if present or adding it if absent makes each saw use a toggle.
                // The new list is assigned back to HiddenBeams.
                var list = HiddenBeams.ToList();
                var key = targetedBeam.Key();
                if (!list.Remove(key))
                {
                    list.Add(key);
                }
                HiddenBeams = list;
            }

            // Clearing mesh data and invalidating the highlight renderer makes the client redraw
            // with the new hidden set.
            if (Owner.Api.Side == EnumAppSide.Client)
            {
                ClearMeshData();
                VSRoofingModSystem.BeamHighlightRenderer?.Invalidate();
            }
            Owner.MarkDirty(true, null);
            return true;
        }

        /// <summary>
        /// Scans every beam from GenerateBeams and keeps the one whose segment lies closest to the
        /// point. It returns null, with null type and index 0, when even the closest is farther
        /// than BEAM_TARGET_MAX_DISTANCE.
        /// </summary>
        private Beam FindTargetedBeam(Vec3f point, out string beamType, out int beamIndex)
        {
            Beam found = null;
            beamType = null;
            beamIndex = 0;
            var best = float.MaxValue;
            foreach (var (type, beams) in GenerateBeams())
            {
                for (var i = 0; i < beams.Length; i++)
                {
                    var dist = Utils.DistanceToSegment(point, beams[i].Start, beams[i].End);
                    // The strict comparison keeps the earlier beam when two lie at the same
                    // distance.
                    if (dist < best)
                    {
                        best = dist;
                        found = beams[i];
                        beamType = type;
                        beamIndex = i;
                    }
                }
            }

            if (best > BEAM_TARGET_MAX_DISTANCE)
            {
                beamType = null;
                beamIndex = 0;
                return null;
            }
            return found;
        }

        /// <summary>
        /// Returns an enlarged mesh of the beam under the hit position. The key is set only when a
        /// mesh is returned, so callers can compare keys to tell when the target changes.
        /// </summary>
        public MeshData GetBeamHighlightMesh(Vec3f hitPosition, out string beamKey)
        {
            beamKey = null;
            if (hitPosition == null)
            {
                return null;
            }
            var beam = FindTargetedBeam(hitPosition, out var beamType, out var beamIndex);
            if (beam == null)
            {
                return null;
            }
            var mesh = BuildHighlightMesh(beam, beamType, beamIndex);
            if (mesh == null)
            {
                return null;
            }
            beamKey = beam.Key();
            return mesh;
        }

        /// <summary>
        /// Merges enlarged meshes of every hidden beam into one mesh. It returns null when nothing
        /// is hidden or no hidden key matches a generated beam.
        /// </summary>
        public MeshData GetHiddenBeamsHighlightMesh(out string beamKey)
        {
            beamKey = null;
            if (HiddenBeams.Count == 0)
            {
                return null;
            }

            MeshData combined = null;
            foreach (var (type, beams) in GenerateBeams())
            {
                for (var i = 0; i < beams.Length; i++)
                {
                    if (!IsBeamHidden(beams[i]))
                    {
                        continue;
                    }
                    var mesh = BuildHighlightMesh(beams[i], type, i);
                    if (mesh == null)
                    {
                        continue;
                    }
                    if (combined == null)
                    {
                        // The first mesh becomes the accumulator, and later meshes are appended
                        // onto it.
                        combined = mesh;
                    }
                    else
                    {
                        combined.AddMeshData(mesh);
                    }
                }
            }
            if (combined == null)
            {
                return null;
            }
            // The key lists every hidden beam key in stored order, so it differs whenever the
            // hidden set or its order differs.
            beamKey = "all|" + string.Join(";", HiddenBeams);
            return combined;
        }

        /// <summary>
        /// Builds the beam's mesh from the frame variant's shape, then scales it by HIGHLIGHT_SCALE
        /// so it can be drawn over the normal beam.
        /// </summary>
        private MeshData BuildHighlightMesh(Beam beam, string beamType, int beamIndex)
        {
            var shapes = (Owner.Block as RoofBlock).GetBeamMesh(_frameVariant, beamType, Frame, SnowCovered);
            if (shapes == null)
            {
                return null;
            }
            var mesh = BuildBeamMesh(shapes, beam, beamIndex);
            // The scale centre is the segment midpoint moved down by 0.125 on Y.
            var center = new Vec3f(
                (beam.Start.X + beam.End.X) / 2f,
                (beam.Start.Y + beam.End.Y) / 2f - 0.125f,
                (beam.Start.Z + beam.End.Z) / 2f
            );
            mesh.Scale(center, HIGHLIGHT_SCALE, HIGHLIGHT_SCALE, HIGHLIGHT_SCALE);
            return mesh;
        }

        private bool IsBeamHidden(Beam beam)
        {
            return HiddenBeams.Contains(beam.Key());
        }

        /// <summary>
        /// Strips the roof down to its frame when the current variant no longer supports the slope.
        /// It returns true only when it stripped something.
        /// </summary>
        private bool CheckSlopeSupport()
        {
            if (MaterialsReadOnly.Count > 0 && HasSlopeSupport(_roofVariant) == false)
            {
                // Items are spawned only on the server, so they are not duplicated on the client.
                // The lists are cleared on both sides.
                if (Owner.Api?.Side == EnumAppSide.Server)
                {
                    foreach (var materialCollection in Materials)
                    {
                        Owner.Api.World.SpawnItemEntity(materialCollection.Primary, Owner.Pos.ToVec3d());
                        if (materialCollection.Additional != null)
                        {
                            foreach (var additional in materialCollection.Additional)
                            {
                                Owner.Api.World.SpawnItemEntity(additional, Owner.Pos.ToVec3d());
                            }
                        }
                    }
                    if (Plant != null)
                    {
                        Owner.Api.World.SpawnItemEntity(Plant, Owner.Pos.ToVec3d());
                    }
                }
                ClearMaterials();
                Plant = null;
                if (Owner.Api.Side == EnumAppSide.Server)
                {
                    Owner.MarkDirty(false, null);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks whether a variant's SlopeMin..SlopeMax range covers this block's slope. The
        /// string "None" is always rejected.
        /// </summary>
        public bool HasSlopeSupport(string variant)
        {
            if (variant == "None")
            {
                return false;
            }
            if (RoofType == AutoRoofType.Simple || RoofType == AutoRoofType.Eave)
            {
                // Simple and Eave roofs only have Info.Slope to check.
                return RoofBlock.AutoRoofVariants[variant].SlopeMax >= Info.Slope && RoofBlock.AutoRoofVariants[variant].SlopeMin <= Info.Slope;
            }
            // Ridges must cover the lowest and highest slope among all ridge faces and connectors.
            // For example, slopes 2 and 3 need SlopeMin at most 2 and SlopeMax at least 3. With
            // nothing present, the start values 0 and 5 remain.
            var maxSlope = 0;
            var minSlope = 5;
            foreach (var item in RidgeInfo)
            {
                if (item != null)
                {
                    var value = item.Value;
                    maxSlope = Math.Max(maxSlope, value.Slope);
                    minSlope = Math.Min(minSlope, value.Slope);
                }
            }
            foreach (var (first, second) in RidgeConnectInfo)
            {
                if (first != null)
                {
                    var firstSlope = (AutoSlopeInfo)first.Value;
                    maxSlope = Math.Max(maxSlope, firstSlope.Slope);
                    minSlope = Math.Min(minSlope, firstSlope.Slope);
                }
                if (second != null)
                {
                    var secondSlope = (AutoSlopeInfo)second.Value;
                    maxSlope = Math.Max(maxSlope, secondSlope.Slope);
                    minSlope = Math.Min(minSlope, secondSlope.Slope);
                }
            }
            return RoofBlock.AutoRoofVariants[variant].SlopeMax >= maxSlope && RoofBlock.AutoRoofVariants[variant].SlopeMin <= minSlope;
        }

        /// <summary>
        /// Decides whether a block may be used as fill. An explicit canChisel attribute decides
        /// first: true accepts and false rejects. Without it, chiseled blocks, non-cube shapes and
        /// decor blocks are rejected.
        /// </summary>
        public bool IsValidFillMaterial(Block block)
        {
            var exists = (block.Attributes?["canChisel"].Exists == true);
            var canChisel = (block.Attributes?["canChisel"].AsBool() == true);
            if (canChisel == true)
            {
                return true;
            }
            // Reached only when canChisel is false. Checking that the attribute exists separates
            // an explicit false from a missing attribute.
            if (exists && canChisel == false)
            {
                return false;
            }
            if (block is BlockChisel)
            {
                return false;
            }
            // A block that is not drawn as a cube is still accepted if its shape is the basic cube
            // shape.
            if (block.DrawType != EnumDrawType.Cube)
            {
                if (block.Shape?.Base.Path != "block/basic/cube")
                {
                    return false;
                }
            }
            if (block.HasBehavior<BlockBehaviorDecor>())
            {
                return false;
            }
            return true;
        }
    }
}
