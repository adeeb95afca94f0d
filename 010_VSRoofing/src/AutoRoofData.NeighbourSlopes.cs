/*
 * Gathers the slope facts that surround an auto-roof block so that its shape can be resolved from
 * its neighbours. Each Build*Context method reads the owner's "side" variant, samples the block
 * entities at fixed offsets (forward, backward, up, down, clockwise, counter-clockwise and
 * diagonals) and packs the results into a context object for the roof, eave or ridge case. The
 * lookup helpers return a neighbour's slope only when its side or corner direction lines up with
 * the direction being asked about, and a ridge's per-face slope when the neighbour is a ridge.
 * Ridge slopes are derived from roof support on the four horizontal faces, with a standalone
 * fallback when no roof defines them. Every lookup goes through Owner.Api, so a null Api yields
 * empty results rather than neighbour data.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VSRoofing
{
    public partial class AutoRoofData : IRotatable
    {
        /// <summary>
        /// Builds the neighbour facts for a standard roof piece: forward is one block along the
        /// side facing, backward is the opposite block. Forward, clockwise and counter-clockwise
        /// accept only outer corners, backward only inner corners, and up and down accept any
        /// corner type. MaxSlope is fixed at 5, the same full-slope value the ridge code tests for.
        /// </summary>
        protected RoofContext BuildStandardContext()
        {
            BlockFacing sideFacing = BlockFacing.FromCode(Owner.Block.Variant["side"]);
            AutoSlopeInfo? forwardInfo = GetMatchingAutoSlopeInfo(Owner.Pos.AddCopy(sideFacing), CornerMatch.Outer);
            var (forwardPerpendicularInfo, forwardPerpendicularDirection) = GetPerpendicularAutoSlopeInfo(Owner.Pos.AddCopy(sideFacing));
            // Ridge neighbours are excluded here because a ridge behind this block is read
            // separately through GetMatchingRidgeAutoSlopeInfo below.
            AutoSlopeInfo? backwardInfo = GetMatchingAutoSlopeInfo(Owner.Pos.AddCopy(sideFacing.Opposite), CornerMatch.Inner, matchRidge: false);
            var (backwardPerpendicularInfo, backwardPerpendicularDirection) = GetPerpendicularAutoSlopeInfo(Owner.Pos.AddCopy(sideFacing.Opposite), AutoRoofType.Standard);
            AutoRoofType backwardPerpendicularRoofType = AutoRoofType.Standard;
            EaveVariant backwardPerpendicularSideEaveVariant = EaveVariant.None;
            // A standard perpendicular neighbour behind takes priority; an eave is only considered
            // when no standard one was found, and then the roof type and eave variant are recorded
            // so the context knows which kind matched.
            if (!backwardPerpendicularInfo.HasValue)
            {
                (backwardPerpendicularInfo, backwardPerpendicularDirection) = GetPerpendicularAutoSlopeInfo(Owner.Pos.AddCopy(sideFacing.Opposite), AutoRoofType.Eave);
                if (backwardPerpendicularInfo.HasValue)
                {
                    backwardPerpendicularRoofType = AutoRoofType.Eave;
                    // If Api is null or the entity is not an auto-roof, the pattern fails and the
                    // variant falls back to None.
                    backwardPerpendicularSideEaveVariant = (Owner.Api?.World.BlockAccessor.GetBlockEntity(Owner.Pos.AddCopy(sideFacing.Opposite)) is IAutoRoofEntity eaveEntity) ? eaveEntity.SideEaveVariant : EaveVariant.None;
                }
            }
            // Yields the ridge's slopes on the two faces beside this block's side, already
            // converted into corner infos pointing clockwise and counter-clockwise.
            var (backwardRidgeCw, backwardRidgeCcw) = GetMatchingRidgeAutoSlopeInfo(Owner.Pos.AddCopy(sideFacing.Opposite), Owner.Block.Variant["side"]);
            AutoSlopeInfo? upInfo = GetMatchingAutoSlopeInfo(Owner.Pos.AddCopy(BlockFacing.UP), CornerMatch.All);
            AutoSlopeInfo? downInfo = GetMatchingAutoSlopeInfo(Owner.Pos.AddCopy(BlockFacing.DOWN), CornerMatch.All);
            AutoSlopeInfo? cwInfo = GetMatchingAutoSlopeInfo(Owner.Pos.AddCopy(sideFacing.GetCW()), CornerMatch.Outer);
            AutoSlopeInfo? ccwInfo = GetMatchingAutoSlopeInfo(Owner.Pos.AddCopy(sideFacing.GetCCW()), CornerMatch.Outer);
            // Returns the corner type of the block behind together with up to two corner infos;
            // only an inner-ridge corner fills the second slot.
            var (backwardCornerType, (backwardCornerInfo, backwardSecondaryCornerInfo)) = GetAutoSlopeInnerCornerInfo(Owner.Pos.AddCopy(sideFacing.Opposite));
            return new RoofContext
            {
                ForwardInfo = forwardInfo,
                ForwardPerpendicularInfo = forwardPerpendicularInfo,
                ForwardPerpendicularDirection = forwardPerpendicularDirection,
                BackwardInfo = backwardInfo,
                BackwardPerpendicularInfo = backwardPerpendicularInfo,
                BackwardPerpendicularDirection = backwardPerpendicularDirection,
                BackwardPerpendicularRoofType = backwardPerpendicularRoofType,
                BackwardPerpendicularSideEaveVariant = backwardPerpendicularSideEaveVariant,
                BackwardRidgeCw = backwardRidgeCw,
                BackwardRidgeCcw = backwardRidgeCcw,
                BackwardCornerType = backwardCornerType,
                BackwardCornerInfo = backwardCornerInfo,
                BackwardSecondaryCornerInfo = backwardSecondaryCornerInfo,
                UpInfo = upInfo,
                DownInfo = downInfo,
                CwInfo = cwInfo,
                CcwInfo = ccwInfo,
                CwDirection = sideFacing.GetCW().Code,
                CcwDirection = sideFacing.GetCCW().Code,
                SideEaveVariant = SideEaveVariant,
                MaxSlope = 5
            };
        }

        /// <summary>
        /// Builds the neighbour facts for an eave, which looks one block up and forward for the
        /// roof it hangs from. The diagonal up-forward-clockwise and up-forward-counter-clockwise
        /// blocks must face sideways (clockwise or counter-clockwise of this side) to count, and
        /// may be standard roofs or eaves.
        /// </summary>
        protected EaveContext BuildEaveContext()
        {
            BlockFacing sideFacing = BlockFacing.FromCode(Owner.Block.Variant["side"]);
            BlockPos upForwardCwPos = Owner.Pos.AddCopy(BlockFacing.UP).AddCopy(sideFacing.GetCW());
            BlockPos upForwardCcwPos = Owner.Pos.AddCopy(BlockFacing.UP).AddCopy(sideFacing.GetCCW());
            // Uses the overload that matches against this block's own side, so only a standard
            // roof (or a ridge) above and in front counts, not an eave.
            AutoSlopeInfo? upForwardInfo = GetMatchingAutoSlopeInfo(Owner.Pos.AddCopy(BlockFacing.UP).AddCopy(sideFacing));
            var (forwardPerpendicularInfo, forwardPerpendicularDirection) = GetPerpendicularAutoSlopeInfo(Owner.Pos.AddCopy(sideFacing), AutoRoofType.Eave);
            AutoSlopeInfo? upForwardCwInfo = GetMatchingAutoSlopeInfo(upForwardCwPos, sideFacing.GetCW().Code);
            AutoSlopeInfo? upForwardCcwInfo = GetMatchingAutoSlopeInfo(upForwardCcwPos, sideFacing.GetCCW().Code);
            // The entity is only queried for its side eave variant when a matching slope was
            // found; otherwise the variant stays None.
            EaveVariant upForwardCwSideEaveVariant = (!upForwardCwInfo.HasValue) ? EaveVariant.None : ((Owner.Api.World.BlockAccessor.GetBlockEntity(upForwardCwPos) is IAutoRoofEntity upForwardCwEntity) ? upForwardCwEntity.SideEaveVariant : EaveVariant.None);
            EaveVariant upForwardCcwSideEaveVariant = (!upForwardCcwInfo.HasValue) ? EaveVariant.None : ((Owner.Api.World.BlockAccessor.GetBlockEntity(upForwardCcwPos) is IAutoRoofEntity upForwardCcwEntity) ? upForwardCcwEntity.SideEaveVariant : EaveVariant.None);
            return new EaveContext
            {
                UpForwardInfo = upForwardInfo,
                ForwardPerpendicularInfo = forwardPerpendicularInfo,
                ForwardPerpendicularDirection = forwardPerpendicularDirection,
                UpForwardCwInfo = upForwardCwInfo,
                UpForwardCwSideEaveVariant = upForwardCwSideEaveVariant,
                CwDirection = sideFacing.GetCW().Code,
                UpForwardCcwInfo = upForwardCcwInfo,
                UpForwardCcwSideEaveVariant = upForwardCcwSideEaveVariant,
                CcwDirection = sideFacing.GetCCW().Code
            };
        }

        /// <summary>
        /// Returns four slopes indexed by horizontal facing index, describing what a ridge block
        /// below supplies on each face.
        /// </summary>
        protected AutoSlopeInfo?[] RidgeInfoBelow()
        {
            /* If the block below is a ridge block, use its direct lower-side values. Otherwise,
             * inspect it as a roof or inner-ridge corner. */
            if (Owner.Api?.World.BlockAccessor.GetBlockEntity(Owner.Pos.AddCopy(BlockFacing.DOWN)) is IAutoRoofEntity belowEntity && belowEntity.RoofType == AutoRoofType.Ridge)
            {
                return belowEntity.RidgeInfo;
            }
            // Entries stay null unless the block below is a standard inner-ridge corner whose
            // corner parts have slope 5 and lower placement.
            AutoSlopeInfo?[] ridgeInfoBelow = new AutoSlopeInfo?[4];
            if (Owner.Api?.World.BlockAccessor.GetBlockEntity(Owner.Pos.AddCopy(BlockFacing.DOWN)) is IAutoRoofEntity roofEntity
                && roofEntity.RoofType == AutoRoofType.Standard
                && roofEntity.RoofCornerType == AutoSlopeCornerType.InnerRidge)
            {
                AutoSlopeCornerInfo?[] roofRidgeInfo = new AutoSlopeCornerInfo?[] { roofEntity.RidgeCornerInfo?.Item1, roofEntity.RidgeCornerInfo?.Item2 };
                foreach (AutoSlopeCornerInfo? roofInfo in roofRidgeInfo)
                {
                    // The null-conditional comparison is false for a missing corner part, so Value
                    // is only read when the part exists.
                    if (roofInfo?.Slope == 5 && roofInfo.Value.Placement == AutoSlopePlacement.Lower)
                    {
                        // The slope is stored at the index of the corner part's own direction,
                        // e.g. a part pointing east fills the east entry.
                        ridgeInfoBelow[BlockFacing.FromCode(roofInfo.Value.Direction).Index] = new AutoSlopeInfo { Slope = 5, Placement = AutoSlopePlacement.Lower };
                    }
                }
            }
            return ridgeInfoBelow;
        }

        /// <summary>
        /// Collects per-face ridge inputs for the four horizontal faces and bundles them with the
        /// below, neighbour and connection checks and the block's own Info.
        /// </summary>
        protected RidgeContext BuildRidgeContext()
        {
            /* Back-connection facts are gathered as raw neighbour facts. */
            AutoSlopeInfo?[] backInfo = new AutoSlopeInfo?[4];
            AutoSlopeInfo?[] backDownInfo = new AutoSlopeInfo?[4];
            (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)[] matchingRidgeConnect = new (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)[4];
            for (int i = 0; i < 4; i++)
            {
                BlockPos pos = Owner.Pos.AddCopy(BlockFacing.ALLFACES[i]);
                // Each face asks for a neighbour whose side points back toward this block (face
                // north wants a south-facing roof), with ridges ignored so only roof support
                // counts.
                backInfo[i] = GetMatchingAutoSlopeInfo(pos, BlockFacing.ALLFACES[i].Opposite.Code, matchRidge: false);
                backDownInfo[i] = RidgeBackDownInfo(i);
                // Ridge neighbours on each face report the slopes on their two faces beside the
                // shared edge.
                matchingRidgeConnect[i] = GetMatchingRidgeAutoSlopeInfo(pos, BlockFacing.ALLFACES[i].Code);
            }

            return new RidgeContext
            {
                BelowRidgeInfo = RidgeInfoBelow(),
                BackInfo = backInfo,
                BackDownInfo = backDownInfo,
                MatchingRidgeConnect = matchingRidgeConnect,
                RidgeNeighbour = RidgeNeighbours(),
                ConnectsToRoofShapedRidge = ConnectsToRoofShapedRidge(),
                SideIndex = BlockFacing.FromCode(Owner.Block.Variant["side"]).Index,
                OwnInfo = Info
            };
        }

        /* Returns the neighbour's forward slope only when the neighbour directly supports this block's backside. */
        protected AutoSlopeInfo? GetMatchingAutoSlopeInfo(BlockPos pos, CornerMatch cornerMatch = CornerMatch.All, bool matchRidge = true)
        {
            // Only standard roofs are matched here; an eave neighbour falls to the ridge branch,
            // which then returns null because it is not a ridge.
            if (Owner.Api?.World.BlockAccessor.GetBlockEntity(pos) is IAutoRoofEntity autoRoofEntity && autoRoofEntity.RoofType == AutoRoofType.Standard)
            {
                if (autoRoofEntity?.Block.Variant["side"] == Owner.Block.Variant["side"] || autoRoofEntity?.CornerInfo?.Direction == Owner.Block.Variant["side"])
                {
                    // A neighbour with the same side wins over a corner match, and its full Info
                    // is returned.
                    if (autoRoofEntity.Block.Variant["side"] == Owner.Block.Variant["side"])
                    {
                        return autoRoofEntity.Info;
                    }
                    else if (autoRoofEntity.CornerInfo?.Direction == Owner.Block.Variant["side"])
                    {
                        AutoSlopeCornerInfo cornerInfo = autoRoofEntity.CornerInfo.Value;
                        // CornerMatch is tested as bit flags: All returns the corner slope
                        // whatever the corner type, otherwise the neighbour's corner type must be
                        // one of the requested flags. For example, Outer against an inner corner
                        // falls through to null.
                        if (cornerMatch == CornerMatch.All)
                        {
                            return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                        }
                        else if ((cornerMatch & CornerMatch.Outer) == CornerMatch.Outer && autoRoofEntity!.RoofCornerType == AutoSlopeCornerType.Outer)
                        {
                            return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                        }
                        else if ((cornerMatch & CornerMatch.Inner) == CornerMatch.Inner && autoRoofEntity!.RoofCornerType == AutoSlopeCornerType.Inner)
                        {
                            return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                        }
                        else if ((cornerMatch & CornerMatch.InnerRidge) == CornerMatch.InnerRidge && autoRoofEntity!.RoofCornerType == AutoSlopeCornerType.InnerRidge)
                        {
                            return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                        }
                    }
                }
            }
            else if (matchRidge && Owner.Api?.World.BlockAccessor.GetBlockEntity(pos) is IAutoRoofEntity ridgeEntity)
            {
                if (ridgeEntity.RoofType == AutoRoofType.Ridge)
                {
                    // A ridge is read at the face opposite this block's side, i.e. the ridge face
                    // that points back toward a block facing that side.
                    return ridgeEntity.RidgeInfo[BlockFacing.FromCode(Owner.Block.Variant["side"]).Opposite.Index];
                }
            }
            return null;
        }

        /// <summary>
        /// Same matching as the overload above, but against an explicit direction instead of this
        /// block's side, and eaves are accepted alongside standard roofs.
        /// </summary>
        protected AutoSlopeInfo? GetMatchingAutoSlopeInfo(BlockPos pos, string direction, CornerMatch cornerMatch = CornerMatch.All, bool matchRidge = true)
        {
            if (Owner.Api?.World.BlockAccessor.GetBlockEntity(pos) is IAutoRoofEntity autoRoofEntity
                && (autoRoofEntity.RoofType == AutoRoofType.Standard || autoRoofEntity.RoofType == AutoRoofType.Eave))
            {
                if (autoRoofEntity?.Block.Variant["side"] == direction || autoRoofEntity?.CornerInfo?.Direction == direction)
                {
                    if (autoRoofEntity?.Block.Variant["side"] == direction)
                        return autoRoofEntity.Info;
                    else if (autoRoofEntity?.CornerInfo?.Direction == direction)
                    {
                        AutoSlopeCornerInfo cornerInfo = autoRoofEntity.CornerInfo.Value;
                        if (cornerMatch == CornerMatch.All)
                        {
                            return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                        }
                        else if ((cornerMatch & CornerMatch.Outer) == CornerMatch.Outer && autoRoofEntity!.RoofCornerType == AutoSlopeCornerType.Outer)
                        {
                            return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                        }
                        else if ((cornerMatch & CornerMatch.Inner) == CornerMatch.Inner && autoRoofEntity!.RoofCornerType == AutoSlopeCornerType.Inner)
                        {
                            return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                        }
                        else if ((cornerMatch & CornerMatch.InnerRidge) == CornerMatch.InnerRidge && autoRoofEntity!.RoofCornerType == AutoSlopeCornerType.InnerRidge)
                        {
                            return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                        }
                    }
                }
            }
            else if (matchRidge && Owner.Api?.World.BlockAccessor.GetBlockEntity(pos) is IAutoRoofEntity ridgeEntity)
            {
                if (ridgeEntity.RoofType == AutoRoofType.Ridge)
                {
                    // For direction north this reads the ridge's south entry, the face that points
                    // back along the requested direction.
                    return ridgeEntity.RidgeInfo[BlockFacing.FromCode(direction).Opposite.Index];
                }
            }
            return null;
        }

        /* Returns a neighbour on either side of this roof side. Callers still verify direction and slope. */
        protected (AutoSlopeInfo?, string?) GetPerpendicularAutoSlopeInfo(BlockPos pos)
        {
            // Accepts any roof type whose side is exactly clockwise or counter-clockwise of this
            // block's side and returns the side code it matched with.
            if (Owner.Api?.World.BlockAccessor.GetBlockEntity(pos) is IAutoRoofEntity autoRoofEntity
                && (autoRoofEntity?.Block.Variant["side"] == BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCCW().Code
                || autoRoofEntity?.Block.Variant["side"] == BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCW().Code))
            {
                return (autoRoofEntity == null ? null : autoRoofEntity.Info, autoRoofEntity?.Block.Variant["side"]);
            }
            return (null, null);
        }

        /// <summary>
        /// Like the overload above, but the neighbour must also be of the given roof type; any
        /// other type returns (null, null) before the side test.
        /// </summary>
        protected (AutoSlopeInfo?, string?) GetPerpendicularAutoSlopeInfo(BlockPos pos, AutoRoofType type)
        {
            if (Owner.Api?.World.BlockAccessor.GetBlockEntity(pos) is not IAutoRoofEntity autoRoofEntity || autoRoofEntity.RoofType != type)
            {
                return (null, null);
            }
            if (autoRoofEntity?.Block.Variant["side"] == BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCCW().Code
                || autoRoofEntity?.Block.Variant["side"] == BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCW().Code)
            {
                return (autoRoofEntity == null ? null : autoRoofEntity.Info, autoRoofEntity?.Block.Variant["side"]);
            }
            return (null, null);
        }

        /// <summary>
        /// Normalises a neighbour's corner description into a corner type plus up to two corner
        /// infos. Outer and inner corners put their single CornerInfo in the first slot; an
        /// inner-ridge corner supplies its pair, or two nulls if it has none; anything else,
        /// including a non-roof block, reports no infos.
        /// </summary>
        protected (AutoSlopeCornerType, (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)) GetAutoSlopeInnerCornerInfo(BlockPos pos)
        {
            if (Owner.Api?.World.BlockAccessor.GetBlockEntity(pos) is not IAutoRoofEntity autoRoofEntity)
            {
                return (AutoSlopeCornerType.None, (null, null));
            }
            switch (autoRoofEntity.RoofCornerType)
            {
                case AutoSlopeCornerType.Outer:
                case AutoSlopeCornerType.Inner:
                    return (autoRoofEntity.RoofCornerType, (autoRoofEntity.CornerInfo, null));
                case AutoSlopeCornerType.InnerRidge:
                    (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?) ridgeCornerInfo = autoRoofEntity.RidgeCornerInfo ?? (null, null);
                    return (autoRoofEntity.RoofCornerType, ridgeCornerInfo);
                case AutoSlopeCornerType.None:
                default:
                    return (autoRoofEntity.RoofCornerType, (null, null));
            }
        }

        /// <summary>
        /// Marks each horizontal face whose neighbour is a ridge; non-roof blocks and a null Api
        /// give false.
        /// </summary>
        protected bool[] RidgeNeighbours()
        {
            bool[] ridgeNeighbours = new bool[4];
            for (int i = 0; i < 4; i++)
            {
                BlockPos pos = Owner.Pos.AddCopy(BlockFacing.ALLFACES[i]);
                ridgeNeighbours[i] = (Owner.Api?.World.BlockAccessor.GetBlockEntity(pos) as IAutoRoofEntity)?.RoofType == AutoRoofType.Ridge;
            }
            return ridgeNeighbours;
        }

        /// <summary>
        /// Looks diagonally down along the given face for a roof that slopes back toward this
        /// block, ignoring ridges. The lookup is skipped, returning null, when the block directly
        /// below is already a standard roof with that same side, so the diagonal is only used when
        /// the block below does not provide that support itself.
        /// </summary>
        protected AutoSlopeInfo? RidgeBackDownInfo(int directionIndex)
        {
            BlockFacing directionFacing = BlockFacing.ALLFACES[directionIndex];
            string facingCode = directionFacing.Opposite.Code;
            if (Owner.Api?.World.BlockAccessor.GetBlockEntity(Owner.Pos.AddCopy(BlockFacing.DOWN)) is not IAutoRoofEntity downEntity ||
                downEntity.RoofType != AutoRoofType.Standard ||
                downEntity.Block.Variant["side"] != facingCode)
            {
                return GetMatchingAutoSlopeInfo(Owner.Pos.AddCopy(directionFacing).AddCopy(BlockFacing.DOWN), facingCode, CornerMatch.All, false);
            }
            return null;
        }

        /// <summary>
        /// Combines the same-level neighbour on this face, which must face back toward this block,
        /// with the diagonal-down result, and lets the resolver pick the slope for that face.
        /// </summary>
        protected AutoSlopeInfo? RoofDerivedRidgeDirectionSlope(int directionIndex)
        {
            BlockFacing directionFacing = BlockFacing.ALLFACES[directionIndex];
            return AutoRoofSlopeResolver.ResolveRidgeDirectionSlope(
                GetMatchingAutoSlopeInfo(Owner.Pos.AddCopy(directionFacing), directionFacing.Opposite.Code, CornerMatch.All, false),
                RidgeBackDownInfo(directionIndex)
            );
        }

        /// <summary>
        /// Produces the roof-supported slope for each horizontal face of a ridge. A slope-5 entry
        /// from the block below forces a full slope with middle placement on that face; other faces
        /// fall back to the neighbour-derived slope.
        /// </summary>
        public AutoSlopeInfo?[] RoofDerivedRidgeInfo()
        {
            /* A ridge block inherits roof support before applying shape preferences. */
            AutoSlopeInfo?[] ridgeInfoBelow = RidgeInfoBelow();
            AutoSlopeInfo?[] ridgeDirectionInfo = new AutoSlopeInfo?[4];
            for (int i = 0; i < 4; i++)
            {
                if (ridgeInfoBelow[i] is { Slope: 5 })
                {
                    ridgeDirectionInfo[i] = new AutoSlopeInfo { Slope = 5, Placement = AutoSlopePlacement.Middle };
                    continue;
                }
                ridgeDirectionInfo[i] = RoofDerivedRidgeDirectionSlope(i);
            }
            return ridgeDirectionInfo;
        }

        /// <summary>
        /// Checks each horizontal ridge neighbour for roof support on the two faces that run
        /// perpendicular to the direction toward it. For a ridge to the north, its east and west
        /// entries are tested; any value on either counts as a connection.
        /// </summary>
        protected bool ConnectsToRoofShapedRidge()
        {
            /* A roof can support both opposite directions from one full-slope ridge. */
            for (int i = 0; i < 4; i++)
            {
                BlockFacing facing = BlockFacing.ALLFACES[i];
                if (Owner.Api?.World.BlockAccessor.GetBlockEntity(Owner.Pos.AddCopy(facing)) is IAutoRoofEntity ridgeEntity &&
                    ridgeEntity.RoofType == AutoRoofType.Ridge)
                {
                    AutoSlopeInfo?[] roofDirectionInfo = ridgeEntity.RoofDerivedRidgeInfo();
                    if (roofDirectionInfo[facing.GetCW().Index].HasValue || roofDirectionInfo[facing.GetCCW().Index].HasValue)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Roof-derived slopes are used when the resolver finds a roof defining the shape or when a
        /// neighbouring ridge is roof shaped; otherwise the ridge draws standalone panels.
        /// </summary>
        public AutoSlopeInfo?[] CalculateRidgeInfo()
        {
            AutoSlopeInfo?[] ridgeInfo = RoofDerivedRidgeInfo();
            /* Neither side has roof support, but the connected block may itself be roof shaped. */
            if (!AutoRoofSlopeResolver.NoRoofDefinesTheShape(ridgeInfo) || ConnectsToRoofShapedRidge())
            {
                return ridgeInfo;
            }

            /* This branch is an isolated visual standalone. */
            bool[] standaloneRidgeDirection = AutoRoofSlopeResolver.StandaloneRidgePanels(RidgeNeighbours(), BlockFacing.FromCode(Owner.Block.Variant["side"]).Index);
            AutoSlopeInfo?[] standaloneRidgeInfo = new AutoSlopeInfo?[4];
            for (int i = 0; i < 4; i++)
            {
                // Every chosen face receives this block's own Info, and unchosen faces stay null.
                standaloneRidgeInfo[i] = standaloneRidgeDirection[i] ? Info : null;
            }
            return standaloneRidgeInfo;
        }

        /// <summary>
        /// Reads a ridge neighbour's computed slopes on the two faces beside the given direction
        /// and returns them as corner infos. Because the clockwise face's opposite is the
        /// counter-clockwise face, each result is tagged with the face its slope came from. For
        /// direction north, the first result holds the ridge's west slope tagged west and the
        /// second its east slope tagged east. A non-ridge neighbour gives (null, null).
        /// </summary>
        protected (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?) GetMatchingRidgeAutoSlopeInfo(BlockPos pos, string direction)
        {
            if (Owner.Api?.World.BlockAccessor.GetBlockEntity(pos) is IAutoRoofEntity ridgeEntity &&
                ridgeEntity.RoofType == AutoRoofType.Ridge)
            {
                BlockFacing directionFacing = BlockFacing.FromCode(direction);
                // Asks the neighbour to run its full ridge calculation, including the standalone
                // fallback, so the shared edge uses the same slopes the neighbour displays.
                AutoSlopeInfo?[] neighborRidgeInfo = ridgeEntity.CalculateRidgeInfo();
                AutoSlopeInfo? oppositeCwInfo = neighborRidgeInfo[directionFacing.GetCW().Opposite.Index];
                AutoSlopeInfo? oppositeCcwInfo = neighborRidgeInfo[directionFacing.GetCCW().Opposite.Index];

                /* The negotiated slope on this shared edge is expressed on the outer corner piece
                 * relative to each neighbour. */
                AutoSlopeCornerInfo? ownCwOuterRidgeInfo = null;
                if (oppositeCwInfo != null)
                {
                    ownCwOuterRidgeInfo = new AutoSlopeCornerInfo
                    {
                        Slope = oppositeCwInfo.Value.Slope,
                        Placement = oppositeCwInfo.Value.Placement,
                        Direction = directionFacing.GetCCW().Code
                    };
                }
                // Left null when the neighbour has no slope on that face, so the caller sees no
                // corner there.
                AutoSlopeCornerInfo? ownCcwOuterRidgeInfo = null;
                if (oppositeCcwInfo != null)
                {
                    ownCcwOuterRidgeInfo = new AutoSlopeCornerInfo
                    {
                        Slope = oppositeCcwInfo.Value.Slope,
                        Placement = oppositeCcwInfo.Value.Placement,
                        Direction = directionFacing.GetCW().Code
                    };
                }
                return (ownCwOuterRidgeInfo, ownCcwOuterRidgeInfo);
            }
            return (null, null);
        }
    }
}
