using ProtoBuf;

namespace VsQuest
{
    /// <summary>
    /// Server to client on the "brinevanmusic" channel: start the ambient track of this key (a music
    /// key or a URL), or stop whatever ambient track plays.
    /// </summary>
    [ProtoContract]
    public class AmbientMusicControlMessage
    {
        [ProtoMember(1)] public string Key { get; set; }
        [ProtoMember(2)] public bool Stop { get; set; }
    }
}
