using System;
using System.Collections.Generic;
using ArcanumLib.Events;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Configuration for an auto-trigger that spawns mobs when a player is nearby.
    /// </summary>
    public class EncounterTriggerDefinition
    {
        /// <summary>Unique identifier for this trigger.</summary>
        public string? triggerId;

        /// <summary>Trigger type: "proximity" (player walks near) or "timed" (after N seconds of being in encounter).</summary>
        public string triggerType = "proximity";

        /// <summary>Encounter to activate (if action is "spawnWave" or "startEncounter").</summary>
        public string? encounterId;

        /// <summary>Wave index to activate (for "spawnWave" action).</summary>
        public int waveIndex;

        /// <summary>Difficulty ID to use (for "spawnWave" or "startEncounter" action).</summary>
        public string? difficultyId;

        /// <summary>Action: "spawnWave", "spawnMobGroup", "startEncounter".</summary>
        public string action = "spawnMobGroup";

        /// <summary>Radius within which a player triggers the event (for proximity trigger).</summary>
        public float radius = 8f;

        /// <summary>Cooldown between triggers (seconds).</summary>
        public double cooldownSeconds = 30.0;

        /// <summary>Mob group to spawn (for "spawnMobGroup" action).</summary>
        public EncounterTriggerMobGroup? mobGroup;

        /// <summary>Whether trigger is one-shot (true) or can fire multiple times (false).</summary>
        public bool oneShot = false;

        /// <summary>Required quest ID for trigger to be active (optional).</summary>
        public string? requiredQuestId;

        /// <summary>Require all players in encounter to be alive for trigger to fire.</summary>
        public bool requireAllPlayersAlive = true;

        /// <summary>Max players to trigger this (0 = unlimited).</summary>
        public int maxPlayers = 0;

        /// <summary>Publish event for event-driven triggers (true) or use callback only (false).</summary>
        public bool publishEvent = true;

        public bool IsValid()
        {
            if (string.IsNullOrWhiteSpace(triggerId)) return false;

            // Action names compare without regard to case; an unknown or null action makes the
            // trigger invalid.
            switch (action?.ToLowerInvariant())
            {
                case "spawnwave":
                    return !string.IsNullOrWhiteSpace(encounterId);
                case "spawnmobgroup":
                    // A mob group needs mobs or a boss with an entity code; one without either is
                    // rejected.
                    return mobGroup != null && mobGroup.IsValid();
                case "startencounter":
                    return !string.IsNullOrWhiteSpace(encounterId);
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Configuration for a custom mob group spawn.
    /// </summary>
    public class EncounterTriggerMobGroup
    {
        public List<WaveMobEntry>? mobs;
        public WaveBossEntry? boss;
        public int delayBetweenSpawnsMs = 500;
        public float spawnRadius = 15f;

        public bool IsValid()
        {
            // An empty mob list with no boss leaves nothing to spawn.
            bool hasMobs = mobs != null && mobs.Count > 0;
            bool hasBoss = boss != null && !string.IsNullOrWhiteSpace(boss.entityCode);
            return hasMobs || hasBoss;
        }
    }

    /// <summary>Event published when an encounter trigger fires.</summary>
    public class EncounterTriggerEvent : IEvent
    {
        public string? TriggerId { get; set; }
        public string? Action { get; set; }
        public string? EncounterId { get; set; }
        public string? PlayerUid { get; set; }
        /// <summary>
        /// Positions are whole block coordinates.
        /// </summary>
        public int PosX { get; set; }
        public int PosY { get; set; }
        public int PosZ { get; set; }
    }
}
