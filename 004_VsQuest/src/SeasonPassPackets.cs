/*
 * Protobuf contracts for season pass state sync and reward claims. The sync message carries level,
 * XP, premium flag, the claimed reward lists, a level-up flag and the season definition JSON. A
 * claim names a level and whether it is on the premium track.
 */
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract]
    public class SeasonPassSyncMessage
    {
        [ProtoMember(1)] public string SeasonId { get; set; }
        [ProtoMember(2)] public int Level { get; set; }
        [ProtoMember(3)] public int Xp { get; set; }
        [ProtoMember(4)] public int TotalXpForLevel { get; set; }
        [ProtoMember(5)] public bool HasPremium { get; set; }
        /// <summary>
        /// With no initializer, an empty array arrives as null.
        /// </summary>
        [ProtoMember(6)] public string[] ClaimedFree { get; set; }
        [ProtoMember(7)] public string[] ClaimedPremium { get; set; }
        [ProtoMember(8)] public bool LeveledUp { get; set; }
        /// <summary>The active season's definition (JSON) the client's window draws; null when none is active.</summary>
        [ProtoMember(9)] public string SeasonJson { get; set; }
    }

    [ProtoContract]
    public class SeasonPassClaimMessage
    {
        [ProtoMember(1)] public int Level { get; set; }
        [ProtoMember(2)] public bool IsPremium { get; set; }
    }
}
