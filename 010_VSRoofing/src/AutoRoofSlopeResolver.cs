/*
 * Turns the neighbour facts held in a RoofContext, EaveContext or RidgeContext into the slope (1–5
 * plus placement) a roof panel should take and, where relevant, a corner type and corner connector
 * info. All methods are static and read only the context they are given. Standard and eave
 * resolution each run ordered checks where the first matching neighbour decides, with 3-Middle as
 * the fallback. Ridge resolution works per side index 0–3 in three passes: below-ridge slope 5
 * panels, back-roof slopes, then a standalone fallback when no side was set.
 */
using Vintagestory.API.Common;

namespace VSRoofing
{
    /// <summary>
    /// Encapsulates slope arbitration: given the resolved facing (compass/ridge/eave + variant),
    /// computes the appropriate slope and corner type for the panel.
    /// </summary>
    public static class AutoRoofSlopeResolver
    {
        #region Standard slope resolution

        /// <summary>
        /// Resolves the slope for Standard roofs based on matched neighbours.
        /// </summary>
        public static (AutoSlopeInfo, AutoSlopeCornerType, (AutoSlopeCornerInfo? cw, AutoSlopeCornerInfo? ccw)) ResolveStandardSlope(RoofContext ctx)
        {
            // 3-Middle is the result unless a branch below changes it.
            AutoSlopeInfo slopeInfo = new AutoSlopeInfo() { Slope = 3, Placement = AutoSlopePlacement.Middle };

            // Each branch returns early, so a forward neighbour always beats a perpendicular one,
            // and up/down neighbours are only read when nothing before them matched.
            if (ctx.ForwardInfo != null && ctx.BackwardInfo != null)
            {
                // With neighbours on both sides the panel is 1-Middle and takes the context's
                // backward corner fields.
                slopeInfo.Slope = 1;
                slopeInfo.Placement = AutoSlopePlacement.Middle;
                var (cornerType, corner, secondaryCorner) = ResolveBackwardCorner(ctx);
                return (slopeInfo, cornerType, (corner, secondaryCorner));
            }

            if (ctx.ForwardInfo != null)
            {
                // A Middle forward neighbour keeps slope 1; any other placement gives 2. Example:
                // forward 1-Upper gives 2-Lower.
                slopeInfo.Slope = ctx.ForwardInfo.Value.Placement == AutoSlopePlacement.Middle ? 1 : 2;
                slopeInfo.Placement = AutoSlopePlacement.Lower;
                var (cornerType, corner, secondaryCorner) = ResolveBackwardInnerCorner(ctx);
                return (slopeInfo, cornerType, (corner, secondaryCorner));
            }

            // A forward perpendicular neighbour is only followed when this panel has no side eave
            // variant.
            if (ctx.ForwardPerpendicularInfo != null && ctx.SideEaveVariant == EaveVariant.None)
            {
                var fp = ctx.ForwardPerpendicularInfo.Value;
                // Checks the side opposite the perpendicular neighbour: ccw info if the neighbour
                // lies cw, otherwise cw info.
                var otherSideCorner = ctx.ForwardPerpendicularDirection == ctx.CwDirection ? ctx.CcwInfo : ctx.CwInfo;

                // Nothing on the opposite side: copy the perpendicular slope and become an outer
                // corner facing that neighbour.
                if (otherSideCorner == null)
                {
                    slopeInfo = fp;
                    return (slopeInfo, AutoSlopeCornerType.Outer,
                        (new AutoSlopeCornerInfo { Slope = fp.Slope, Placement = fp.Placement, Direction = ctx.ForwardPerpendicularDirection }, null));
                }

                // Opposite side occupied: a backward neighbour decides as in the backward-only
                // branch; without one the perpendicular slope is copied with no corner.
                if (ctx.BackwardInfo != null)
                {
                    slopeInfo.Slope = ctx.BackwardInfo.Value.Placement == AutoSlopePlacement.Middle ? 1 : 2;
                    slopeInfo.Placement = AutoSlopePlacement.Upper;
                    var (cornerType, corner, secondaryCorner) = ResolveBackwardCorner(ctx);
                    return (slopeInfo, cornerType, (corner, secondaryCorner));
                }
                slopeInfo = fp;
                return (slopeInfo, AutoSlopeCornerType.None, (null, null));
            }

            if (ctx.BackwardInfo != null)
            {
                // Mirror of the forward rule but placed Upper: backward 2-Lower gives 2-Upper.
                slopeInfo.Slope = ctx.BackwardInfo.Value.Placement == AutoSlopePlacement.Middle ? 1 : 2;
                slopeInfo.Placement = AutoSlopePlacement.Upper;
                {
                    var (cornerType, corner, secondaryCorner) = ResolveBackwardCorner(ctx);
                    return (slopeInfo, cornerType, (corner, secondaryCorner));
                }
            }

            // Only MaxSlope above 4 allows slope 5. Up and down together give 5-Middle; a single
            // one gives 5 if Middle, else 4, placed Lower for up and Upper for down. Example:
            // UpInfo 5-Upper alone gives 4-Lower.
            if (ctx.MaxSlope > 4)
            {
                if (ctx.UpInfo != null && ctx.DownInfo != null)
                {
                    slopeInfo.Slope = 5;
                    slopeInfo.Placement = AutoSlopePlacement.Middle;
                }
                else if (ctx.UpInfo != null)
                {
                    slopeInfo.Slope = ctx.UpInfo.Value.Placement == AutoSlopePlacement.Middle ? 5 : 4;
                    slopeInfo.Placement = AutoSlopePlacement.Lower;
                }
                else if (ctx.DownInfo != null)
                {
                    slopeInfo.Slope = ctx.DownInfo.Value.Placement == AutoSlopePlacement.Middle ? 5 : 4;
                    slopeInfo.Placement = AutoSlopePlacement.Upper;
                }
            }
            else if (ctx.MaxSlope > 3)
            {
                // Here any up or down neighbour gives slope 4 whatever its placement; with
                // MaxSlope 3 or less, up/down neighbours are ignored.
                if (ctx.UpInfo != null) { slopeInfo.Slope = 4; slopeInfo.Placement = AutoSlopePlacement.Lower; }
                else if (ctx.DownInfo != null) { slopeInfo.Slope = 4; slopeInfo.Placement = AutoSlopePlacement.Upper; }
            }

            {
                // Every path reaching here, including the untouched 3-Middle default, takes its
                // corner from the inner-corner rules.
                var (cornerType, corner, secondaryCorner) = ResolveBackwardInnerCorner(ctx);
                return (slopeInfo, cornerType, (corner, secondaryCorner));
            }
        }

