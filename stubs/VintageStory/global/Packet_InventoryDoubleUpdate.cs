// Stand-in of the game's network packet type Packet_InventoryDoubleUpdate (global namespace): two changed slots.
using System;

[ProtoBuf.ProtoContract]
public class Packet_InventoryDoubleUpdate
{
    [ProtoBuf.ProtoMember(1)] public string InventoryId1;
    [ProtoBuf.ProtoMember(2)] public string InventoryId2;
    [ProtoBuf.ProtoMember(3)] public int SlotId1;
    [ProtoBuf.ProtoMember(4)] public int SlotId2;
    [ProtoBuf.ProtoMember(5)] public Packet_ItemStack ItemStack1;
    [ProtoBuf.ProtoMember(6)] public Packet_ItemStack ItemStack2;
}
