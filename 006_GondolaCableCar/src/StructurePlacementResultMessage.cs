/*
 * Reports a structure placement outcome as a ProtoBuf contract: a success flag and message text.
 */
using ProtoBuf;

namespace GondolaCableCar {
    [ProtoContract]
    internal sealed class StructurePlacementResultMessage {
        [ProtoMember(1)] public bool Success { get; set; }
        [ProtoMember(2)] public string Message { get; set; } = string.Empty;
    }
}