        private static (AutoSlopeCornerType, AutoSlopeCornerInfo?, AutoSlopeCornerInfo?) ResolveBackwardCorner(RoofContext ctx)
        {
            return (ctx.BackwardCornerType, ctx.BackwardCornerInfo, ctx.BackwardSecondaryCornerInfo);
        }

        private static (AutoSlopeCornerType, AutoSlopeCornerInfo?, AutoSlopeCornerInfo?) ResolveBackwardInnerCorner(RoofContext ctx)
        {
            // A perpendicular neighbour beats ridge connectors; its roof type is copied into
            // SourceRoofType.
            if (ctx.BackwardPerpendicularInfo != null && BackwardPerpendicularCanFormCorner(ctx))
            {
                var bp = ctx.BackwardPerpendicularInfo.Value;
                var innerCorner = new AutoSlopeCornerInfo
                {
                    Slope = bp.Slope,
                    Placement = bp.Placement,
                    Direction = ctx.BackwardPerpendicularDirection,
                    SourceRoofType = ctx.BackwardPerpendicularRoofType
                };
                return (AutoSlopeCornerType.InnerPerpendicular, innerCorner, null);
            }

            // Either ridge connector is enough for InnerRidge; cw fills the first slot, ccw the
            // second, and either may be null.
            if (ctx.BackwardRidgeCw != null || ctx.BackwardRidgeCcw != null)
            {
                return (AutoSlopeCornerType.InnerRidge, ctx.BackwardRidgeCw, ctx.BackwardRidgeCcw);
            }

            return (AutoSlopeCornerType.None, null, null);
        }

        /// <summary>
        /// Whether a perpendicular neighbour can provide an inner corner at the backward/forward edge.
        /// </summary>
        private static bool BackwardPerpendicularCanFormCorner(RoofContext ctx)
        {
            if (ctx.BackwardPerpendicularRoofType != AutoRoofType.Eave)
            {
                return true;
            }

            // For an eave neighbour: None allows the corner, Left only when it lies cw, Right only
            // when it lies ccw, any other value refuses.
            switch (ctx.BackwardPerpendicularSideEaveVariant)
            {
                case EaveVariant.None:
                    return true;
                case EaveVariant.Left:
                    return ctx.BackwardPerpendicularDirection == ctx.CwDirection;
                case EaveVariant.Right:
                    return ctx.BackwardPerpendicularDirection == ctx.CcwDirection;
                default:
                    return false;
            }
        }

