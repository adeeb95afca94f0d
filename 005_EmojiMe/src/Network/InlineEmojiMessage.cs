using ProtoBuf;

namespace EmojiMe.Network;

/// <summary>
/// Server to client: one pack image, gzipped, with its native size and its pack's max size.
/// </summary>
[ProtoContract]
public class InlineEmojiMessage
{
    [ProtoMember(1)] public string AssetPath { get; set; } = "";
    [ProtoMember(2)] public byte[] CompressedData { get; set; } = Array.Empty<byte>();
    [ProtoMember(3)] public int Width { get; set; }
    [ProtoMember(4)] public int Height { get; set; }
    [ProtoMember(5)] public int MaxSize { get; set; } = 128;
}
