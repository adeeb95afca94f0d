/*
 * Serializes one block position as integer X, Y and Z plus a dimension number.
 */
using ProtoBuf;

namespace GondolaCableCar {
    [ProtoContract]
    internal sealed class ObstacleBlockMessage {
        [ProtoMember(1)] public int X { get; set; }
        [ProtoMember(2)] public int Y { get; set; }
        [ProtoMember(3)] public int Z { get; set; }
        [ProtoMember(4)] public int Dimension { get; set; }
    }
}
