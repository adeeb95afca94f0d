// Stand-in of the game's network packet type Packet_InventoryContents (global namespace): every slot of an inventory.
using System;

[ProtoBuf.ProtoContract]
public class Packet_InventoryContents
{
    [ProtoBuf.ProtoMember(1)] public int ClientId;
    [ProtoBuf.ProtoMember(2)] public string InventoryClass;
    [ProtoBuf.ProtoMember(3)] public string InventoryId;
    [ProtoBuf.ProtoMember(4)] public Packet_ItemStack[] Itemstacks;
    public int ItemstacksCount => Itemstacks?.Length ?? 0;
    public int ItemstacksLength => Itemstacks?.Length ?? 0;
}
