/*
 * Protobuf message holding one ambient encounter's settings: per-boss keys, entity codes, quests,
 * enable flags and leash ranges, the active boss and rotation period, tier data, and arena options
 * such as respawn radius and spawn delay.
 */
using ProtoBuf;

namespace VsQuest
{
    /// <summary>
    /// AllPublic serializes every public field without per-field attributes.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class AmbientEncounterControlData
    {
        public string encounterId;
        public string[] bossKeys;
        public string[] bossNameKeys;
        public string[] bossEntityCodes;
        public string[] bossQuestIds;
        public bool[] bossEnabled;
        public float[] bossLeashRanges;
        public float[] bossOutOfCombatLeashRanges;
        public float yOffset;
        public string activeBossKey;
        public double rotationDays;
        public bool isReadOnly;
        public int tier;
        public bool hasTiers;
        public string[] tierDisplayNames;
        public bool arenaEnabled;
        public bool arenaKeepInventory;
        public float arenaYOffset;
        public float arenaRespawnRadius;
        public int arenaSpawnDelayMs;
        public bool arenaPvpDisabled;
    }
}
