// Stand-in of the maker's server side of the client signature report (channel "CyterexClientSignature"): the findings a client sends.
using ProtoBuf;

namespace CyterexServerMods.Modules.ClientSignature
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public class ClientSignatureReport
    {
        public string[] Findings;
    }
}