        #endregion

        #region Eave slope resolution

        /// <summary>
        /// Resolves slope and corner info for Eave panels.
        /// </summary>
        public static (AutoSlopeInfo, AutoSlopeCornerType, AutoSlopeCornerInfo?) ResolveEaveSlope(EaveContext ctx)
        {
            AutoSlopeInfo slopeInfo = new AutoSlopeInfo() { Slope = 3, Placement = AutoSlopePlacement.Middle };
            AutoSlopeCornerInfo? cornerInfoCore = null;
            AutoSlopeCornerType cornerType = AutoSlopeCornerType.None;

            // An up-forward neighbour wins over a forward perpendicular one; its slope is copied
            // and Lower is raised to Upper, so 2-Lower gives 2-Upper.
            if (ctx.UpForwardInfo != null)
            {
                slopeInfo.Slope = ctx.UpForwardInfo.Value.Slope;
                slopeInfo.Placement = ctx.UpForwardInfo.Value.Placement == AutoSlopePlacement.Middle ? AutoSlopePlacement.Middle : AutoSlopePlacement.Upper;

                // Cw is tested before ccw, so when both qualify the inner corner faces cw; if
                // neither does, there is no corner.
                if (IsBottomOfSlope(ctx.UpForwardCwInfo))
                {
                    var value = ctx.UpForwardCwInfo.Value;
                    cornerType = AutoSlopeCornerType.Inner;
                    cornerInfoCore = new AutoSlopeCornerInfo
                    {
                        Slope = value.Slope,
                        Placement = value.Placement == AutoSlopePlacement.Middle ? AutoSlopePlacement.Middle : AutoSlopePlacement.Upper,
                        Direction = ctx.CwDirection,
                        SideEaveVariant = ctx.UpForwardCwSideEaveVariant
                    };
                }
                else if (IsBottomOfSlope(ctx.UpForwardCcwInfo))
                {
                    var value = ctx.UpForwardCcwInfo.Value;
                    cornerType = AutoSlopeCornerType.Inner;
                    cornerInfoCore = new AutoSlopeCornerInfo
                    {
                        Slope = value.Slope,
                        Placement = value.Placement == AutoSlopePlacement.Middle ? AutoSlopePlacement.Middle : AutoSlopePlacement.Upper,
                        Direction = ctx.CcwDirection,
                        SideEaveVariant = ctx.UpForwardCcwSideEaveVariant
                    };
                }
            }
            else if (ctx.ForwardPerpendicularInfo != null)
            {
                // Without an up-forward neighbour, copy the forward perpendicular slope as an
                // outer corner facing it.
                slopeInfo = ctx.ForwardPerpendicularInfo.Value;
                cornerType = AutoSlopeCornerType.Outer;
                cornerInfoCore = new AutoSlopeCornerInfo
                {
                    Slope = slopeInfo.Slope,
                    Placement = slopeInfo.Placement,
                    Direction = ctx.ForwardPerpendicularDirection
                };
            }

            return (slopeInfo, cornerType, cornerInfoCore);
        }

        private static bool IsBottomOfSlope([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] AutoSlopeInfo? info)
        {
            // Null makes both lifted comparisons false, so null never counts; NotNullWhen lets
            // callers read .Value after true. Example: 4-Lower and 3-Upper count, 4-Upper does
            // not.
            return info?.Placement == AutoSlopePlacement.Lower || info?.Slope == 3;
        }

        #endregion

        #region Ridge slope resolution

        /// <summary>
        /// Computes the ridge direction slope and placement given back roofs.
        /// Returns null if no back roof connection exists.
        /// </summary>
        public static AutoSlopeInfo? ResolveRidgeDirectionSlope(AutoSlopeInfo? backInfo, AutoSlopeInfo? backDownInfo)
        {
            if (backInfo != null)
            {
                // Back 1-Lower continues as 1-Middle; otherwise Upper at 1 for a Middle back roof,
                // else 2, e.g. back 3-Lower gives 2-Upper.
                if (backInfo.Value.Slope == 1 && backInfo.Value.Placement == AutoSlopePlacement.Lower)
                {
                    return new AutoSlopeInfo { Slope = 1, Placement = AutoSlopePlacement.Middle };
                }
                return new AutoSlopeInfo
                {
                    Slope = backInfo.Value.Placement == AutoSlopePlacement.Middle ? 1 : 2,
                    Placement = AutoSlopePlacement.Upper
                };
            }

            // Only read when there is no back roof: slope copied, Middle for slope 3 and Lower for
            // any other.
            if (backDownInfo != null)
            {
                return new AutoSlopeInfo
                {
                    Slope = backDownInfo.Value.Slope,
                    Placement = backDownInfo.Value.Slope == 3 ? AutoSlopePlacement.Middle : AutoSlopePlacement.Lower
                };
            }

            // Null makes ResolveRidgeSlope use the matching ridge connector for that side.
            return null;
        }

