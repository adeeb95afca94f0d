/*
 * Describes one rune ability cast as a protobuf-net message. It carries who cast which ability, a
 * phase string, a motion vector as three floats, and cast and cooldown timing. It also holds
 * visuals such as colour, icon and cast style, plus the sound, the cast and release animations,
 * and whether jumping is allowed mid-cast. The ProtoMember numbers identify fields on the wire and
 * must stay stable.
 */
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract]
    public class RuneAbilityCastEffectPacket
    {
        [ProtoMember(1)] public string? PlayerUID { get; set; }
        [ProtoMember(2)] public string? AbilityId { get; set; }
        [ProtoMember(3)] public string? AbilityType { get; set; }
        [ProtoMember(4)] public string? ParticleColor { get; set; }
        [ProtoMember(5)] public string? Phase { get; set; }
        [ProtoMember(6)] public float CastTimeSec { get; set; }
        [ProtoMember(7)] public float MotionX { get; set; }
        [ProtoMember(8)] public float MotionY { get; set; }
        [ProtoMember(9)] public float MotionZ { get; set; }
        [ProtoMember(10)] public int CooldownSeconds { get; set; }
        [ProtoMember(11)] public string? NameLangKey { get; set; }
        [ProtoMember(12)] public string? CastStyle { get; set; }
        [ProtoMember(13)] public string? CastSound { get; set; }
        [ProtoMember(14)] public bool AllowJumpDuringCast { get; set; }
        [ProtoMember(15)] public string? IconAsset { get; set; }
        [ProtoMember(16)] public string? CastAnimation { get; set; }
        [ProtoMember(17)] public string? ReleaseAnimation { get; set; }
    }
}
