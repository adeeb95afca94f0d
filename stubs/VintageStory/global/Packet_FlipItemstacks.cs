// Stand-in of the game's network packet type Packet_FlipItemstacks (global namespace): swap two slots.
using System;

[ProtoBuf.ProtoContract]
public class Packet_FlipItemstacks
{
    [ProtoBuf.ProtoMember(1)] public string SourceInventoryId;
    [ProtoBuf.ProtoMember(2)] public int SourceSlot;
    [ProtoBuf.ProtoMember(3)] public string TargetInventoryId;
    [ProtoBuf.ProtoMember(4)] public int TargetSlot;
    [ProtoBuf.ProtoMember(5)] public int SourceTabIndex;
    [ProtoBuf.ProtoMember(6)] public int TargetTabIndex;
}
