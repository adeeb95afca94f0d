/*
 * Declares three protobuf-net payload classes for encounter altars: a GUI snapshot of encounters,
 * difficulties and their live state, a full altar configuration, and a narrower area/region
 * settings update. They hold no logic. Each is a plain bag of public fields that protobuf-net
 * serializes without per-member attributes.
 */
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    /// <summary>
    /// ImplicitFields.AllPublic makes every public field part of the wire contract, with tags
    /// derived from the member set. Adding, removing or renaming a field therefore changes the
    /// format, so both ends must use the same class definition.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EncounterAltarGuiData
    {
        public string encounterId;
        public string nameKey;
        public string descKey;
        public string difficultyId;
        public string[] difficultyIds;
        public string[] difficultyNameKeys;
        public string[] difficultyDescKeys;
        public string[] difficultySymbols;

        public bool isActive;
        public bool isOnCooldown;
        public int currentWave;
        public int totalWaves;

        /// <summary>
        /// Nothing here ties the lengths of these arrays to one another or to the single-value
        /// fields above. Any code that reads them by a shared index depends on the sender keeping
        /// them aligned.
        /// </summary>
        public string[] encounterIds;
        public string[] encounterNameKeys;
        public string[] encounterDescKeys;
        public bool[] encounterEndless;
        public bool[] encounterActive;
        public bool[] encounterCooldown;
        public int[] encounterCurrentWave;
        public int[] encounterTotalWaves;

        public string[] encounterDifficultyIdsFlat;
        public string[] encounterDifficultyNameKeysFlat;
        public string[] encounterDifficultyDescKeysFlat;
        public string[] encounterDifficultySymbolsFlat;

        /// <summary>
        /// Per-encounter configured mode symbol.
        /// </summary>
        public string[] encounterModeSymbols;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EncounterAltarConfigData
    {
        public string encounterId;

        public int hologramRange;
        public bool hologramVisible;
        public bool hologramVisibleThroughWalls;
        public bool useLandClaimRegion;
        public int cooldownMinutes;
        public float activationRange;
        public float zoneRadius;
        public int maxConcurrentPlayers;

        public bool arenaEnabled;
        public bool arenaKeepInventory;
        public float arenaYOffset;
        public float arenaRespawnRadius;
        public float arenaRadius;
        public int arenaSpawnDelayMs;
        public bool arenaPvpDisabled;

        public bool disableDefaultMobSpawns;

        public bool regionPvpDisabled;
        public bool regionNoDamage;
        public bool disableTemporalStabilityDrain;
    }

    /// <summary>
    /// Payload for updating only the Area / Region settings of an encounter altar.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class RegionControlConfigData
    {
        public float zoneRadius;
        public bool useLandClaimRegion;

        // Gameplay matrix
        public bool disableDefaultMobSpawns;
        public bool regionPvpDisabled;
        public bool regionNoDamage;
        public bool disableTemporalStabilityDrain;
        /// <summary>
        /// regionWarmth exists only in this region payload; EncounterAltarConfigData has no
        /// matching field.
        /// </summary>
        public float regionWarmth;
    }
}