        /// <summary>
        /// Resolves the 4-directional ridge slopes: direction slopes and perpendicular corner connector slopes.
        /// </summary>
        public static (AutoSlopeInfo?[], (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)[]) ResolveRidgeSlope(RidgeContext ctx)
        {
            // Index i means the same side in every array, so each context array needs at least
            // four entries.
            var ridgeInfo = new AutoSlopeInfo?[4];
            var ridgeCornerInfos = new (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)[] { (null, null), (null, null), (null, null), (null, null) };

            // Below-ridge slope 5 panels become middle panels
            for (int i = 0; i < ridgeInfo.Length; i++)
            {
                if (ctx.BelowRidgeInfo[i]?.Slope == 5)
                {
                    var ridgeBelowSlope = ctx.BelowRidgeInfo[i].Value;
                    ridgeBelowSlope.Placement = AutoSlopePlacement.Middle;
                    ridgeInfo[i] = ridgeBelowSlope;
                }
            }

            // Ridge direction slopes from back roofs
            for (int i = 0; i < ridgeInfo.Length; i++)
            {
                // Sides already set by a slope 5 below-ridge panel never pick up back-roof slopes
                // or ridge connectors.
                if (ridgeInfo[i] == null)
                {
                    AutoSlopeInfo? result = ResolveRidgeDirectionSlope(ctx.BackInfo[i], ctx.BackDownInfo[i]);
                    if (result != null)
                    {
                        ridgeInfo[i] = result;
                    }
                    else
                    {
                        // No back connection — use matching ridge connect
                        ridgeCornerInfos[i] = ctx.MatchingRidgeConnect[i];
                    }
                }
            }

            // Standalone ridge fallback
            if (NoRoofDefinesTheShape(ridgeInfo) && !ctx.ConnectsToRoofShapedRidge)
            {
                // Only when all four sides are empty and no roof-shaped ridge is joined do the
                // standalone sides take this panel's own slope.
                var standalonePanels = StandaloneRidgePanels(ctx.RidgeNeighbour, ctx.SideIndex);
                for (int i = 0; i < 4; i++)
                {
                    if (standalonePanels[i])
                    {
                        ridgeInfo[i] = ctx.OwnInfo;
                    }
                }
            }

            return (ridgeInfo, ridgeCornerInfos);
        }

        private static int Opposite(int direction)
        {
            // Opposite sides differ by two: 0↔2, 1↔3, with 3 wrapping to 1.
            return (direction + 2) % 4;
        }

        /// <summary>
        /// True if no roof neighbour will define the shape of this ridge.
        /// </summary>
        public static bool NoRoofDefinesTheShape(AutoSlopeInfo?[] ridgeInfo)
        {
            // Reads exactly four entries, so a shorter array throws.
            for (int i = 0; i < 4; i++)
            {
                if (ridgeInfo[i] != null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Determines which compass sides a ridge panel should be set to when it does not join
        /// any roof that would otherwise define its shape.
        /// </summary>
        public static bool[] StandaloneRidgePanels(bool[] ridgeNeighbour, int sideIndex)
        {
            // neighbourIndex ends as the last side with a neighbour and is only used when there is
            // exactly one.
            int neighbourCount = 0;
            int neighbourIndex = 0;
            for (int i = 0; i < 4; i++)
            {
                if (ridgeNeighbour[i])
                {
                    neighbourCount++;
                    neighbourIndex = i;
                }
            }

            var result = new bool[4];

            // Two or more neighbours: panels go on every free side, so neighbours at 0 and 1 give
            // [false,false,true,true].
            if (neighbourCount > 1)
            {
                for (int i = 0; i < 4; i++)
                {
                    result[i] = !ridgeNeighbour[i];
                }
                return result;
            }

            // With no neighbours sideIndex is used instead; that side and its opposite are
            // excluded, so a single neighbour at 1 gives [true,false,true,false].
            int single = neighbourCount == 0 ? sideIndex : neighbourIndex;
            for (int i = 0; i < 4; i++)
            {
                result[i] = i != single && i != Opposite(single);
            }

            return result;
        }

        #endregion
    }
}
