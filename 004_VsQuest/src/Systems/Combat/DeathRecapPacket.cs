/*
 * ProtoBuf contract that carries a boss fight's results to the client-side recap dialog. Fields
 * travel by their member numbers, so those numbers must stay fixed for existing senders and
 * receivers to agree.
 */
using ProtoBuf;

namespace VsQuest.Systems.Combat
{
    [ProtoContract]
    public class DeathRecapPacket
    {
        [ProtoMember(1)] public string BossName;
        [ProtoMember(2)] public string BossTrialKey;
        /// <summary>
        /// The recap prefers this when positive and otherwise uses FightDurationMinutes.
        /// </summary>
        [ProtoMember(3)] public double ElapsedSeconds;
        [ProtoMember(4)] public float DamageDealt;
        [ProtoMember(5)] public float DamageTaken;
        [ProtoMember(6)] public int DeathCount;
        /// <summary>
        /// Parallel arrays matched by index; either may be absent, in which case FailedChallenges
        /// fills in names or statuses.
        /// </summary>
        [ProtoMember(7)] public string[] ChallengeTypes;
        [ProtoMember(8)] public bool[] ChallengePassed;
        [ProtoMember(9)] public int QualityTier;
        [ProtoMember(10)] public int Tier;
        [ProtoMember(11)] public float FightDurationMinutes;
        [ProtoMember(12)] public string[] FailedChallenges;
        [ProtoMember(13)] public string[] FailureReasons;
        [ProtoMember(14)] public float SpeedkillRemainingMinutes;
    }
}
