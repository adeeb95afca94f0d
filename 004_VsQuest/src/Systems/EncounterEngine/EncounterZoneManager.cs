/*
 * Enforces a circular or box boundary around an encounter anchor in one dimension. After Start
 * registers a one-second tick, each tick tests every online player's position against the zone. It
 * raises entered and left events by comparing with the previous tick's set, and damages
 * non-participants standing inside when configured. Participants who step out are timed, and once
 * their grace period is exceeded OnParticipantOutside fires and leave damage is applied.
 * Registration only decides which rules apply to a player, and Dispose stops the tick and drops
 * all subscribers. A small reflection helper reads a player's own spawn position and compares it
 * with the world default spawn.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ArcanumLib;
using ArcanumLib.Common;
using ArcanumLib.Data;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using HarmonyLib;
using Vintagestory.GameContent;

using VsQuest.Services;
using VsQuest.Systems.BossLifecycle;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Configuration for an encounter zone boundary.
    /// </summary>
    public class EncounterZoneConfig
    {
        /// <summary>
        /// Any value other than box, compared case-insensitively, is treated as a circle.
        /// </summary>
        public string shape = "circle"; // circle | box
        /// <summary>
        /// Circle radius or box half-width on X and Z; zero or less disables the zone.
        /// </summary>
        public float radius = 40f;
        /// <summary>
        /// Half-height above and below the anchor; zero or less means no vertical limit.
        /// </summary>
        public float height;
        public bool blockNonParticipants = false;
        public float pushForce = 1f;
        /// <summary>
        /// Damage dealt on each one-second tick to a non-participant inside the zone, only when
        /// blockNonParticipants is set.
        /// </summary>
        public float nonParticipantDamagePerSec;
        /// <summary>
        /// Damage dealt once when a participant's grace period runs out; it is not repeated each
        /// second.
        /// </summary>
        public float leaveDamagePerSec;
        /// <summary>
        /// Seconds a participant may stay outside. Zero or less records no leave time, so leave
        /// damage never follows.
        /// </summary>
        public double leaveGraceSeconds = 5;
        public string enterMessageKey;
        public string leaveMessageKey;
        public string boundaryWarningKey;

        public bool IsActive => radius > 0;
    }

    /// <summary>
    /// Manages player zone boundaries for an active encounter.
    /// Tracks which players are in/out of the zone and applies boundary rules.
    /// </summary>
    public class EncounterZoneManager : IDisposable
    {
        private readonly ICoreServerAPI sapi;
        private readonly EncounterZoneConfig config;
        private readonly Vec3d anchorPos;
        private readonly int dimension;
        /// <summary>
        /// Zero means no tick listener is registered.
        /// </summary>
        private long tickListenerId;
        private bool disposed;

        private readonly HashSet<string> participants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Players inside as of the last tick; the next tick compares against this set to find
        /// entries and exits.
        /// </summary>
        private readonly HashSet<string> playersInZone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a uid to the world time, in seconds, at which that participant was seen leaving.
        /// </summary>
        private readonly Dictionary<string, double> leaveTimestamps = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Arguments are the player uid and whether that player is a participant.
        /// </summary>
        public event Action<string, bool> OnPlayerEntered;
        public event Action<string, bool> OnPlayerLeft;
        /// <summary>
        /// Arguments are the participant uid and the seconds elapsed since leaving.
        /// </summary>
        public event Action<string, double> OnParticipantOutside;

        public EncounterZoneManager(ICoreServerAPI sapi, EncounterZoneConfig config, Vec3d anchorPos, int dimension)
        {
            this.sapi = sapi;
            this.config = config;
            this.anchorPos = anchorPos;
            this.dimension = dimension;
        }

        public void RegisterParticipant(string playerUid)
        {
            if (!string.IsNullOrWhiteSpace(playerUid))
                participants.Add(playerUid);
        }

        public void UnregisterParticipant(string playerUid)
        {
            if (!string.IsNullOrWhiteSpace(playerUid))
                participants.Remove(playerUid);
        }

        /// <summary>
        /// Ticks every 1000 ms, which is why per-second damage values are applied once per tick; an
        /// inactive zone never ticks, so no events fire.
        /// </summary>
        public void Start()
        {
            if (sapi == null || config == null || !config.IsActive) return;
            tickListenerId = sapi.Event.RegisterGameTickListener(OnTick, 1000);
        }

        public bool IsInsideZone(Vec3d pos, int dim)
        {
            if (config == null || !config.IsActive || pos == null) return false;
            if (dim != dimension) return false;

            // The box test checks each axis separately. With radius 40 and height 10 it admits
            // offset (30, 5, 30), which the circle test rejects because 30² + 30² = 1800 exceeds
            // 1600.
            if (string.Equals(config.shape, "box", StringComparison.OrdinalIgnoreCase))
            {
                var dx = Math.Abs(pos.X - anchorPos.X);
                var dz = Math.Abs(pos.Z - anchorPos.Z);
                if (dx > config.radius || dz > config.radius) return false;
                if (config.height > 0)
                {
                    var dy = Math.Abs(pos.Y - anchorPos.Y);
                    if (dy > config.height) return false;
                }
                return true;
            }

            // Circle
            var distX = pos.X - anchorPos.X;
            var distY = pos.Y - anchorPos.Y;
            var distZ = pos.Z - anchorPos.Z;
            var horizontalDist = distX * distX + distZ * distZ;

            if (horizontalDist > config.radius * config.radius) return false;
            if (config.height > 0 && Math.Abs(distY) > config.height) return false;

            return true;
        }

        public IReadOnlyCollection<string> PlayersInZone => playersInZone;

        /// <summary>
        /// Built from the last tick's set, so before the first tick every participant counts as
        /// outside.
        /// </summary>
        public List<string> GetParticipantsOutside()
        {
            var outside = new List<string>();
            foreach (var uid in participants)
            {
                if (!playersInZone.Contains(uid)) outside.Add(uid);
            }
            return outside;
        }

        /// <summary>
        /// After clearing, the next tick reports every player inside as newly entered.
        /// </summary>
        public void Reset()
        {
            playersInZone.Clear();
            leaveTimestamps.Clear();
        }

        /// <summary>
        /// Repeat calls return at once, and clearing the events releases all subscribers.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;

            if (sapi != null && tickListenerId != 0)
            {
                sapi.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }

            OnPlayerEntered = null;
            OnPlayerLeft = null;
            OnParticipantOutside = null;
        }

        private void OnTick(float deltaTime)
        {
            if (disposed || sapi == null || config == null) return;

            var inZoneNow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var nowMs = sapi.World.ElapsedMilliseconds;
            var nowSec = nowMs / 1000.0;

            // Players in another dimension are skipped, so one who changes dimension shows up as
            // having left.
            foreach (var player in QuestOnlinePlayers.All)
            {
                if (player == null) continue;
                if (player.Entity?.Pos == null) continue;
                if (player.Entity.Pos.Dimension != dimension) continue;

                var playerPos = player.Entity.Pos.XYZ;
                var inside = IsInsideZone(playerPos, player.Entity.Pos.Dimension);

                if (inside)
                {
                    inZoneNow.Add(player.PlayerUID);

                    if (!playersInZone.Contains(player.PlayerUID))
                    {
                        // Just entered
                        var isParticipant = participants.Contains(player.PlayerUID);
                        OnPlayerEntered?.Invoke(player.PlayerUID, isParticipant);
                        // Re-entering cancels a pending grace timer.
                        leaveTimestamps.Remove(player.PlayerUID);
                    }

                    // Apply non-participant effects
                    if (config.blockNonParticipants && !participants.Contains(player.PlayerUID))
                    {
                        // Applied on every tick while the player stays inside, not only on entry.
                        ApplyNonParticipantEffects(player);
                    }
                }
            }

            // Detect players who left
            var left = new List<string>();
            foreach (var uid in playersInZone)
            {
                if (!inZoneNow.Contains(uid)) left.Add(uid);
            }

            foreach (var uid in left)
            {
                playersInZone.Remove(uid);
                var isParticipant = participants.Contains(uid);
                OnPlayerLeft?.Invoke(uid, isParticipant);

                // Only participants get a leave timer.
                if (isParticipant && config.leaveGraceSeconds > 0)
                    leaveTimestamps[uid] = nowSec;
            }

            // Check for grace period expiry on leave
            List<string> expired = null;
            foreach (var kvp in leaveTimestamps)
            {
                if (participants.Contains(kvp.Key))
                {
                    var elapsed = nowSec - kvp.Value;
                    // The comparison is strictly greater: with a 5 second grace and a leave at 100
                    // s, a tick at 105.0 does nothing and the next one, near 106, fires.
                    if (elapsed > config.leaveGraceSeconds)
                    {
                        OnParticipantOutside?.Invoke(kvp.Key, elapsed);
                        ApplyLeaveEffects(kvp.Key);
                        (expired ??= new List<string>()).Add(kvp.Key);
                    }
                }
            }
            if (expired != null)
            {
                // Removed after the loop because the dictionary cannot be modified while it is
                // being enumerated.
                foreach (var uid in expired) leaveTimestamps.Remove(uid);
            }

            // Replaces the set so the next tick compares against this one.
            playersInZone.Clear();
            foreach (var uid in inZoneNow) playersInZone.Add(uid);
        }

        private void ApplyNonParticipantEffects(IServerPlayer player)
        {
            if (config.nonParticipantDamagePerSec <= 0 || player.Entity == null) return;
            try
            {
                // Uses EnumDamageType.Gravity with the configured amount as the damage value.
                player.Entity.ReceiveDamage(DamageHelper.CreateInternal(EnumDamageType.Gravity, 0, 0f, false), config.nonParticipantDamagePerSec);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat",
                    "[EncounterZoneManager] Failed to apply non-participant damage to playerUid={0}: {1}", player.PlayerUID, ex);
            }
        }

        private void ApplyLeaveEffects(string playerUid)
        {
            if (config.leaveDamagePerSec <= 0) return;
            // Looks the player up again because only the uid is stored; a player who is not online
            // takes nothing.
            var player = QuestOnlinePlayers.GetByUid(playerUid);
            if (player?.Entity == null) return;
            try
            {
                player.Entity.ReceiveDamage(DamageHelper.CreateInternal(EnumDamageType.Gravity, 0, 0f, false), config.leaveDamagePerSec);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat",
                    "[EncounterZoneManager] Failed to apply leave damage to playerUid={0}: {1}", playerUid, ex);
            }
        }
    }

    /// <summary>
    /// Reads a player's own spawn position through reflection and detects spawn positions
    /// that merely mirror the world's default spawn.
    /// </summary>
    internal static class PlayerOwnSpawn
    {
        /// <summary>
        /// Cached from the first WorldData type seen and reused for all later players.
        /// </summary>
        private static System.Reflection.PropertyInfo prop;

        /// <summary>
        /// Returns a copy of the spawn position, or null when there is no world data, no such
        /// property, or no value set.
        /// </summary>
        public static Vintagestory.API.Common.PlayerSpawnPos Get(Vintagestory.API.Server.IServerPlayer player)
        {
            var wd = player?.WorldData;
            if (wd == null) return null;
            if (prop == null) prop = wd.GetType().GetProperty("SpawnPosition",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            var r = prop?.GetValue(wd) as Vintagestory.API.Common.PlayerSpawnPos;
            return r == null ? null : new Vintagestory.API.Common.PlayerSpawnPos(r.x, r.y, r.z) { yaw = r.yaw, pitch = r.pitch, roll = r.roll, RemainingUses = r.RemainingUses };
        }

        public static bool IsLeakedWorldSpawn(Vintagestory.API.Server.ICoreServerAPI sapi, Vintagestory.API.Common.PlayerSpawnPos s)
        {
            // Only spawns with 1 to 99 remaining uses are considered.
            if (sapi == null || s == null || s.RemainingUses <= 0 || s.RemainingUses > 99) return false;
            var d = sapi.World.DefaultSpawnPosition;
            if (d == null) return false;
            // Matches only on the floored X and Z of the default spawn; Y is not compared.
            return s.x == (int)System.Math.Floor(d.X) && s.z == (int)System.Math.Floor(d.Z);
        }
    }
}
