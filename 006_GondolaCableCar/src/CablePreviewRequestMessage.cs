/*
 * Carries, as a ProtoBuf contract, two route id and node id pairs, an expected revision number, a
 * list of changed block positions and a request id. Strings start empty and the list starts as an
 * empty list, so a field absent from the message leaves them non-null.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using ProtoBuf;

namespace GondolaCableCar {
    [ProtoContract]
    internal sealed class CablePreviewRequestMessage {
        [ProtoMember(1)] public string FirstRouteId { get; set; } = string.Empty;
        [ProtoMember(2)] public string FirstNodeId { get; set; } = string.Empty;
        [ProtoMember(3)] public string SecondRouteId { get; set; } = string.Empty;
        [ProtoMember(4)] public string SecondNodeId { get; set; } = string.Empty;
        [ProtoMember(5)] public long ExpectedRevision { get; set; }
        [ProtoMember(6)] public List<ObstacleBlockMessage> ChangedBlocks { get; set; } = new List<ObstacleBlockMessage>();
        [ProtoMember(7)] public long RequestId { get; set; }
    }
}
