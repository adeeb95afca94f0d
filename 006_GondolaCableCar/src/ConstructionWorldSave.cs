/*
 * Protobuf save container for the construction sites, with a schema number defaulting to 1 and a
 * generation counter.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace GondolaCableCar;

[ProtoContract]
public sealed class ConstructionWorldSave
{
    [ProtoMember(1)] public int Schema { get; set; } = 1;
    [ProtoMember(2)] public long Generation { get; set; }
    [ProtoMember(3)] public List<ConstructionSiteState> Sites { get; set; } = new();
}
