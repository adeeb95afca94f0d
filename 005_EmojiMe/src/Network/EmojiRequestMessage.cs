using ProtoBuf;

namespace EmojiMe.Network;

/// <summary>
/// Client to server: asks for the image of one pack emoji by its asset path.
/// </summary>
[ProtoContract]
public class EmojiRequestMessage
{
    [ProtoMember(1)] public string AssetPath { get; set; } = "";
}
