using ProtoBuf;

namespace VsQuest
{
    /// <summary>Sent to the casting player: the client launches its own entity along the direction.</summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class DashImpulseClientPacket
    {
        public float DirX;
        public float DirY;
        public float DirZ;
        public float LaunchPower;
        public float Vertical;
        public int DurationMs;
    }
}
