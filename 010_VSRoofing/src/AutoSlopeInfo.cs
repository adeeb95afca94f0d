using ProtoBuf;

namespace VSRoofing
{
    #region Data Classes

    /// <summary>
    /// Slope information attached to a roof panel as a block entity behavior blob. Not persisted to world save.
    /// </summary>
    [ProtoContract]
    public struct AutoSlopeInfo
    {
        /// <summary>Slope index (1–5). Higher = steeper pitch.</summary>
        [ProtoMember(1)]
        public int Slope;

        /// <summary>Position of this panel within its slope step.</summary>
        [ProtoMember(2)]
        public AutoSlopePlacement Placement;

        /// <summary>
        /// Formats as slope-placement, for example "3-Middle".
        /// </summary>
        public override readonly string ToString() => $"{Slope}-{Placement}";
    }

    /// <summary>
    /// Extended slope info for corner geometry. Carries directionality on top of
    /// the base slope. Not persisted to world save.
    /// </summary>
    [ProtoContract]
    public struct AutoSlopeCornerInfo
    {
        /// <summary>Slope index (1–5).</summary>
        [ProtoMember(1)]
        public int Slope;

        /// <summary>Position within the slope step.</summary>
        [ProtoMember(2)]
        public AutoSlopePlacement Placement;

        /// <summary>Block face direction (north/east/south/west).</summary>
        [ProtoMember(3)]
        public string Direction;

        /// <summary>If the corner connector panel came from an eave roof, which side of that eave contains the connector.</summary>
        [ProtoMember(4)]
        public EaveVariant SideEaveVariant;

        /// <summary>Type of roof the corner connector came from, used to distinguish wall-side and rooftop inner corners.</summary>
        [ProtoMember(5)]
        public AutoRoofType SourceRoofType;

        public override readonly string ToString() => $"{Direction}: {Slope}-{Placement}";

        /// <summary>
        /// Drops Direction, SideEaveVariant and SourceRoofType, keeping only slope and placement.
        /// </summary>
        public static implicit operator AutoSlopeInfo(AutoSlopeCornerInfo info) => new AutoSlopeInfo { Slope = info.Slope, Placement = info.Placement };
    }

    #endregion
}
