using System;

using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;

using ProtoBuf;
using ArcanumLib.Network;
using ArcanumLib.Events.Payloads;
using VsQuest.Events;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest.Constants;

namespace VsQuest.Systems.BossLifecycle
{
    #region Enums
    /// <summary>Combat states for boss state machine</summary>
    public enum BossCombatState
    {
        /// <summary>
        /// Dormant is 0, so a default-initialised state means not spawned.
        /// </summary>
        Dormant,           // Not spawned
        Spawning,          // Currently spawning
        InCombat,          // Player actively damaging
        OutOfCombat,       // No recent damage
        Rebirthing,        // In cocoon transformation
        Corpse             // Dead, respawn on three-day ticks
    }
    #endregion
    #region Configuration Interfaces
    /// <summary>Configuration for a boss entity's spawn behavior</summary>
    public interface IBossSpawnConfig
    {
        /// <summary>Boss identifier (e.g., "NightHag", "Scarecrow")</summary>
        string BossKey { get; }

        /// <summary>Entity code as it appears in the game</summary>
        string EntityCode { get; }

        /// <summary>Whether this config is valid for a boss that exists in the game</summary>
        bool IsValid { get; }

        /// <summary>Radius around spawn point where boss can exist</summary>
        float ActivationRange { get; }

        /// <summary>Hours of idle before boss moves to new spawn</summary>
        double SoftResetIdleHours { get; }

        /// <summary>Hours between boss respawns</summary>
        double RespawnHours { get; }

        /// <summary>Hours before boss forcibly moves</summary>
        double RelocateIntervalHours { get; }

        /// <summary>Cooldown between move attempts</summary>
        double SoftResetAntiSpamHours { get; }

        /// <summary>Hours after taking damage during which the boss does not relocate</summary>
        double NoRelocateAfterDamageHours { get; }

        /// <summary>Get point requested (index 0 = primary)</summary>
        bool TryGetSpawnPoint(int index, out Vec3d point, out int dim);

        /// <summary>Number of configured spawn points</summary>
        int SpawnPointCount { get; }
    }
    /// <summary>Interface for anchor points where bosses can spawn</summary>
    public interface IAnchorPoint
    {
        /// <summary>
        /// Anchor coordinates are whole blocks. YOffset is the only fractional part of the
        /// position.
        /// </summary>
        int X { get; }
        int Y { get; }
        int Z { get; }
        /// <summary>
        /// Dimension must travel with X, Y and Z, because the same coordinates name different
        /// places in different dimensions.
        /// </summary>
        int Dimension { get; }
        float YOffset { get; }
        /// <summary>
        /// String identifier kept alongside the position.
        /// </summary>
        string FriendlyId { get; }
    }
    #endregion
    #region Entity Tracking
    /// <summary>
    /// Tracks which boss entities are currently alive in the world.
    /// Used by multiple systems to avoid duplicate spawns and enforce global boss limits.
    /// </summary>
    public interface IBossEntityTracker
    {
        /// <summary>Get the tracked active boss entity for a bossKey</summary>
        Entity? GetTrackedEntity(string bossKey);

        /// <summary>Get the tracked boss entity (including inactive boss entities) for a bossKey</summary>
        Entity? GetTrackedEntityAny(string bossKey);

        /// <summary>Try to get the tracked boss position for spawn-site proximity checks.</summary>
        bool TryGetTrackedBossPosition(string bossKey, int tier, out Vec3d? position);

        /// <summary>Notification when a duplicate boss is detected</summary>
        event Action<string>? OnDuplicateBossDetected;

        /// <summary>Register a boss key for tracking (e.g., when encounter starts)</summary>
        void RegisterBossKey(string bossKey);

        /// <summary>Mark a boss as active or inactive (affects duplicate detection behavior)</summary>
        void SetBossActive(string bossKey, bool active);

        /// <summary>Mark boss as skirmish-mode (population entity).</summary>
        void SetActive(string bossKey, bool active);

        /// <summary>Unregister a boss key when it dies or no longer needed</summary>
        void UnregisterBossKey(string bossKey);

        /// <summary>Get all currently tracked boss keys</summary>
        string[] GetTrackedBossKeys();

        /// <summary>Force immediate duplicate scan</summary>
        void ForceScan();
    }

    #endregion

}
