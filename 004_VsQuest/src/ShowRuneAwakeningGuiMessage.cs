/*
 * Empty protobuf contract whose type alone signals opening the rune awakening window.
 */
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract]
    public class ShowRuneAwakeningGuiMessage
    {
    }
}
