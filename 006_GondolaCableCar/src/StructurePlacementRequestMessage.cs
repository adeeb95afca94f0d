/*
 * Carries a structure placement request as a ProtoBuf contract: the clicked block and face, an
 * optional yaw, an optional expected target block, an optional confirmation block with its exact
 * hit point, and a construction profile code. Each optional group has its own Has flag, since a
 * zero coordinate or zero yaw cannot mark absence.
 */
using ProtoBuf;

namespace GondolaCableCar {
    [ProtoContract]
    internal sealed class StructurePlacementRequestMessage {
        [ProtoMember(1)] public int X { get; set; }
        [ProtoMember(2)] public int Y { get; set; }
        [ProtoMember(3)] public int Z { get; set; }
        [ProtoMember(4)] public int Dimension { get; set; }
        [ProtoMember(5)] public int FaceIndex { get; set; }
        [ProtoMember(6)] public bool HasPlacementYaw { get; set; }
        [ProtoMember(7)] public float PlacementYaw { get; set; }
        [ProtoMember(8)] public bool HasExpectedTarget { get; set; }
        [ProtoMember(9)] public int ExpectedX { get; set; }
        [ProtoMember(10)] public int ExpectedY { get; set; }
        [ProtoMember(11)] public int ExpectedZ { get; set; }
        [ProtoMember(12)] public bool HasConfirmation { get; set; }
        [ProtoMember(13)] public int ConfirmationX { get; set; }
        [ProtoMember(14)] public int ConfirmationY { get; set; }
        [ProtoMember(15)] public int ConfirmationZ { get; set; }
        [ProtoMember(16)] public double ConfirmationHitX { get; set; }
        [ProtoMember(17)] public double ConfirmationHitY { get; set; }
        [ProtoMember(18)] public double ConfirmationHitZ { get; set; }
        /// <summary>
        /// With no expected target, any resolved position matches; otherwise all three coordinates
        /// must be equal, and the dimension is not compared.
        /// </summary>
        internal bool MatchesResolvedTarget(int x, int y, int z) {
            return !HasExpectedTarget
                || ExpectedX == x && ExpectedY == y && ExpectedZ == z;
        }
        /// <summary>
        /// Tag numbers, not source order, fix the wire layout, so this member placed after the
        /// method is still field 19.
        /// </summary>
        [ProtoMember(19)] public string ConstructionProfileCode { get; set; } = string.Empty;
    }
}
