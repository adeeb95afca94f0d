// Stand-in of the game's packet serializer Packet_InventoryContentsSerializer (global namespace): protobuf-net bytes of a Packet_InventoryContents.
using System;
using System.IO;

public class Packet_InventoryContentsSerializer
{
    public static Packet_InventoryContents DeserializeBuffer(byte[] buffer, int length, Packet_InventoryContents instance)
    {
        using var ms = new MemoryStream(buffer, 0, length, false);
        return ProtoBuf.Serializer.Merge(ms, instance);
    }
    public static byte[] SerializeToBytes(Packet_InventoryContents instance)
    {
        using var ms = new MemoryStream();
        ProtoBuf.Serializer.Serialize(ms, instance);
        return ms.ToArray();
    }
    public static int GetSize(Packet_InventoryContents instance) => SerializeToBytes(instance).Length;
}
