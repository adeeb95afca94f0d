// Stand-in of the game's network packet type Packet_Client (global namespace): a client packet with its id and one sub-message.
using System;

[ProtoBuf.ProtoContract]
public class Packet_Client
{
    [ProtoBuf.ProtoMember(1)] public int Id;
    [ProtoBuf.ProtoMember(2)] public Packet_ActivateInventorySlot ActivateInventorySlot;
    [ProtoBuf.ProtoMember(3)] public Packet_MoveItemstack MoveItemstack;
    [ProtoBuf.ProtoMember(4)] public Packet_FlipItemstacks Flipitemstacks;
}
