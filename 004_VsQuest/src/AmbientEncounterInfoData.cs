/*
 * Protobuf message with an encounter's display text keys, its boss roster and enable flags, the
 * active boss, and rotation and respawn countdowns such as daysLeft and respawnHoursLeft.
 */
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class AmbientEncounterInfoData
    {
        public string encounterId;
        public string encounterNameKey;
        public string encounterDescKey;
        public string[] bossKeys;
        public string[] bossNameKeys;
        public string[] bossDescKeys;
        public string[] bossEntityCodes;
        public bool[] bossEnabled;
        public string activeBossKey;
        public double rotationDays;
        public int daysLeft;
        public bool bossDead;
        public int respawnHoursLeft;
    }
}
