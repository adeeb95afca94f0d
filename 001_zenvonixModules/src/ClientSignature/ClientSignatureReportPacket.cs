/*
 * Carries finding strings, serialized by protobuf-net from its fields.
 */
using ProtoBuf;

namespace zenvonix.Modules.ClientSignature
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public class ClientSignatureReportPacket
    {
        public string[]? Findings;
    }
}
