/*
 * Runtime state of one encounter: status, wave and kill progress, tracked mob and boss entity ids,
 * start, cooldown and preparation times kept both as game hours and as milliseconds, the anchor
 * block and dimension, and per-participant kill and death tallies. ImplicitFields.AllPublic
 * numbers the protobuf fields from the public members, so renaming, adding or removing a public
 * field can shift the numbers that already saved data depends on.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Represents the complete runtime state of an encounter for the encounter engine.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EncounterState
    {
        public EncounterStatus status = EncounterStatus.Idle;

        public string encounterId;

        public string difficultyId;

        public int currentWaveIndex;

        public int totalWaves;

        public int totalMobsInWave;

        public int killedMobsCount;

        public List<long> aliveMobEntityIds = new List<long>();

        public List<long> corpseEntityIds = new List<long>();

        public long bossEntityId;

        public bool bossSpawned;

        public double startTotalHours;

        public long encounterStartMs;

        public double cooldownUntilTotalHours;

        public long cooldownEndRealMs;

        public long cooldownEndUtcMs;

        public int anchorX;

        public int anchorY;

        public int anchorZ;

        public int anchorDim;

        public List<string> participantUids = new List<string>();

        public int bestWaveReached;

        public double survivalSeconds;

        public int requiredKills;

        public Dictionary<string, int> participantKills = new Dictionary<string, int>();

        public Dictionary<string, int> participantDeaths = new Dictionary<string, int>();

        public double zoneLeaveStartMs;

        public long lastMobDeathMs;

        public List<string> secondChanceUids = new List<string>();

        public long preparationEndMs;

        public long secondaryBossEntityId;

        public bool secondaryBossSpawned;

        public int nonIgnoredMobsTotal;

        public bool linkedHealthActive;

        /// <summary>
        /// ProtoIgnore keeps this in-memory flag out of serialized data, so it is false on every
        /// freshly deserialized copy.
        /// </summary>
        [ProtoIgnore]
        public bool dirty;
    }
}
