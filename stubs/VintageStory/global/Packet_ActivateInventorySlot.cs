// Stand-in of the game's network packet type Packet_ActivateInventorySlot (global namespace): a click on a slot.
using System;

[ProtoBuf.ProtoContract]
public class Packet_ActivateInventorySlot
{
    [ProtoBuf.ProtoMember(1)] public int MouseButton;
    [ProtoBuf.ProtoMember(2)] public int Modifiers;
    [ProtoBuf.ProtoMember(3)] public string TargetInventoryId;
    [ProtoBuf.ProtoMember(4)] public int TargetSlot;
    [ProtoBuf.ProtoMember(5)] public int TabIndex;
}
