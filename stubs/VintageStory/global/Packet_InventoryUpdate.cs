// Stand-in of the game's network packet type Packet_InventoryUpdate (global namespace): one changed slot.
using System;

[ProtoBuf.ProtoContract]
public class Packet_InventoryUpdate
{
    [ProtoBuf.ProtoMember(1)] public string InventoryId;
    [ProtoBuf.ProtoMember(2)] public int SlotId;
    [ProtoBuf.ProtoMember(3)] public Packet_ItemStack ItemStack;
}
