/*
 * Protobuf packet with two public float fields, tagged 1 and 2, for a screen shake's intensity and
 * duration.
 */
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract]
    public class ScreenShakePacket
    {
        [ProtoMember(1)] public float Intensity;
        [ProtoMember(2)] public float DurationMs;
    }
}
