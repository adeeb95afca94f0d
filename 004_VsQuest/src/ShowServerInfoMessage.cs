/*
 * Protobuf message with one implicitly tagged int, startTab, for the server info window.
 */
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ShowServerInfoMessage
    {
        public int startTab { get; set; }
    }
}
