// Stand-in of the game's packet serializer Packet_ClientSerializer (global namespace): protobuf-net bytes of a Packet_Client.
using System;
using System.IO;

public class Packet_ClientSerializer
{
    public static Packet_Client DeserializeBuffer(byte[] buffer, int length, Packet_Client instance)
    {
        using var ms = new MemoryStream(buffer, 0, length, false);
        return ProtoBuf.Serializer.Merge(ms, instance);
    }
    public static byte[] SerializeToBytes(Packet_Client instance)
    {
        using var ms = new MemoryStream();
        ProtoBuf.Serializer.Serialize(ms, instance);
        return ms.ToArray();
    }
    public static int GetSize(Packet_Client instance) => SerializeToBytes(instance).Length;
}
