// Stand-in of the game's network packet type Packet_ItemStack (global namespace): one item stack on the wire.
using System;

[ProtoBuf.ProtoContract]
public class Packet_ItemStack
{
    [ProtoBuf.ProtoMember(1)] public int ItemClass;
    [ProtoBuf.ProtoMember(2)] public int ItemId;
    [ProtoBuf.ProtoMember(3)] public int StackSize;
    [ProtoBuf.ProtoMember(4)] public byte[] Attributes;
}
