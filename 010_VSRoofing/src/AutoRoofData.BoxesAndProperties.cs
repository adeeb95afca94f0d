/*
 * Works out the shape and the per-face behaviour of a roof block that shapes itself from its slope
 * data. Selection boxes are built for each roof type from Info, CornerInfo and the four ridge
 * sides, then rotated by the block's "side" variant. Collision boxes reuse the selection boxes,
 * except for a bare frame when the config lets players fall through it. Side solidity, ambient
 * occlusion, heat and sound retention and collision lists hand over to the owning chisel entity's
 * voxels when it has any. Material changes go through UpdateRoofVariant, which refreshes the
 * cached variant key and reports light-absorption changes, and through SyncTypeVariant, which
 * swaps the block between its bare and filled variants and repairs the rain height map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VSRoofing
{
    public partial class AutoRoofData : IRotatable
    {
        /// <summary>
        /// Builds selection boxes in block-local 0..1 space. A Ridge block gets one box whose
        /// height covers every attached slope. Full and Eave blocks get one box per half step, two
        /// for Full and only the upper one for Eave, doubled for corners. An InnerRidge corner gets
        /// a full cube. Any other roof type, or a Full or Eave corner type not matched below,
        /// returns an empty array.
        /// </summary>
        public Cuboidf[] CreateSelectionBoxesFromInfo()
        {
            List<Cuboidf> boxes = new();
            switch (RoofType)
            {
                case AutoRoofType.Ridge:
                    // T and B hold the lowest box bottom and the highest box top; starting them at
                    // 1 and 0 lets the first side found set both. C, D, E and F are the x and z
                    // minimum and maximum, which the eave variants below trim to 0.5.
                    float ridgeSelT = 1;
                    float ridgeSelB = 0;

                    float ridgeSelC = 0;
                    float ridgeSelD = 0;

                    float ridgeSelE = 1;
                    float ridgeSelF = 1;
                    for (int i = 0; i < 4; i++)
                    {
                        // Each side's height uses its own ridge slope, then the clockwise
                        // connection, then the counter-clockwise one; a side with none of these
                        // leaves the height range unchanged.
                        AutoSlopeInfo? ridgeSlope = RidgeInfo[i];
                        (AutoSlopeCornerInfo? cwConnect, AutoSlopeCornerInfo? ccwConnect) = RidgeConnectInfo[i];

                        AutoSlopeInfo? sideSlope = ridgeSlope ?? cwConnect;
                        sideSlope ??= ccwConnect;

                        if (sideSlope != null)
                        {
                            AutoSlopeInfo roofSegment = sideSlope.Value;
                            // Values before halving: slope 1 gives 1/3, slope 2 gives 1/2, and
                            // slopes 3 to 5 give 1 because the divisor is clamped to at least 1.
                            // Slope 3 then halves to 0.5, so with no top offset its box spans y 0
                            // to 0.5; slope 4 stays at 1 and spans 0 to 1.
                            float roofSegmentStep = 1f / Math.Max(4f - roofSegment.Slope, 1);
                            float roofSegmentTopOffset = roofSegment.Slope < 3 ? HEIGHT_DEPTH_OFFSET[roofSegment.Slope - 1, (int)roofSegment.Placement] * 2f : 0f;

                            if (roofSegment.Slope <= 3)
                            {
                                roofSegmentStep /= 2f; //half steps
                            }
                            else if (roofSegment.Slope == 5 && roofSegment.Placement == AutoSlopePlacement.Middle)
                            {
                                roofSegmentStep /= 2f; //half steps
                            }

                            // The side's box starts topOffset steps up and is one step tall.
                            float boxIT = roofSegmentTopOffset * roofSegmentStep;
                            float boxIB = roofSegmentTopOffset * roofSegmentStep + roofSegmentStep;

                            ridgeSelT = Math.Min(ridgeSelT, boxIT);
                            ridgeSelB = Math.Max(ridgeSelB, boxIB);
                        }

                        // An eave on side i halves the box along one horizontal axis: sides 0 and
                        // 2 move an x bound, sides 1 and 3 move a z bound, and Right moves the
                        // opposite bound from Left on the same side.
                        if (RidgeRoofInfo[i] == EaveVariant.Left)
                        {
                            if (i == 0)
                            {
                                ridgeSelC = 0.5f;
                            }
                            else if (i == 2)
                            {
                                ridgeSelE = 0.5f;
                            }
                            else if (i == 1)
                            {
                                ridgeSelD = 0.5f;
                            }
                            else
                            {
                                ridgeSelF = 0.5f;
                            }
                        }
                        else if (RidgeRoofInfo[i] == EaveVariant.Right)
                        {
                            if (i == 0)
                            {
                                ridgeSelE = 0.5f;
                            }
                            else if (i == 2)
                            {
                                ridgeSelC = 0.5f;
                            }
                            else if (i == 1)
                            {
                                ridgeSelF = 0.5f;
                            }
                            else
                            {
                                ridgeSelD = 0.5f;
                            }
                        }
                    }

                    float ridgeStepN = ridgeSelT;
                    float ridgeStepX = ridgeSelB;

                    // Cuboidf takes x1, y1, z1, x2, y2, z2, so the ridge box spans C..E in x, T..B
                    // in y and D..F in z.
                    boxes.Add(new Cuboidf(ridgeSelC, ridgeStepN, ridgeSelD, ridgeSelE, ridgeStepX, ridgeSelF));
                    break;
                case AutoRoofType.Full:
                case AutoRoofType.Eave:
                    // Covers plain slopes, outer corners and inner corners that end in an eave;
                    // each box is built facing a base direction and then rotated about the block
                    // centre to match the "side" variant.
                    if (RoofCornerType is AutoSlopeCornerType.None or AutoSlopeCornerType.Outer || HasEaveInnerCorner)
                    {
                        // stepA scales height and stepB scales depth. For example, slope 2 gives
                        // stepA 0.5 and stepB 1, and slope 5 gives stepA 1 and stepB 1/3. Each
                        // half of a step becomes one box.
                        float stepA = 1f / Math.Max(4f - Info.Slope, 1); //1f == x0.25, 2f=0.5
                        float stepB = 1f / Math.Max(Info.Slope - 2f, 1);
                        float occupiedStepA = stepA / 2f;
                        float occupiedStepB = stepB / 2f;
                        // i = 0 is the lower half step and i = 1 the upper one; Eave starts at 1,
                        // so it keeps only the upper half box.
                        for (int i = RoofType == AutoRoofType.Full ? 0 : 1; i < 2; i++)
                        {
                            float occStepA = occupiedStepA * i;
                            float occStepB = occupiedStepB * i;
                            // HEIGHT_DEPTH_OFFSET moves the box by that many steps, chosen by
                            // placement. Shallow slopes 1 and 2 move it in height, steep slopes 4
                            // and 5 move it in depth, and slope 3 moves it in neither.
                            float transformedPosA = Info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[Info.Slope - 1, (int)Info.Placement] : 0; //'-1' because array is 0-indexed
                            float transformedPosB = Info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - Info.Slope, (int)Info.Placement] : 0; //'5' because 5-5=0, 5-4=1

                            // For slope 4 with a depth offset p: stepA is 1 and stepB is 0.5. So i
                            // = 0 gives x from 0.5p to 0.25 + 0.5p and y 0 to 0.5, and i = 1 gives
                            // x 0.25 + 0.5p to 0.5 + 0.5p and y 0.5 to 1.
                            float offsetA = occStepB + transformedPosB * stepB;
                            float offsetB = occStepA + transformedPosA * stepA;
                            // Without a side eave the z range covers the full width. A Left eave
                            // gives 0 to 0.5. Any other eave variant gives the half between 0.5
                            // and 1, passed as 1 then 0.5.
                            float offsetX = SideEaveVariant == EaveVariant.None ? 0f : SideEaveVariant == EaveVariant.Left ? 0f : 1;

                            float offsetC = occStepB + occupiedStepB + transformedPosB * stepB;
                            float offsetD = occStepA + occupiedStepA + transformedPosA * stepA;
                            float offsetY = SideEaveVariant == EaveVariant.None ? 1 : 0.5f;
                            // For an outer corner, the z range is bounded by the box's own x
                            // start, on the end chosen by whether the corner direction is
                            // clockwise from "side". A mirrored copy is added below and rotated to
                            // the corner's direction, so each of the two meeting slopes gets a
                            // box.
                            if (RoofCornerType == AutoSlopeCornerType.Outer)
                            {
                                BlockFacing cwFacing = BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCW();
                                if (cwFacing == BlockFacing.FromCode(CornerInfo?.Direction))
                                {
                                    offsetX = offsetA;
                                }
                                else
                                {
                                    offsetX = 1f - offsetA;
                                    offsetY = 0;
                                }
                            }
                            boxes.Add(new Cuboidf(offsetA, offsetB, offsetX, offsetC, offsetD, offsetY)
                            .RotatedCopy(0, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]), 0, new Vec3d(0.5, 0.5, 0.5)));

                            if (RoofCornerType == AutoSlopeCornerType.Outer)
                            {
                                // Mirroring z as 1 minus the value swaps which edge the strip
                                // touches before it is rotated to the corner direction.
                                offsetX = 1 - offsetX;
                                offsetY = 1 - offsetY;
                                boxes.Add(new Cuboidf(offsetA, offsetB, offsetX, offsetC, offsetD, offsetY)
                                .RotatedCopy(0, RoofBlock.GetBaseRotation(CornerInfo?.Direction), 0, new Vec3d(0.5, 0.5, 0.5)));
                            }
                        }
                        break;
                    }
                    // An inner corner that does not end in an eave joins the block's own slope
                    // with the corner's slope; each iteration adds one box for each slope, each
                    // rotated to its own direction.
                    if (RoofCornerType is AutoSlopeCornerType.Inner)
                    {
                        AutoSlopeCornerInfo cornerInfo = CornerInfo!.Value;
                        BlockFacing ccwFacing = BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCCW();
                        // steeper is true when the corner direction is counter-clockwise from
                        // "side"; it decides which end of z each of the two boxes is bounded at.
                        bool steeper = ccwFacing == BlockFacing.FromCode(cornerInfo.Direction);
                        (float xStep, float zStep) = (1f / Math.Max(4 - Info.Slope, 1), 1f / Math.Max(Info.Slope - 2, 1));
                        (float xOcc, float zOcc) = (xStep / 2, zStep / 2);
                        (float xxStep, float zzStep) = (1f / Math.Max(4 - cornerInfo.Slope, 1), 1f / Math.Max(cornerInfo.Slope - 2, 1));
                        (float xxcStep, float zzcStep) = (xxStep / 2, zzStep / 2);
                        for (int i = RoofType == AutoRoofType.Full ? 0 : 1; i < 2; i++)
                        {
                            float xOccStep = xOcc * i;
                            float zOccStep = zOcc * i;
                            float transformedPosA = Info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[Info.Slope - 1, (int)Info.Placement] : 0; //'-1' because array is 0-indexed
                            float transformedPosB = Info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - Info.Slope, (int)Info.Placement] : 0; //'5' because 5-5=0, 5-4=1

                            float xxcOffsetStep = xxcStep * i;
                            float zzcOffsetStep = zzcStep * i;
                            float transformedPosAA = cornerInfo.Slope < 3 ? HEIGHT_DEPTH_OFFSET[cornerInfo.Slope - 1, (int)cornerInfo.Placement] : 0; //'-1' because array is 0-indexed
                            float transformedPosAB = cornerInfo.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - cornerInfo.Slope, (int)cornerInfo.Placement] : 0; //'5' because 5-5=0, 5-4=1

                            float offsetA = zOccStep + transformedPosB * zStep;
                            float offsetB = xOccStep + transformedPosA * xStep;
                            // The main box's z limit is the x end of the corner slope's box for
                            // the same half step, and offsetZ and offsetW below use the main box's
                            // x end. The two boxes therefore stop at each other's edge instead of
                            // both spanning the full width.
                            float offsetX = steeper ? 1f - (zzcStep + zzcOffsetStep + transformedPosAB * zzStep) : 0;

                            float offsetC = zOccStep + zOcc + transformedPosB * zStep;
                            float offsetD = xOccStep + xOcc + transformedPosA * xStep;
                            float offsetY = steeper ? 1 : zzcStep + zzcOffsetStep + transformedPosAB * zzStep;

                            boxes.Add(new Cuboidf(offsetA, offsetB, offsetX, offsetC, offsetD, offsetY)
                                .RotatedCopy(0, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]), 0, new Vec3d(0.5, 0.5, 0.5)));

                            // The corner slope's box is built the same way from its own slope and
                            // placement, then rotated to the corner direction.
                            float offsetE = zzcOffsetStep + transformedPosAB * zzStep;
                            float offsetF = xxcOffsetStep + transformedPosAA * xxStep;
                            float offsetZ = !steeper ? 1f - (zOccStep + zOcc + transformedPosB * zStep) : 0;

                            float offsetG = zzcOffsetStep + zzcStep + transformedPosAB * zzStep;
                            float offsetH = xxcOffsetStep + xxcStep + transformedPosAA * xxStep;
                            float offsetW = !steeper ? 1 : zOccStep + zOcc + transformedPosB * zStep;

                            boxes.Add(new Cuboidf(offsetE, offsetF, offsetZ, offsetG, offsetH, offsetW)
                                .RotatedCopy(0, RoofBlock.GetBaseRotation(cornerInfo.Direction), 0, new Vec3d(0.5, 0.5, 0.5)));
                        }
                        break;
                    }
                    // An InnerRidge corner takes the whole block as its selection box.
                    if (RoofCornerType is AutoSlopeCornerType.InnerRidge)
                    {
                        boxes.Add(new Cuboidf(0, 0, 0, 1, 1, 1));
                    }
                    break;
            }
            return boxes.ToArray();
        }
        /// <summary>
        /// Returns custom collision boxes only for a bare Full or Eave slope with no materials and
        /// no corner, and only when FallThroughFrames is on. Every other case collides exactly like
        /// its selection boxes.
        /// </summary>
        public Cuboidf[] CreateCollisionBoxesFromInfo()
        {
            if (VSRoofingModSystem.Config.FallThroughFrames && MaterialsReadOnly.Count == 0)
            {
                if (RoofType is AutoRoofType.Full or AutoRoofType.Eave)
                {
                    if (RoofCornerType == AutoSlopeCornerType.None)
                    {
                        List<Cuboidf> boxes = new();
                        float stepA = 1f / Math.Max(4f - Info.Slope, 1); //1f == x0.25, 2f=0.5
                        float stepB = 1f / Math.Max(Info.Slope - 2f, 1);
                        // Each half step becomes two thin strips along the z edges instead of one
                        // full-width box, which leaves the middle open. A strip is 0.125 wide
                        // where LeftBeam or RightBeam is set and 0.0625 wide otherwise.
                        float outerOffsetX = RoofInfo.LeftBeam ? 0.125f : 0.0625f; //if its full u can reach further
                        float innerOffsetX = RoofInfo.RightBeam ? 0.125f : 0.0625f;
                        float occupiedStepA = stepA / 2f;
                        float occupiedStepB = stepB / 2f;
                        for (int i = RoofType == AutoRoofType.Full ? 0 : 1; i < 2; i++)
                        {
                            float occStepA = occupiedStepA * i;
                            float occStepB = occupiedStepB * i;
                            float transformedPosA = Info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[Info.Slope - 1, (int)Info.Placement] : 0; //'-1' because array is 0-indexed
                            float transformedPosB = Info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - Info.Slope, (int)Info.Placement] : 0; //'5' because 5-5=0, 5-4=1
                            float offsetA = occStepB + transformedPosB * stepB;
                            float offsetB = occStepA + transformedPosA * stepA;
                            float offsetX = 0;

                            float offsetC = occStepB + occupiedStepB + transformedPosB * stepB;
                            float offsetD = occStepA + occupiedStepA + transformedPosA * stepA;
                            float offsetY = 1;
                            // The first strip runs from z 0 to the outer width and the second from
                            // 1 minus the inner width to 1. With no beams these are 0..0.0625 and
                            // 0.9375..1.
                            offsetY = outerOffsetX;
                            boxes.Add(new Cuboidf(offsetA, offsetB, offsetX, offsetC, offsetD, offsetY)
                            .RotatedCopy(0, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]), 0, new Vec3d(0.5, 0.5, 0.5)));

                            offsetX = 1 - innerOffsetX;
                            offsetY = 1;
                            boxes.Add(new Cuboidf(offsetA, offsetB, offsetX, offsetC, offsetD, offsetY)
                            .RotatedCopy(0, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]), 0, new Vec3d(0.5, 0.5, 0.5)));
                        }
                        return boxes.ToArray();
                    }
                }
            }
            return CreateSelectionBoxesFromInfo();
        }

        /// <summary>
        /// The stored SelectionBoxes and CollisionBoxes arrays change only when these are called,
        /// so they follow slope, corner, eave or material changes only after a call.
        /// </summary>
        public void GenerateSelectionBoxes() => SelectionBoxes = CreateSelectionBoxesFromInfo();
        public void GenerateCollisionBoxes() => CollisionBoxes = CreateCollisionBoxesFromInfo();

        /// <summary>
        /// Ridge blocks report the largest slope among their ridge sides and both corner
        /// connections, or 0 when all are null; every other roof type reports Info.Slope.
        /// </summary>
        public int MaximumSlope()
        {
            switch (RoofType)
            {
                case AutoRoofType.Ridge:
                    int maxSlope = 0;
                    foreach (AutoSlopeInfo? slopeInfo in RidgeInfo)
                    {
                        if (slopeInfo != null)
                        {
                            AutoSlopeInfo slope = slopeInfo.Value;
                            maxSlope = Math.Max(maxSlope, slope.Slope);
                        }
                    }

                    foreach ((AutoSlopeCornerInfo? _slopeCornerInfoA, AutoSlopeCornerInfo? _slopeCornerInfoB) in RidgeConnectInfo)
                    {
                        (AutoSlopeCornerInfo? slopeCornerInfoA, AutoSlopeCornerInfo? slopeCornerInfoB) = (_slopeCornerInfoA, _slopeCornerInfoB);
                        if (slopeCornerInfoA != null)
                        {
                            AutoSlopeInfo slope = slopeCornerInfoA.Value;
                            maxSlope = Math.Max(maxSlope, slope.Slope);
                        }
                        if (slopeCornerInfoB != null)
                        {
                            AutoSlopeInfo slope = slopeCornerInfoB.Value;
                            maxSlope = Math.Max(maxSlope, slope.Slope);
                        }
                    }
                    return maxSlope;
            }
            return Info.Slope;
        }
        /// <summary>
        /// A block that is not a RoofBlock with a "side" variant emits no side ambient occlusion.
        /// Chiselled voxels, when present, decide per face. Otherwise every face except the top
        /// emits it.
        /// </summary>
        public bool DoEmitSideAoAutoRoof(int facing)
        {
            if (Owner.Block is not RoofBlock || !Owner.Block.Variant.ContainsKey("side"))
            {
                return false;
            }

            if (Owner is BlockEntityChisel chisel && chisel.VoxelCuboids.Count > 0)
            {
                return chisel.DoEmitSideAo(facing);
            }

            return facing != BlockFacing.UP.Index;
        }
        /// <summary>
        /// The checks run in order. A bare frame is solid only where chiselled voxels make it so,
        /// and an Eave is never solid. A filled slope is solid on its bottom, its "side" face and a
        /// non-eave inner corner's second face, and chisel voxels decide the remaining faces.
        /// </summary>
        public bool SideIsSolid(int faceIndex)
        {
            if (Owner.Block is not RoofBlock || !Owner.Block.Variant.ContainsKey("side"))
            {
                return false;
            }
            if (MaterialsReadOnly.Count == 0)
            {
                if (Owner is BlockEntityChisel chisel)
                {
                    if (chisel.VoxelCuboids.Count > 0)
                    {
                        return chisel.sideAlmostSolid[faceIndex];
                    }
                }
                return false;
            }

            if (RoofType == AutoRoofType.Eave)
            {
                return false;
            }

            if (faceIndex == BlockFacing.DOWN.Index ||
                faceIndex == BlockFacing.FromCode(Owner.Block.Variant["side"]).Index)
            {
                return true;
            }

            if (RoofCornerType == AutoSlopeCornerType.Inner &&
                !HasEaveInnerCorner &&
                 faceIndex == BlockFacing.FromCode(CornerInfo?.Direction).Index)
            {
                return true;
            }

            if (Owner is BlockEntityChisel chisel2)
            {
                if (chisel2.VoxelCuboids.Count > 0)
                {
                    return chisel2.sideAlmostSolid[faceIndex];
                }
            }
            return false;
        }
        /// <summary>
        /// Chisel collision boxes are appended to the stored roof boxes so both the roof shape and
        /// any carved voxels collide; without voxels the stored array itself is returned.
        /// </summary>
        public Cuboidf[] GetCollisionBoxesAutoRoof(IBlockAccessor blockAccessor, BlockPos pos)
        {
            if (Owner is BlockEntityChisel chisel)
            {
                if (chisel.VoxelCuboids.Count > 0)
                {
                    return CollisionBoxes.Append(chisel.GetCollisionBoxes(blockAccessor, pos));
                }
            }
            return CollisionBoxes;
        }

        /// <summary>
        /// A null material equals none of the listed values, so an unknown block does not count as
        /// cooling.
        /// </summary>
        private static bool IsCoolingMaterial(EnumBlockMaterial? material)
        {
            return material == EnumBlockMaterial.Ore || material == EnumBlockMaterial.Stone || material == EnumBlockMaterial.Soil
                || material == EnumBlockMaterial.Ceramic;
        }

        /// <summary>
        /// Returns 0 outside a RoofBlock with a "side" variant, or when there is no API. Where
        /// chisel voxels apply, heat gives 1, or -1 when the first chiselled block's material is
        /// ore, stone, soil or ceramic, and sound gives 10.
        /// </summary>
        public int GetRetention(BlockFacing facing, EnumRetentionType type)
        {
            if (Owner.Block is not RoofBlock || !Owner.Block.Variant.ContainsKey("side") || Owner.Api == null)
            {
                return 0;
            }
            int[] blockIds = (Owner as BlockEntityChisel)?.BlockIds;
            //if not, basic
            if (MaterialsReadOnly.Count == 0)
            {
                if (Owner is BlockEntityChisel chisel)
                {
                    if (chisel.VoxelCuboids.Count > 0)
                    {
                        // With ChiselBlockAlwaysInsulates set, any voxels count. Otherwise the
                        // face or its opposite must be almost solid, and the voxels must fill at
                        // least half the block's volume.
                        if (VSRoofingModSystem.Config.ChiselBlockAlwaysInsulates)
                        {
                            if (type == EnumRetentionType.Sound)
                            {
                                return 10;
                            }
                            return !IsCoolingMaterial(Owner.Api?.World?.GetBlock(blockIds[0])?.BlockMaterial) ? 1 : -1;
                        }
                        else
                        {
                            if (blockIds != null)
                                if (chisel.sideAlmostSolid[facing.Index] || chisel.sideAlmostSolid[facing.Opposite.Index])
                                    if (blockIds.Length > 0 && chisel.VolumeRel >= 0.5f)
                                    {
                                        if (type == EnumRetentionType.Sound)
                                        {
                                            return 10;
                                        }
                                        return !IsCoolingMaterial(Owner.Api?.World?.GetBlock(blockIds[0])?.BlockMaterial) ? 1 : -1;
                                    }
                        }
                    }
                }
                return 0;
            }
            //if autoroof
            if ((facing == BlockFacing.DOWN || facing == BlockFacing.FromCode(Owner.Block.Variant["side"])) ||
                (RoofCornerType == AutoSlopeCornerType.Inner && !HasEaveInnerCorner &&
                 facing == BlockFacing.FromCode(CornerInfo?.Direction)))
            {
                // A filled slope retains only on its bottom, its "side" face and a non-eave inner
                // corner's second face. There the variant's Retention is used as is for heat and
                // as its absolute value times ten for sound, so -2 gives -2 and 20. A missing
                // variant or a zero Retention returns 0 without checking chisel voxels.
                if (RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out AutoRoofVariant roofVariant))
                {
                    if (roofVariant.Retention != 0)
                    {
                        return type == EnumRetentionType.Sound ? Math.Abs(roofVariant.Retention) * 10 : roofVariant.Retention;
                    }
                }
                return 0;
            }
            //default action (fallthrough)
            if (Owner is BlockEntityChisel chisel2)
            {
                // Other faces of a filled slope fall back to the same chisel voxel rules used for
                // a bare frame.
                if (chisel2.VoxelCuboids.Count > 0)
                {
                    if (VSRoofingModSystem.Config.ChiselBlockAlwaysInsulates)
                    {
                        if (type == EnumRetentionType.Sound)
                        {
                            return 10;
                        }
                        return !IsCoolingMaterial(Owner.Api?.World?.GetBlock(blockIds[0])?.BlockMaterial) ? 1 : -1;
                    }
                    else
                    {
                        if (blockIds != null)
                            if (chisel2.sideAlmostSolid[facing.Index] || chisel2.sideAlmostSolid[facing.Opposite.Index])
                                if (blockIds.Length > 0 && chisel2.VolumeRel >= 0.5f)
                                {
                                    if (type == EnumRetentionType.Sound)
                                    {
                                        return 10;
                                    }
                                    return !IsCoolingMaterial(Owner.Api?.World?.GetBlock(blockIds[0])?.BlockMaterial) ? 1 : -1;
                                }
                    }
                }
            }
            return 0;
        }
        /// <summary>
        /// Either roofing materials or any chiselled voxel counts as filled.
        /// </summary>
        public bool IsFilled => MaterialsReadOnly.Count > 0 || Owner is BlockEntityChisel chisel && chisel.VoxelCuboids.Count > 0;

        /// <summary>
        /// Keeps the block's "type" variant matching IsFilled by exchanging the block for its
        /// "filled" or "bare" counterpart. Nothing happens when the block has no "type" variant,
        /// when it already matches, or when the counterpart block is not found.
        /// </summary>
        public void SyncTypeVariant()
        {
            if (Owner.Block is not RoofBlock || !Owner.Block.Variant.ContainsKey("type"))
            {
                return;
            }
            string fillType = IsFilled ? "filled" : "bare";
            if (Owner.Block.Variant["type"] == fillType)
            {
                return;
            }

            Block replacementBlock = Owner.Api?.World.GetBlock(Owner.Block.CodeWithVariant("type", fillType));
            if (replacementBlock != null)
            {
                // The old block is kept from before the exchange so its rain permeability can be
                // compared with the replacement's.
                Block oldBlock = Owner.Block;
                Owner.Api.World.BlockAccessor.ExchangeBlock(replacementBlock.Id, Owner.Pos);

                // Update rain height map if rain permeability changed
                UpdateRainHeightMap(Owner.Api.World.BlockAccessor, oldBlock, replacementBlock, Owner.Pos);
            }
        }

        /// <summary>
        /// Updates the column's rain height after a block swap. A blocking block raises the height
        /// to at least its own y. A block that stopped blocking, and was the recorded top, lowers
        /// it to the first non-permeable block found below, or to y 0.
        /// </summary>
        private static void UpdateRainHeightMap(IBlockAccessor blockAccessor, Block oldBlock, Block newBlock, BlockPos pos)
        {
            IMapChunk mapchunk = blockAccessor.GetMapChunkAtBlockPos(pos);
            if (mapchunk == null)
            {
                return;
            }

            // Indexes the chunk's 2D map by local x and z. With a chunk size of 32, x 33 and z 70
            // give local 1 and 6, so the index is 6 * 32 + 1 = 193.
            int index2d = (pos.Z & GlobalConstants.ChunkSizeMinusOne) * GlobalConstants.ChunkSize + (pos.X & GlobalConstants.ChunkSizeMinusOne);
            int rainY = mapchunk.RainHeightMap[index2d];

            if (!newBlock.RainPermeable)
            {
                // Block became non-rain-permeable, update rain height map
                mapchunk.RainHeightMap[index2d] = (ushort)Math.Max(rainY, pos.Y);
            }
            else if (!oldBlock.RainPermeable && rainY == pos.Y && pos.Y > 0)
            {
                // Block became rain-permeable, recalculate rain height
                BlockPos posDown = pos.Copy();
                posDown.Y = pos.Y - 1;
                // The search stops at y 0 even if that block is permeable.
                while (posDown.Y > 0 && blockAccessor.GetBlock(posDown, BlockLayersAccess.FluidOrSolid).RainPermeable)
                {
                    posDown.Y--;
                }
                mapchunk.RainHeightMap[index2d] = (ushort)posDown.Y;
            }

            // The map chunk is marked dirty after either check, even when no height changed.
            mapchunk.MarkDirty();
        }
        /// <summary>
        /// Materials take priority over the frame. The roof variant's material is used when
        /// materials exist and the variant is found, then the frame's material, and Wood when
        /// neither lookup succeeds.
        /// </summary>
        public EnumBlockMaterial GetBlockMaterial()
        {
            if (MaterialsReadOnly.ToList().Count > 0 &&
                RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out AutoRoofVariant roofVariant))
            {
                return roofVariant.BlockMaterial;
            }
            if (Frame != null &&
                RoofBlock.Frames.TryGetValue(_frameVariant, out AutoRoofFrame frame))
            {
                return frame.BlockMaterial;
            }
            return EnumBlockMaterial.Wood;
        }
        /// <summary>
        /// Uses the same priority as GetBlockMaterial and falls back to a default BlockSounds.
        /// </summary>
        public BlockSounds GetRoofSounds()
        {
            if (MaterialsReadOnly.ToList().Count > 0 &&
                RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out AutoRoofVariant roofVariant))
            {
                return roofVariant.Sounds;
            }
            if (Frame != null &&
                RoofBlock.Frames.TryGetValue(_frameVariant, out AutoRoofFrame frame))
            {
                return frame.Sounds;
            }
            return new BlockSounds();
        }
        /// <summary>
        /// With materials present only a materials source is tried, and without them only a frame
        /// source. A variant that is not found therefore yields null rather than the other source.
        /// The snow value passed here is 0.
        /// </summary>
        public ITexPositionSource GenerateBlockTextureSource()
        {
            List<AutoRoofMaterialCollection> mats = MaterialsReadOnly.ToList();
            if (mats.Count > 0)
            {
                if (_roofVariant != null && RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out AutoRoofVariant roofVariant) && roofVariant != null)
                {
                    MaterialsTextureSource matTex = new(Owner.Api as ICoreClientAPI, mats, roofVariant, Owner.Pos, 0);
                    return matTex; //FrameTextureSource or MaterialsTextureSource
                }
            }
            else
            {
                if (Frame != null &&
                    RoofBlock.Frames.TryGetValue(_frameVariant, out AutoRoofFrame frame) && frame != null)
                {
                    FrameTextureSource matTex = new(Owner.Api as ICoreClientAPI, Frame, frame, 0);
                    return matTex; //FrameTextureSource or MaterialsTextureSource
                }
            }
            return null;
        }
        /// <summary>
        /// Loads both the frame's and the materials' textures when both exist, using the current
        /// SnowCovered value. It does nothing when the API is not a client API.
        /// </summary>
        private void LoadTexturesIntoAtlas()
        {
            ICoreClientAPI capi = Owner.Api as ICoreClientAPI;
            if (capi == null)
            {
                return;
            }

            if (Frame != null &&
                    RoofBlock.Frames.TryGetValue(_frameVariant, out AutoRoofFrame frame))
            {
                FrameTextureSource matTex = new(capi, Frame, frame, SnowCovered);
                matTex.LoadIntoAtlas(frame.Textures.Keys);
                if (frame.TexturesFromMaterial != null)
                {
                    matTex.LoadIntoAtlas(frame.TexturesFromMaterial.Keys);
                }
                if (frame.TexturesByMaterial != null)
                {
                    matTex.LoadIntoAtlas(frame.TexturesByMaterial.Keys);
                }
            }
            List<AutoRoofMaterialCollection> mats = MaterialsReadOnly.ToList();
            if (mats.Count > 0 &&
                    RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out AutoRoofVariant roofVariant))
            {

                MaterialsTextureSource matTex = new(capi, mats, roofVariant, Owner.Pos, SnowCovered);
                matTex.LoadIntoAtlas(roofVariant.Textures.Keys);
                if (roofVariant.TexturesFromMaterial != null)
                {
                    matTex.LoadIntoAtlas(roofVariant.TexturesFromMaterial.Keys);
                }
                if (roofVariant.TexturesByMaterial != null)
                {
                    matTex.LoadIntoAtlas(roofVariant.TexturesByMaterial.Keys);
                }
            }
        }

        /// <summary>
        /// LightAbsorption is read before the variant changes so MarkLightAbsorptionChanged can
        /// compare the old and new values.
        /// </summary>
        private void UpdateRoofVariant()
        {
            int oldAbsorption = LightAbsorption;

            if (MaterialsReadOnly.Count == 0)
            {
                _roofVariant = "None";
            }
            else
            {
                _roofVariant = RoofBlock.RoofVariant(MaterialsReadOnly, false);
            }

            MarkLightAbsorptionChanged(oldAbsorption);
        }

        /// <summary>
        /// The block accessor is told only when absorption actually changed, and not at all when
        /// there is no API.
        /// </summary>
        internal void MarkLightAbsorptionChanged(int oldAbsorption)
        {
            int newAbsorption = LightAbsorption;
            if (oldAbsorption != newAbsorption)
            {
                Owner.Api?.World.BlockAccessor.MarkAbsorptionChanged(oldAbsorption, newAbsorption, Owner.Pos);
            }
        }

        /// <summary>
        /// "None" marks a missing frame; otherwise the key is built from the frame and Offhand.
        /// </summary>
        private void UpdateFrameVariant()
        {
            if (Frame == null)
            {
                _frameVariant = "None";
            }
            else
            {
                _frameVariant = RoofBlock.FrameVariant(Frame, Offhand);
            }
        }

        /// <summary>
        /// Disposes and clears the three meshes while holding a lock on this instance. Setting each
        /// field to null after Dispose leaves no disposed mesh reachable through these fields.
        /// </summary>
        public void ClearMeshData()
        {
            lock (this)
            {
                RoofMesh?.Dispose();
                FenceConnectMesh?.Dispose();
                PlantMesh?.Dispose();

                RoofMesh = null;
                FenceConnectMesh = null;
                PlantMesh = null;
            }
        }
    }
}
