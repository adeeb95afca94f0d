/*
 * Protobuf message carrying one warning from WarnHudServerHandler to the client overlays. All
 * public fields are serialized implicitly, and the defaults give an 8 s display in #FF6B6B.
 */
using ProtoBuf;

namespace zenvonix.Modules.Warn
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class WarnHudPacket
    {
        public string Title = "";
        public string Message = "";
        public string Reason = "";
        public string Action = "";
        public string Duration = "";
        public float DisplaySeconds = 8f;
        public string AccentColorHex = "#FF6B6B";
        public int EffectiveHeat;
    }
}
