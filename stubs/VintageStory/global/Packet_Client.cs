// Stand-in of the game's network packet type Packet_Client (global namespace): a client packet with its id and one sub-message.
using System;

[ProtoBuf.ProtoContract]
public class Packet_Client
{
    /// <summary>Ids of the stand-in: ChannelPacket (a mod network channel) and BlockEntityPacket.</summary>
    public const int ChannelPacket = 23, BlockEntityPacket = 21;
    [ProtoBuf.ProtoMember(1)] public int Id;
    // Raw fields of the stand-in's channel and block-entity packets (not on the wire).
    public string Channel;
    public int Index;
    public Vintagestory.API.MathTools.BlockPos Pos;
    public byte[] Data;
    [ProtoBuf.ProtoMember(2)] public Packet_ActivateInventorySlot ActivateInventorySlot;
    [ProtoBuf.ProtoMember(3)] public Packet_MoveItemstack MoveItemstack;
    [ProtoBuf.ProtoMember(4)] public Packet_FlipItemstacks Flipitemstacks;
}
