/*
 * Builds the straight beam segments (a start point and an end point each) that outline one roof
 * piece, for three roof shapes: standard slopes, eaves and ridges. Each beam is first laid out in
 * a local frame where X runs along the slope's depth, Y is height and Z runs across the piece from
 * 0 to 1. Both endpoints then go through Utils.RotateAboutCenter with the rotation
 * RoofBlock.GetBaseRotation returns for a facing code, most often the owner block's "side"
 * variant. Slope, placement, corner and neighbour data are read from the class's shared state and
 * the HEIGHT_DEPTH_OFFSET table, and nothing is written back. The beams are returned in two named
 * arrays.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VSRoofing
{
    public partial class AutoRoofData : IRotatable
    {
        #region Geometry Calculation
        /// <summary>
        /// Generates the beam data for the roof based on type, info, and placement.
        /// </summary>
        private Dictionary<string, Beam[]> GenerateBeams()
        {
            // Only the top beam of a plain (or eave-inner-corner) standard piece is added to
            // SecondaryBeams; every other beam in every branch below goes to PrimaryBeams.
            List<Beam> PrimaryBeams = new List<Beam>();
            List<Beam> SecondaryBeams = new List<Beam>();
            AutoRoofType type = RoofType;
            // RoofType values other than Standard, Eave and Ridge match no case, so both lists
            // stay empty and the method returns two empty arrays rather than failing.
            switch (type)
            {
                case AutoRoofType.Standard:
                    {
                        // Piece size per block: height step pieceWidth = 1/max(4-Slope,1) and
                        // depth step pieceDepth = 1/max(Slope-2,1). Slope 1 gives 1/3 and 1, slope
                        // 2 gives 1/2 and 1, slope 3 gives 1 and 1, slope 4 gives 1 and 1/2, slope
                        // 5 gives 1 and 1/3. Shallow slopes split the rise over several pieces;
                        // steep slopes split the run.
                        float pieceWidth = 1f / Math.Max(4f - Info.Slope, 1f);
                        float pieceDepth = 1f / Math.Max(Info.Slope - 2f, 1f);
                        // The table row comes from the slope and the column from (int)Placement:
                        // slopes 1 and 2 read rows 0 and 1 as a height offset, slopes 4 and 5 read
                        // rows 1 and 0 as a depth offset, and slope 3 uses neither. These indices
                        // stay in range only for Slope 1 to 5 and for placements the table has
                        // columns for.
                        float offsetY = Info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[Info.Slope - 1, (int)Info.Placement] : 0;
                        // offsetX counts whole depth pieces and offsetY whole height pieces, so
                        // the piece's lower edge sits at X = pieceDepth*offsetX, Y =
                        // pieceWidth*offsetY, and its upper edge one pieceDepth and one pieceWidth
                        // further on.
                        float offsetX = Info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - Info.Slope, (int)Info.Placement] : 0;
                        // Z = 0 and Z = 1 are the piece's two side edges across its width in the
                        // local frame.
                        float nearZ = 0f;
                        float farZ = 1f;
                        // A piece with an inner corner that also has an eave inner corner is drawn
                        // like a plain piece here, so the Inner branch further down only runs when
                        // HasEaveInnerCorner is false.
                        if (RoofCornerType == AutoSlopeCornerType.None || HasEaveInnerCorner)
                        {
                            if (RoofInfo.LeftBeam)
                            {
                                // Rafter on the near edge, from the lower edge point up to the
                                // upper edge point. Example, slope 2: pieceDepth 1 and offsetX 0,
                                // so X runs 0 to 1 while Y rises by 0.5 from 0.5*offsetY.
                                Beam beam = new Beam();
                                beam.Start = new Vec3f(pieceDepth * offsetX, offsetY * pieceWidth, nearZ);
                                beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, nearZ);
                                // Both endpoints get the same rotation so the beam keeps its
                                // shape; the rotation turns the local frame to the facing taken
                                // from the block's side variant.
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                            }
                            if (RoofInfo.RightBeam)
                            {
                                // The same rafter mirrored onto the far edge at Z = 1.
                                Beam beam = new Beam();
                                beam.Start = new Vec3f(pieceDepth * offsetX, offsetY * pieceWidth, farZ);
                                beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, farZ);
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                            }
                            // Z span of the horizontal bottom and top beams: no side eave gives 0
                            // to 1, a Left side eave gives 0 to 0.5, and any other variant gives 1
                            // to 0.5, so a side eave keeps only half the piece's width.
                            float sideZNear = SideEaveVariant == EaveVariant.None ? 0f : (SideEaveVariant == EaveVariant.Left ? 0f : 1f);
                            float sideZFar = SideEaveVariant == EaveVariant.None ? 1f : 0.5f;
                            if (RoofInfo.BottomBeam)
                            {
                                // Horizontal beam along the lower edge: X and Y stay fixed at the
                                // lower edge point and only Z varies.
                                Beam beam = new Beam();
                                beam.Start = new Vec3f(pieceDepth * offsetX, offsetY * pieceWidth, sideZNear);
                                beam.End = new Vec3f(pieceDepth * offsetX, offsetY * pieceWidth, sideZFar);
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                            }
                            if (RoofInfo.TopBeam)
                            {
                                // Horizontal beam along the upper edge, one full piece higher and
                                // deeper than the bottom beam; this is the one beam kept in the
                                // secondary array.
                                Beam beam = new Beam();
                                beam.Start = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, sideZNear);
                                beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, sideZFar);
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                SecondaryBeams.Add(beam);
                            }
                        }
                        else if (RoofCornerType == AutoSlopeCornerType.Outer)
                        {
                            // Compared with the corner's direction to pick which side of the piece
                            // the corner lies on.
                            BlockFacing ccwFacing = BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCCW();
                            // When the side's counter-clockwise neighbour is the corner's
                            // direction, Z coordinates below are mirrored as 1 - z so the diagonal
                            // sits against the far edge instead of the near one.
                            bool useRightInsteadOfLeft = ccwFacing == BlockFacing.FromCode(CornerInfo?.Direction);
                            float startX = pieceDepth * offsetX;
                            float endX = pieceDepth * offsetX + pieceDepth;
                            float startY = offsetY * pieceWidth;
                            float endY = offsetY * pieceWidth + pieceWidth;
                            // The diagonal beam reuses its X values as Z, so it runs at 45 degrees
                            // across the piece. Example, slope 4 with offsetX 0: pieceDepth 0.5
                            // and pieceWidth 1 give (0, 0, 0) to (0.5, 1, 0.5), or Z from 1 to 0.5
                            // when mirrored.
                            float innerForwardZStart = startX;
                            float innerForwardZEnd = endX;
                            if (useRightInsteadOfLeft)
                            {
                                innerForwardZStart = 1 - innerForwardZStart;
                                innerForwardZEnd = 1 - innerForwardZEnd;
                            }
                            Beam beam = new Beam()
                            {
                                Start = new Vec3f(startX, startY, innerForwardZStart),
                                End = new Vec3f(endX, endY, innerForwardZEnd),
                            };
                            beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                            beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                            PrimaryBeams.Add(beam);
                            // Edge rafter at Z = 0, rotated by the block's own side in the
                            // mirrored case and by the corner direction otherwise, so it lies
                            // along an edge of the block as seen from that facing.
                            beam = new Beam()
                            {
                                Start = new Vec3f(pieceDepth * offsetX, offsetY * pieceWidth, nearZ),
                                End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, nearZ),
                            };
                            // The facing code is picked per case so the rotation below follows the
                            // same side/corner choice as the hip mirroring.
                            string sValue = useRightInsteadOfLeft ? Owner.Block.Variant["side"] : CornerInfo?.Direction;
                            beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(sValue));
                            beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(sValue));
                            PrimaryBeams.Add(beam);
                            // The far-edge rafter is only considered in the unmirrored case, and
                            // only when CornerRightBeam is set.
                            if (!useRightInsteadOfLeft && RoofInfo.CornerRightBeam)
                            {
                                beam = new Beam()
                                {
                                    Start = new Vec3f(pieceDepth * offsetX, offsetY * pieceWidth, farZ),
                                    End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, farZ),
                                };
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                            }
                            // Two lower-edge beams at the piece's bottom height. startY and endY
                            // are reused here as Z values: the first beam runs Z from 1 down to
                            // pieceDepth*offsetX (unmirrored) or from 0 up to 1 -
                            // pieceDepth*offsetX (mirrored), which is exactly the Z where the
                            // diagonal beam starts.
                            if (RoofInfo.BottomBeam)
                            {
                                if (!useRightInsteadOfLeft)
                                {
                                    startX = endX = pieceDepth * offsetX;
                                    startY = 1f;
                                    endY = pieceDepth * offsetX;
                                }
                                else
                                {
                                    startX = endX = pieceDepth * offsetX;
                                    startY = 0f;
                                    endY = 1 - (pieceDepth * offsetX);
                                }
                                beam = new Beam()
                                {
                                    Start = new Vec3f(startX, offsetY * pieceWidth, startY),
                                    End = new Vec3f(endX, offsetY * pieceWidth, endY),
                                };
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                                // The second lower beam takes the opposite Z pattern and is
                                // rotated by the corner direction instead of the side, so it lies
                                // on the lower edge of the corner's face.
                                if (!useRightInsteadOfLeft)
                                {
                                    startX = endX = pieceDepth * offsetX;
                                    startY = 0f;
                                    endY = 1 - (pieceDepth * offsetX);
                                }
                                else
                                {
                                    startX = endX = pieceDepth * offsetX;
                                    startY = 1f;
                                    endY = pieceDepth * offsetX;
                                }
                                beam = new Beam()
                                {
                                    Start = new Vec3f(startX, offsetY * pieceWidth, startY),
                                    End = new Vec3f(endX, offsetY * pieceWidth, endY),
                                };
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(CornerInfo?.Direction));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(CornerInfo?.Direction));
                                PrimaryBeams.Add(beam);
                            }
                        }
                        else if (RoofCornerType == AutoSlopeCornerType.Inner)
                        {
                            // Inner corners require CornerInfo: .Value on an empty nullable throws
                            // InvalidOperationException. The corner piece's own sizes and offsets
                            // use the same formulas as the main piece, with cornerInfo's slope and
                            // placement.
                            AutoSlopeCornerInfo cornerInfo = CornerInfo!.Value;
                            float cornerPieceWidth = 1f / Math.Max(4f - cornerInfo.Slope, 1f);
                            float cornerPieceDepth = 1f / Math.Max(cornerInfo.Slope - 2f, 1f);
                            float cornerOffsetY = cornerInfo.Slope < 3 ? HEIGHT_DEPTH_OFFSET[cornerInfo.Slope - 1, (int)cornerInfo.Placement] : 0;
                            float cornerOffsetX = cornerInfo.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - cornerInfo.Slope, (int)cornerInfo.Placement] : 0;
                            // Same mirrored/unmirrored test as the outer corner: true when the
                            // counter-clockwise neighbour of the side is the corner's direction.
                            bool useRightInsteadOfLeft = BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCCW() == BlockFacing.FromCode(cornerInfo.Direction);
                            (Vec3f? startB, Vec3f? endB) = Utils.CreateInnerCornerBeam(Info, cornerInfo, useRightInsteadOfLeft);
                            // CreateInnerCornerBeam returns a pair of nullable points; only when
                            // both are present is there a forward inner beam, and most branches
                            // below choose between extending that beam's line and drawing a plain
                            // rafter.
                            bool hasForwardInnerBeam = startB != null && endB != null;
                            if (hasForwardInnerBeam)
                            {
                                Beam beam = new Beam();
                                // Cloned so the beam owns its own vectors; startB and endB are
                                // read again below by the SolveVector calls.
                                beam.Start = startB!.Clone();
                                beam.End = endB!.Clone();
                                // Reset coordinates back to block positions
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                            }
                            // The two cases differ in which Z edge gets the closing beams, in how
                            // Z is measured on the X = 0 face (back from 1 here, forward from 0
                            // below) and in the argument order given to SolveVectorAtZValue.
                            if (useRightInsteadOfLeft)
                            {
                                // Draw a beam on the inner corner base to close off the end of it (the right most end, from the corner's direction) for all slopes except the edge cases next to it
                                if (cornerInfo.Slope < 3 && (int)cornerInfo.Placement < (int)AutoSlopePlacement.Upper) // The corner is of angle slope 1 or 2
                                {
                                    if (hasForwardInnerBeam) // Offset and draw at slope of inner corner beam
                                    {
                                        Beam beam = new Beam();
                                        // Start is the inner beam's line solved at Z = 0 and End
                                        // is the main piece's upper edge at Z = 0; the beam is
                                        // kept only when Start lies at a smaller X than End, so a
                                        // solved point at or past the upper edge adds nothing.
                                        beam.Start = Utils.SolveVectorAtZValue(startB!, endB!, nearZ);
                                        beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, 0);
                                        if (beam.Start.X < beam.End.X)
                                        {
                                            beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                            beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                            PrimaryBeams.Add(beam);
                                        }
                                    }
                                    else if (Info.Placement == AutoSlopePlacement.Upper || (Info.Placement == AutoSlopePlacement.Middle && cornerInfo.Placement == AutoSlopePlacement.Lower))
                                    {
                                        // Without an inner beam, a plain near-edge rafter is drawn
                                        // only when this piece is Upper, or Middle against a Lower
                                        // corner piece.
                                        Beam beam = new Beam();
                                        beam.Start = new Vec3f(pieceDepth * offsetX, offsetY * pieceWidth, nearZ);
                                        beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, nearZ);
                                        beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                        beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                        PrimaryBeams.Add(beam);
                                    }
                                }
                                if (hasForwardInnerBeam)
                                {
                                    Beam beam = new Beam();
                                    // Start is the inner beam's line solved at the main piece's
                                    // lower X, then pinned to X = 0; End is the corner piece's
                                    // upper edge on the X = 0 face, with its Z measured back from
                                    // 1.
                                    beam.Start = Utils.SolveVectorAtXValue(startB!, endB!, pieceDepth * offsetX);
                                    beam.Start.X = 0;
                                    beam.End = new Vec3f(0, cornerOffsetY * cornerPieceWidth + cornerPieceWidth, 1 - (cornerPieceDepth * cornerOffsetX + cornerPieceDepth));
                                    beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    PrimaryBeams.Add(beam);
                                }
                                else
                                {
                                    // Without an inner beam, a slanted beam on the X = 0 face
                                    // spanning one corner piece is drawn only when the corner
                                    // piece is Upper, or Middle against a Lower main piece, the
                                    // reverse of the test used for the near-edge rafter.
                                    if (CornerInfo?.Placement == AutoSlopePlacement.Upper ||
                                        (CornerInfo?.Placement == AutoSlopePlacement.Middle && Info.Placement == AutoSlopePlacement.Lower))
                                    {
                                        Beam beam = new Beam();
                                        beam.Start = new Vec3f(0, cornerOffsetY * cornerPieceWidth, 1 - cornerPieceDepth * cornerOffsetX);
                                        beam.End = new Vec3f(0, cornerOffsetY * cornerPieceWidth + cornerPieceWidth, 1 - (cornerPieceDepth * cornerOffsetX + cornerPieceDepth));
                                        beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                        beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                        PrimaryBeams.Add(beam);
                                    }
                                }
                            }
                            else
                            {
                                // Unmirrored case: the same near-edge closing beam, but the line
                                // is solved from endB toward startB and the result is added
                                // without the X comparison used above.
                                Beam beam = new Beam();
                                if (hasForwardInnerBeam)
                                {
                                    beam.Start = Utils.SolveVectorAtZValue(endB!, startB!, nearZ);
                                    beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, 0);
                                    beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    PrimaryBeams.Add(beam);
                                }
                                else if (Info.Placement == AutoSlopePlacement.Upper || (Info.Placement == AutoSlopePlacement.Middle && cornerInfo.Placement == AutoSlopePlacement.Lower))
                                {
                                    beam.Start = new Vec3f(pieceDepth * offsetX, offsetY * pieceWidth, nearZ);
                                    beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, nearZ);
                                    beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    PrimaryBeams.Add(beam);
                                }
                                beam = new Beam();
                                // Only main slopes 1 and 2 extend the inner beam to the X = 0
                                // face; here the end's Z grows from 0 by the corner piece's offset
                                // and depth instead of being measured from 1.
                                if (hasForwardInnerBeam && Info.Slope < 3)
                                {
                                    beam.Start = Utils.SolveVectorAtXValue(startB!, endB!, 0);
                                    beam.End = new Vec3f(0, cornerOffsetY * cornerPieceWidth + cornerPieceWidth, cornerPieceDepth * cornerOffsetX + cornerPieceDepth);
                                    beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    PrimaryBeams.Add(beam);
                                }
                                else if (Info.Slope == 1 && CornerInfo?.Slope == Info.Slope && CornerInfo?.Placement == AutoSlopePlacement.Upper && Info.Placement == AutoSlopePlacement.Middle) // If the corner has the problem of a middle slope grabbing from a upper slope
                                {
                                    // Per the condition's comment: slope 1 on both pieces with an
                                    // Upper corner against a Middle main piece gets a slanted beam
                                    // on the X = 0 face spanning one corner piece from Z =
                                    // cornerPieceDepth*cornerOffsetX.
                                    beam.Start = new Vec3f(0, cornerOffsetY * cornerPieceWidth, cornerPieceDepth * cornerOffsetX);
                                    beam.End = new Vec3f(0, cornerOffsetY * cornerPieceWidth + cornerPieceWidth, cornerPieceDepth * cornerOffsetX + cornerPieceDepth);
                                    beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    PrimaryBeams.Add(beam);
                                }
                            }
                            // The far-edge rafter at Z = 1 is only drawn in the mirrored case,
                            // where the corner does not occupy that edge.
                            if (useRightInsteadOfLeft && RoofInfo.RightBeam)
                            {
                                Beam beam = new Beam();
                                beam.Start = new Vec3f(pieceDepth * offsetX, offsetY * pieceWidth, 1);
                                beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, 1);
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                            }
                            if (RoofInfo.TopBeam)
                            {
                                // In an inner corner the top beam spans the full width 0 to 1
                                // regardless of side eaves and goes to the primary list, unlike
                                // the plain case.
                                Beam beam = new Beam();
                                beam.Start = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, 0);
                                beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, 1);
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                            }
                            // For a slope 3 corner or an Upper corner piece, a level beam at the
                            // corner piece's top height runs across X from 0 to the main piece's
                            // upper edge. nearestZ and farestZ take the same value, 0 when
                            // mirrored and 1 otherwise, so the beam stays in one Z plane.
                            if (cornerInfo.Slope == 3 || cornerInfo.Placement == AutoSlopePlacement.Upper)
                            {
                                float nearestZ = useRightInsteadOfLeft ? nearZ : farZ;
                                float farestZ = useRightInsteadOfLeft ? nearZ : farZ;
                                float startX = 0f;
                                float endX = pieceDepth * offsetX + pieceDepth;
                                Beam beam = new Beam();
                                beam.Start = new Vec3f(startX, cornerOffsetY * cornerPieceWidth + cornerPieceWidth, nearestZ);
                                beam.End = new Vec3f(endX, cornerOffsetY * cornerPieceWidth + cornerPieceWidth, farestZ);
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                            }
                        }
                        else if (RoofCornerType == AutoSlopeCornerType.InnerRidge)
                        {
                            (AutoSlopeCornerInfo? topSide, AutoSlopeCornerInfo? downSide) = RidgeCornerInfo!.Value;
                            // Set once a ridge beam along Z = 0.5 exists, so the down side and the
                            // fallback side beams further down do not draw a second one.
                            bool hasGenerateTopBeam = false;
                            if (topSide != null)
                            {
                                AutoSlopeCornerInfo ridgeInfo = topSide.Value;

                                // Ridge piece sizes use the same formulas as the main piece, with
                                // the top-side neighbour's slope and placement.
                                float ridgePieceWidth = 1f / Math.Max(4f - ridgeInfo.Slope, 1f);
                                float ridgePieceDepth = 1f / Math.Max(ridgeInfo.Slope - 2f, 1f);
                                float ridgeOffsetY = ridgeInfo.Slope < 3 ? HEIGHT_DEPTH_OFFSET[ridgeInfo.Slope - 1, (int)ridgeInfo.Placement] : 0;
                                float ridgeOffsetX = ridgeInfo.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - ridgeInfo.Slope, (int)ridgeInfo.Placement] : 0;
                                // offsetZ and offsetY2 are the depth and height of the inner
                                // corner's peak. Example, ridge slope 2: width 1/2 and depth 1
                                // give offsetY2 = 0.25 and offsetZ = 0.5. Slope 4: width 1 and
                                // depth 1/2 give offsetZ = 0.5 and offsetY2 = 1, or 0.5 when
                                // IsSlope5SecondPiece is true.
                                float offsetZ = ridgeInfo.Slope > 3 ? ridgePieceDepth : (ridgePieceDepth / 2f); /* Inner corner Z height, varies with beam type and size */
                                float offsetY2 = ridgeInfo.Slope > 3 && !IsSlope5SecondPiece(ridgeInfo) ? ridgePieceWidth : ridgePieceWidth / 2f; /* Inner corner Y height, varies with beam type and size */

                                // Draw inner corner top beam first, because if this side has one, we will skip drawing an inner corner beam on the original roof side
                                (Vec3f? startB, Vec3f? endB) = Utils.CreateInnerCornerBeam(Info, ridgeInfo, false, new Cuboidf(0, 0, 0, 1, 1, 0.5f));
                                // The top side's inner beam was asked for inside the Z 0 to 0.5
                                // half of the block and unmirrored; the down side below asks for Z
                                // 0.5 to 1 and mirrored, so the two sides never share space.
                                if (startB != null && endB != null)
                                {
                                    Beam beam = new Beam();
                                    beam.Start = startB!.Clone();
                                    beam.End = endB!.Clone();
                                    beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    PrimaryBeams.Add(beam);
                                    // Draw ridge beam for eaves of top slope if wanted and the original roof side is a single slope on the same slope level
                                    if (HasRidgeBeam(ridgeInfo))
                                    {
                                        // Ridge beam: the inner beam's line solved at Z = 0.5, its
                                        // X clamped to at most 1, extended to X = 0, and both ends
                                        // lifted to the peak height ridgeOffsetY*ridgePieceWidth +
                                        // offsetY2, for slope 2 that is ridgeOffsetY*0.5 + 0.25.
                                        beam = new Beam();
                                        beam.Start = Utils.SolveVectorAtZValue(startB!, endB!, 0.5f);
                                        beam.Start.X = beam.Start.X > 1 ? 1 : beam.Start.X;
                                        // Cloned so setting End.X to 0 does not also move Start;
                                        // Vec3f is a reference type.
                                        beam.End = beam.Start.Clone();
                                        beam.End.X = 0;
                                        beam.Start.Y = beam.End.Y = (ridgeOffsetY * ridgePieceWidth) + offsetY2;
                                        beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                        beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                        PrimaryBeams.Add(beam);
                                        hasGenerateTopBeam = true;
                                    }
                                    // Closing beam at Z = 0, from where the inner beam's line
                                    // meets that edge up to the main piece's upper edge at Z = 0.
                                    beam = new Beam();
                                    beam.Start = Utils.SolveVectorAtZValue(startB!, endB!, 0);
                                    beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, 0);
                                    beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    PrimaryBeams.Add(beam);
                                }
                                else
                                {
                                    // Without an inner beam, the plain Z = 0 rafter follows the
                                    // same placement rule as the inner corner case: this piece
                                    // Upper, or Middle against a Lower ridge piece.
                                    if (Info.Placement == AutoSlopePlacement.Upper ||
                                    (Info.Placement == AutoSlopePlacement.Middle && ridgeInfo.Placement == AutoSlopePlacement.Lower))
                                    {
                                        Beam beam = new Beam();
                                        beam.Start = new Vec3f(pieceDepth * offsetX, offsetY * pieceWidth, 0);
                                        beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, 0);
                                        beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                        beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                        PrimaryBeams.Add(beam);
                                    }
                                    // Draw special fillagers for slope 1 (less than 2) and inner ridge slope 1, like inner corners, only those that have neighbour as unusual fillerage type
                                    if (Info.Slope < 3 && ridgeInfo.Slope < 3 && (int)Info.Placement >= 0 &&
                                        ridgeInfo.Placement == AutoSlopePlacement.Upper)
                                    {
                                        // Short slanted filler on the X = 1 face. ridgeOffsetX is
                                        // 0 for slopes under 3, so it starts at Z = 0 and rises by
                                        // offsetY2 over offsetZ; for a slope 2 ridge piece that is
                                        // 0.25 up over 0.5 across.
                                        Beam beam = new Beam();
                                        beam.Start = new Vec3f(1, ridgeOffsetY * ridgePieceWidth, ridgeOffsetX * ridgePieceDepth);
                                        beam.End = new Vec3f(1, ridgeOffsetY * ridgePieceWidth + offsetY2, ridgeOffsetX * ridgePieceDepth + offsetZ);
                                        beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                        beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                        PrimaryBeams.Add(beam);
                                    }
                                }
                            }
                            if (downSide != null)
                            {
                                // The down side repeats the top side's steps for the Z 0.5 to 1
                                // half; its ridge beam is only drawn if the top side did not
                                // already make one.
                                AutoSlopeCornerInfo ridgeInfo = downSide.Value;
                                float ridgePieceWidth = 1f / Math.Max(4f - ridgeInfo.Slope, 1f);
                                float ridgePieceDepth = 1f / Math.Max(ridgeInfo.Slope - 2f, 1f);
                                float ridgeOffsetY = ridgeInfo.Slope < 3 ? HEIGHT_DEPTH_OFFSET[ridgeInfo.Slope - 1, (int)ridgeInfo.Placement] : 0;
                                float ridgeOffsetX = ridgeInfo.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - ridgeInfo.Slope, (int)ridgeInfo.Placement] : 0;
                                float offsetZ = ridgeInfo.Slope > 3 ? ridgePieceDepth : (ridgePieceDepth / 2f); /* Inner corner Z height, varies with beam type and size */
                                float offsetY2 = ridgeInfo.Slope > 3 && !IsSlope5SecondPiece(ridgeInfo) ? ridgePieceWidth : ridgePieceWidth / 2f; /* Inner corner Y height, varies with beam type and size */

                                // Draw inner corner bottom beam if possible
                                (Vec3f? startB, Vec3f? endB) = Utils.CreateInnerCornerBeam(Info, ridgeInfo, true, new Cuboidf(0, 0, 0.5f, 1, 1, 1));
                                if (startB != null && endB != null)
                                {
                                    Beam beam = new Beam();
                                    beam.Start = startB!.Clone();
                                    beam.End = endB!.Clone();
                                    beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    PrimaryBeams.Add(beam);
                                    if (!hasGenerateTopBeam && HasRidgeBeam(ridgeInfo))
                                    {
                                        beam = new Beam();
                                        beam.Start = Utils.SolveVectorAtZValue(startB!, endB!, 0.5f);
                                        beam.Start.X = beam.Start.X > 1 ? 1 : beam.Start.X;
                                        beam.End = beam.Start.Clone();
                                        beam.End.X = 0;
                                        beam.Start.Y = beam.End.Y = (ridgeOffsetY * ridgePieceWidth) + offsetY2;
                                        beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                        beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                        PrimaryBeams.Add(beam);
                                        hasGenerateTopBeam = true;
                                    }
                                }
                                // Draw special fillagers for slope 1 (less than 2) and inner ridge slope 1, like inner corners, only those that have neighbour as unusual fillerage type
                                else if (Info.Slope < 3 && ridgeInfo.Slope < 3 && (int)Info.Placement >= 0 &&
                                     ridgeInfo.Placement == AutoSlopePlacement.Upper)
                                {
                                    Beam beam = new Beam();
                                    // The filler starts at Z = 1 (ridgeOffsetX is 0 for slopes
                                    // under 3) and ends at Z = offsetZ; for a slope 2 ridge piece
                                    // that is Z 1 to 0.5 while rising 0.25.
                                    beam.Start = new Vec3f(1, ridgeOffsetY * ridgePieceWidth, 1 - ridgeOffsetX * ridgePieceDepth);
                                    beam.End = new Vec3f(1, ridgeOffsetY * ridgePieceWidth + offsetY2, ridgeOffsetX * ridgePieceDepth + offsetZ);
                                    beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                    PrimaryBeams.Add(beam);
                                }
                            }
                            // Draw the side beam if made from a more elaborate construction, otherwise draw a simple side beam
                            // Only draw a ridge beam if the connected sides have a more complex construction
                            if (!hasGenerateTopBeam && Info.Slope < 3 && (int)Info.Placement < (int)AutoSlopePlacement.Upper &&
                                downSide != null && (int)downSide.Value.Placement > 0)
                            {
                                // Fallback when no ridge beam was drawn: a level beam at Z = 0.5
                                // across the main piece's depth at the neighbour's peak height.
                                // downSide is tried first; topSide is used only when downSide
                                // fails the test, so at most one such beam is added.
                                AutoSlopeCornerInfo ridgeInfo = downSide.Value;

                                float ridgePieceWidth = 1f / Math.Max(4f - ridgeInfo.Slope, 1f);
                                float ridgePieceDepth = 1f / Math.Max(ridgeInfo.Slope - 2f, 1f);
                                float ridgeOffsetY = ridgeInfo.Slope < 3 ? HEIGHT_DEPTH_OFFSET[ridgeInfo.Slope - 1, (int)ridgeInfo.Placement] : 0;
                                float ridgeOffsetX = ridgeInfo.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - ridgeInfo.Slope, (int)ridgeInfo.Placement] : 0;
                                float offsetZ = ridgeInfo.Slope > 3 ? ridgePieceDepth : (ridgePieceDepth / 2f); /* Inner corner Z height, varies with beam type and size */
                                float offsetY2 = ridgeInfo.Slope > 3 ? ridgePieceWidth : ridgePieceWidth / 2f; /* Inner corner Y height, varies with beam type and size */
                                Beam beam = new Beam();
                                beam.Start = new Vec3f(pieceDepth * offsetX, ridgeOffsetY * ridgePieceWidth + offsetY2, 0.5f);
                                beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, ridgeOffsetY * ridgePieceWidth + offsetY2, 0.5f);
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                            }
                            else if (!hasGenerateTopBeam && Info.Slope < 3 && (int)Info.Placement < (int)AutoSlopePlacement.Upper &&
                                topSide != null && (int)topSide.Value.Placement > 0)
                            {
                                // Same level beam as above, but its peak height comes from the
                                // top-side neighbour.
                                AutoSlopeCornerInfo ridgeInfo = topSide.Value;

                                float ridgePieceWidth = 1f / Math.Max(4f - ridgeInfo.Slope, 1f);
                                float ridgePieceDepth = 1f / Math.Max(ridgeInfo.Slope - 2f, 1f);
                                float ridgeOffsetY = ridgeInfo.Slope < 3 ? HEIGHT_DEPTH_OFFSET[ridgeInfo.Slope - 1, (int)ridgeInfo.Placement] : 0;
                                float ridgeOffsetX = ridgeInfo.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - ridgeInfo.Slope, (int)ridgeInfo.Placement] : 0;
                                float offsetZ = ridgeInfo.Slope > 3 ? ridgePieceDepth : (ridgePieceDepth / 2f); /* Inner corner Z height, varies with beam type and size */
                                float offsetY2 = ridgeInfo.Slope > 3 ? ridgePieceWidth : ridgePieceWidth / 2f; /* Inner corner Y height, varies with beam type and size */
                                Beam beam = new Beam();
                                beam.Start = new Vec3f(pieceDepth * offsetX, ridgeOffsetY * ridgePieceWidth + offsetY2, 0.5f);
                                beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, ridgeOffsetY * ridgePieceWidth + offsetY2, 0.5f);
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                            }
                            // The top beam spans the full width and is primary, as in the inner
                            // corner case.
                            if (RoofInfo.TopBeam)
                            {
                                Beam beam = new Beam();
                                beam.Start = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, 0);
                                beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, 1);
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                            }
                        }
                    }
                    break;
                // Eave beams only cover the upper half of a piece: their starts are moved half a
                // piece up in depth and height. Only None, Outer and Inner corner types add beams
                // here; other corner types leave the lists unchanged.
                case AutoRoofType.Eave:
                    {
                        float pieceWidth = 1f / Math.Max(4f - Info.Slope, 1f);
                        float pieceDepth = 1f / Math.Max(Info.Slope - 2f, 1f);
                        float offsetY = Info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[Info.Slope - 1, (int)Info.Placement] : 0;
                        float offsetX = Info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - Info.Slope, (int)Info.Placement] : 0;
                        if (RoofCornerType == AutoSlopeCornerType.None)
                        {
                            float nearZ = 0f;
                            float farZ = 1f;
                            if (RoofInfo.LeftBeam)
                            {
                                Beam beam = new Beam();
                                // Example, slope 1 (width 1/3, depth 1): from X 0.5, 1/6 above the
                                // lower height, to X 1, a full 1/3 above it, along the near edge.
                                beam.Start = new Vec3f(pieceDepth * offsetX + pieceDepth / 2f, offsetY * pieceWidth + pieceWidth / 2f, nearZ);
                                beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, nearZ);
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                            }
                            if (RoofInfo.RightBeam)
                            {
                                Beam beam = new Beam();
                                beam.Start = new Vec3f(pieceDepth * offsetX + pieceDepth / 2f, offsetY * pieceWidth + pieceWidth / 2f, farZ);
                                beam.End = new Vec3f(pieceDepth * offsetX + pieceDepth, offsetY * pieceWidth + pieceWidth, farZ);
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                            }
                        }
                        else if (RoofCornerType == AutoSlopeCornerType.Outer)
                        {
                            BlockFacing ccwFacing = BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCCW();
                            bool useRightInsteadOfLeft = ccwFacing == BlockFacing.FromCode(CornerInfo?.Direction);
                            // Half-piece diagonal: X and Z both run from the half point to the
                            // upper edge, e.g. 0.5 to 1 for depth 1, mirrored as 1 - z in the
                            // right-hand case.
                            float startX = pieceDepth * offsetX + pieceDepth / 2f;
                            float endX = pieceDepth * offsetX + pieceDepth;
                            float startY = offsetY * pieceWidth + pieceWidth / 2f;
                            float endY = offsetY * pieceWidth + pieceWidth;
                            float innerForwardZStart = startX;
                            float innerForwardZEnd = endX;
                            if (useRightInsteadOfLeft)
                            {
                                innerForwardZStart = 1 - innerForwardZStart;
                                innerForwardZEnd = 1 - innerForwardZEnd;
                            }
                            Beam beam = new Beam()
                            {
                                Start = new Vec3f(startX, startY, innerForwardZStart),
                                End = new Vec3f(endX, endY, innerForwardZEnd),
                            };
                            beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                            beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                            PrimaryBeams.Add(beam);
                        }
                        else if (RoofCornerType == AutoSlopeCornerType.Inner)
                        {
                            AutoSlopeCornerInfo cornerInfo = CornerInfo!.Value;
                            bool useRightInsteadOfLeft = BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCCW() == BlockFacing.FromCode(cornerInfo.Direction);
                            // The inner eave beam is confined to X 0.5 to 1, Y 0.5 to 1 and one Z
                            // half: 0 to 0.5 when mirrored, 0.5 to 1 otherwise.
                            float cuboidStartZ = useRightInsteadOfLeft ? 0 : 0.5f;
                            float cuboidEndZ = useRightInsteadOfLeft ? 0.5f : 1;
                            Cuboidf innerCornerCuboid = new Cuboidf(0.5f, 0.5f, cuboidStartZ, 1, 1, cuboidEndZ);
                            (Vec3f? startB, Vec3f? endB) = Utils.CreateInnerCornerBeam(Info, cornerInfo, useRightInsteadOfLeft!, innerCornerCuboid);
                            // No fallback beam is drawn when CreateInnerCornerBeam finds no beam
                            // inside that box.
                            if (startB != null && endB != null)
                            {
                                Beam beam = new Beam();
                                beam.Start = startB!.Clone();
                                beam.End = endB!.Clone();
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                                PrimaryBeams.Add(beam);
                            }
                        }
                    }
                    break;
                case AutoRoofType.Ridge:
                    // One pass for each of the first four entries of BlockFacing.ALLFACES; i
                    // indexes RidgeInfo, RidgeRoofInfo and RidgeConnectInfo by facing Index, and
                    // the counter-clockwise and clockwise neighbours of facing i supply the
                    // adjacent ridge slopes.
                    for (int i = 0; i < 4; i++)
                    {
                        // Slope on facing i, on its counter-clockwise neighbour and on its
                        // clockwise neighbour; a null entry means no ridge slope on that facing.
                        AutoSlopeInfo? ridgeMiddleLeft = RidgeInfo[i];
                        AutoSlopeInfo? ridgeMiddleRight = RidgeInfo[BlockFacing.ALLFACES[i].GetCCW().Index];
                        AutoSlopeInfo? ridgeSideRight = RidgeInfo[BlockFacing.ALLFACES[i].GetCW().Index];
                        if (ridgeMiddleLeft is not null) // Generate left ridge beam
                        {
                            AutoSlopeInfo ridgeInfo = ridgeMiddleLeft!.Value;
                            float pieceWidth = 1f / Math.Max(4f - ridgeInfo.Slope, 1f);
                            float pieceDepth = 1f / Math.Max(ridgeInfo.Slope - 2f, 1f);
                            float offsetY = ridgeInfo.Slope < 3 ? HEIGHT_DEPTH_OFFSET[ridgeInfo.Slope - 1, (int)ridgeInfo.Placement] : 0f;
                            float offsetX = ridgeInfo.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - ridgeInfo.Slope, (int)ridgeInfo.Placement] : 0f;
                            // A middle slope 5 piece is drawn at half size: width and depth are
                            // halved and offsetX doubled, so the start X is unchanged. Example:
                            // depth 1/3 and offset o give X = o/3; after halving, 1/6 times 2o is
                            // still o/3.
                            bool isMiddleSlope5 = ridgeInfo.Slope == 5 && ridgeInfo.Placement == AutoSlopePlacement.Middle;

                            if (isMiddleSlope5)
                            {
                                pieceWidth /= 2;
                                pieceDepth /= 2;
                                offsetX *= 2;
                            }
                            // Peak depth and height of the ridge's inner corner: a full piece for
                            // slopes above 3, half a piece otherwise. Example, slope 2: pieceZ 0.5
                            // and pieceY 0.25.
                            float pieceZ = ridgeInfo.Slope > 3 ? pieceDepth : pieceDepth / 2; /* Inner corner Z height, varies with beam type and size */
                            float pieceY = ridgeInfo.Slope > 3 ? pieceWidth : pieceWidth / 2; /* Inner corner Y height, varies with beam type and size */

                            // Z limits for the left beam: it normally starts at Z 0 and may reach
                            // 1/3 (slope 5) or 1/2; a middle slope 5 with a clockwise neighbour
                            // ridge instead spans Z 1/3 to 1/2.
                            float innerShavedPieceWidth = ridgeInfo.Slope > 4 ? 1 / 3f : 1 / 2f;
                            float innerShavedLowerPieceWidth = 0;
                            float innerShavedUpperPieceWidth = innerShavedPieceWidth;
                            if (isMiddleSlope5 && ridgeSideRight is not null)
                            {
                                innerShavedLowerPieceWidth = 1 / 3f;
                                innerShavedUpperPieceWidth = 1 / 2f;
                            }

                            // endX is used as a Z value: with no clockwise neighbour ridge it is
                            // 0, so the left beam then stays in the Z = 0 plane while rising to
                            // the peak.
                            float endX = ridgeSideRight is null ? 0f : innerShavedUpperPieceWidth;

                            // The left beam is drawn for the None and Left eave variants, rotated
                            // by the opposite of facing i.
                            if (RidgeRoofInfo[i] == EaveVariant.None || RidgeRoofInfo[i] == EaveVariant.Left)
                            {
                                Beam beam = new Beam();
                                beam.Start = new Vec3f(pieceDepth * offsetX, offsetY * pieceWidth, innerShavedLowerPieceWidth);
                                beam.End = new Vec3f(pieceDepth * offsetX + pieceZ, offsetY * pieceWidth + pieceY, endX);
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Opposite.Code));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Opposite.Code));
                                PrimaryBeams.Add(beam);
                            }

                            // The right-hand beam is drawn for the None and Right eave variants,
                            // but only when no ridge lies on the counter-clockwise neighbour.
                            if (RidgeRoofInfo[i] == EaveVariant.None || RidgeRoofInfo[i] == EaveVariant.Right)
                            {
                                Beam beam = new Beam();

                                // If one of the matching corners is close by match the edge cases
                                if (ridgeMiddleRight is null &&
                                    RidgeConnectInfo[BlockFacing.ALLFACES[i].GetCCW().Index].Item2 is not null &&
                                    RidgeConnectInfo[BlockFacing.ALLFACES[i].GetCCW().Index].Item2?.Slope == ridgeInfo.Slope)
                                {
                                    // continue only ends the work for facing i, since nothing else
                                    // remains in this iteration; it skips the Z = 1 edge beam when
                                    // the counter-clockwise side connects a ridge of equal slope.
                                    continue;
                                }
                                else if (ridgeMiddleRight is null) // Fallback where just another ridge gets connected onto our left ending side
                                {
                                    // Edge beam at Z = 1 rising from the lower point by pieceZ and
                                    // pieceY, for a neighbour ridge of another slope or none at
                                    // all.
                                    beam = new Beam();
                                    beam.Start = new Vec3f(pieceDepth * offsetX, offsetY * pieceWidth, 1);
                                    beam.End = new Vec3f(pieceDepth * offsetX + pieceZ, offsetY * pieceWidth + pieceY, 1);
                                    beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Opposite.Code));
                                    beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Opposite.Code));
                                    PrimaryBeams.Add(beam);
                                }
                            }
                        }
                        else // generate filler on right side if no roof beam is on a more complex corner side
                        {
                            // Facing i has no ridge of its own. First, a filler taken from the
                            // left connect entry when there is no clockwise ridge and both connect
                            // entries are set.
                            if (ridgeSideRight is null)
                            {
                                (var _left, var _right) = RidgeConnectInfo[i];
                                if (_left is not null && _right is not null)
                                {
                                    var ridgeInfo = _left!.Value;
                                    float pieceWidth = 1f / Math.Max(4f - ridgeInfo.Slope, 1f);
                                    float pieceDepth = 1f / Math.Max(ridgeInfo.Slope - 2f, 1f);
                                    float offsetYLeft = ridgeInfo.Slope < 3 ? HEIGHT_DEPTH_OFFSET[ridgeInfo.Slope - 1, (int)ridgeInfo.Placement] : 0f;
                                    float offsetXLeft = ridgeInfo.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - ridgeInfo.Slope, (int)ridgeInfo.Placement] : 0f;
                                    bool isMiddleSlope5 = ridgeInfo.Slope == 5 && ridgeInfo.Placement == AutoSlopePlacement.Middle;
                                    if (isMiddleSlope5)
                                    {
                                        pieceWidth /= 2;
                                        pieceDepth /= 2;
                                        offsetXLeft *= 2;
                                    }
                                    float pieceZ = ridgeInfo.Slope > 3 ? pieceDepth : pieceDepth / 2; /* Inner corner Z height, varies with beam type and size */
                                    float pieceY = ridgeInfo.Slope > 3 ? pieceWidth : pieceWidth / 2; /* Inner corner Y height, varies with beam type and size */
                                    // Z span of the filler: middle slope 5 gives 1/3 to 0.5, any
                                    // other slope 5 gives 0 to 1/3, and all other slopes give 0 to
                                    // 0.5.
                                    float rightZ = isMiddleSlope5 ? 1 / 3f : 0f;
                                    float leftZ = (ridgeInfo.Slope > 4 && !isMiddleSlope5) ? 1 / 3f : 0.5f;
                                    Beam beam = new Beam();
                                    beam.Start = new Vec3f(pieceDepth * offsetXLeft, offsetYLeft * pieceWidth, rightZ);
                                    beam.End = new Vec3f(pieceDepth * offsetXLeft + pieceZ, offsetYLeft * pieceWidth + pieceY, leftZ);
                                    beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Opposite.Code));
                                    beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Opposite.Code));
                                    PrimaryBeams.Add(beam);
                                }
                            }
                            // Slope used for the level filler beam, in priority order:
                            // counter-clockwise ridge, clockwise ridge, then the left and right
                            // connect entries of facing i.
                            AutoSlopeInfo? canidate = ridgeMiddleRight ?? (ridgeSideRight ?? RidgeConnectInfo[i].Item1 ?? RidgeConnectInfo[i].Item2);
                            // True when the clockwise ridge has the Left eave variant, or, with no
                            // clockwise ridge, when the counter-clockwise ridge has the Right
                            // variant; false when neither ridge exists.
                            bool IsAfterLeftEaveVariant = ridgeSideRight is not null ? RidgeRoofInfo[BlockFacing.ALLFACES[i].GetCW().Index] == EaveVariant.Left :
                                     (ridgeMiddleRight is not null ? RidgeRoofInfo[BlockFacing.ALLFACES[i].GetCCW().Index] == EaveVariant.Right : false);
                            // Only candidates below slope 5, or a middle slope 5, get the level
                            // filler.
                            if (canidate is not null &&
                                (canidate!.Value.Slope < 5 ||
                                (canidate!.Value.Slope == 5 && canidate!.Value.Placement == AutoSlopePlacement.Middle)))
                            {
                                if (IsAfterLeftEaveVariant) // Only the ridge style and ridge style with right variant need filler
                                {
                                    continue;
                                }
                                AutoSlopeInfo ridgeInfo = canidate!.Value;
                                // Filler height is the candidate's lower height plus its peak
                                // height. Example, slope 2: width 1/2 gives 0.5*ridgeOffsetY +
                                // 0.25; a middle slope 5 halves width 1 to 1/2 and, with no height
                                // offset, sits at 0.5.
                                float innerUpperPieceWidth = 1f / Math.Max(4f - ridgeInfo.Slope, 1f);
                                float ridgeOffsetY = ridgeInfo.Slope < 3 ? HEIGHT_DEPTH_OFFSET[ridgeInfo.Slope - 1, (int)ridgeInfo.Placement] : 0;
                                if (ridgeInfo.Slope == 5 && ridgeInfo.Placement == AutoSlopePlacement.Middle)
                                {
                                    innerUpperPieceWidth /= 2;
                                }
                                float ridgePieceWidth = ridgeInfo.Slope > 3 ? innerUpperPieceWidth : (innerUpperPieceWidth / 2f);
                                Beam beam = new Beam();
                                // Level beam at Z = 0.5 running from the block's centre to X = 1.
                                beam.Start = new Vec3f(0.5f, ridgeOffsetY * innerUpperPieceWidth + ridgePieceWidth, 0.5f);
                                beam.End = new Vec3f(1, ridgeOffsetY * innerUpperPieceWidth + ridgePieceWidth, 0.5f);
                                // Rotated by facing i itself, not by its opposite as the other
                                // ridge beams are.
                                beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Code));
                                beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Code));
                                PrimaryBeams.Add(beam);
                            }
                        }
                    }
                    break;
            }
            // Both keys are always present, even when their arrays are empty.
            return new Dictionary<string, Beam[]> { { "primary", PrimaryBeams.ToArray() }, { "secondary", SecondaryBeams.ToArray() } };
        }
        #endregion
    }
}
