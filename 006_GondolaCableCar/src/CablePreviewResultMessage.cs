/*
 * Carries one preview result for a node pair, as a ProtoBuf contract. PinnedCablePreview reads the
 * fields: status 2 drops a matching pin, and status 1 with no obstacles and no further scan work
 * counts as ready.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace GondolaCableCar {
    [ProtoContract]
    internal sealed class CablePreviewResultMessage {
        [ProtoMember(1)] public string FirstNodeId { get; set; } = string.Empty;
        [ProtoMember(2)] public string SecondNodeId { get; set; } = string.Empty;
        [ProtoMember(3)] public int Status { get; set; }
        [ProtoMember(4)] public string Reason { get; set; } = string.Empty;
        [ProtoMember(5)] public double Sag { get; set; }
        [ProtoMember(6)] public List<ObstacleBlockMessage> Obstacles { get; set; } = new List<ObstacleBlockMessage>();
        [ProtoMember(7)] public long RequestId { get; set; }
        [ProtoMember(8)] public bool HasMoreScanWork { get; set; }
    }
}
