/*
 * Immutable inputs for a ridge decision, with per-side arrays of below-ridge, back and back-down
 * slope info, matching clockwise and counter-clockwise corner connections and neighbour flags,
 * plus this block's own info.
 */
namespace VSRoofing
{
    public readonly struct RidgeContext
    {
        public required AutoSlopeInfo?[] BelowRidgeInfo { get; init; }
        public required AutoSlopeInfo?[] BackInfo { get; init; }
        public required AutoSlopeInfo?[] BackDownInfo { get; init; }
        public required (AutoSlopeCornerInfo? cw, AutoSlopeCornerInfo? ccw)[] MatchingRidgeConnect { get; init; }
        public required bool[] RidgeNeighbour { get; init; }
        public bool ConnectsToRoofShapedRidge { get; init; }
        public int SideIndex { get; init; }
        public AutoSlopeInfo OwnInfo { get; init; }
    }
}
