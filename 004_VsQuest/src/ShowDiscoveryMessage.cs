/*
 * Protobuf contracts for client notices. ShowDiscoveryMessage and ShowNotificationMessage have
 * identical members and tags, so a change to one does not carry over to the other.
 * ShowPromoCodeGuiMessage is an empty signal.
 */
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract]
    public class ShowDiscoveryMessage
    {
        [ProtoMember(1)] public string Notification { get; set; }
        [ProtoMember(2)] public string Template { get; set; }
        [ProtoMember(3)] public int Need { get; set; }
        [ProtoMember(4)] public string MobCode { get; set; }
        /// <summary>
        /// With no initializer, an empty Args array arrives as null.
        /// </summary>
        [ProtoMember(5)] public string[] Args { get; set; }
    }

    [ProtoContract]
    public class ShowNotificationMessage
    {
        [ProtoMember(1)] public string Notification { get; set; }
        [ProtoMember(2)] public string Template { get; set; }
        [ProtoMember(3)] public int Need { get; set; }
        [ProtoMember(4)] public string MobCode { get; set; }
        [ProtoMember(5)] public string[] Args { get; set; }
    }

    [ProtoContract]
    public class ShowPromoCodeGuiMessage
    {
    }
}
