using ProtoBuf;

namespace EmojiMe.Network;

/// <summary>
/// Server to client: the configs of the server's packs (as JSON), without their images.
/// </summary>
[ProtoContract]
public class PackListMessage
{
    [ProtoMember(1)] public string PacksJson { get; set; } = "[]";
}
