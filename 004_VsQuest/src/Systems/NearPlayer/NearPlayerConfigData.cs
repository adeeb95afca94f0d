/*
 * The protobuf form of the trigger config, with every public field implicit, used for storage and
 * packets; enums are plain ints.
 */
using ProtoBuf;

namespace VsQuest.Systems.NearPlayer;

[ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
public class NearPlayerConfigData
{
    public float radius;
    public string? achievementId;
    public int triggerMode;
    public int scope;
    public bool oneTime;
    public float cooldownSeconds;
    public string? particleType;
    public int[]? particleColor;
    public string? discoverableAchievements;
}
