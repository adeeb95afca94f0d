/*
 * Keeps groups of server-side bot entities inside circular arenas. Groups are held in a dictionary
 * keyed by id: RegisterGroup stores a group as inactive, StartGroup marks it active and spawns its
 * configured count, and StopGroup or UnregisterGroup despawn its tracked entities. A 5-second tick
 * listener walks every active group, drops ids whose entity is gone or dead, teleports survivors
 * that have left the radius, and spawns replacements until the tracked count reaches Config.Count.
 * Bots are tracked only by id in ArenaBotGroup.EntityIds and are looked up in the world each time
 * they are needed.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Geometry;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Systems.ArenaBots
{
    /// <summary>Server-only. Spawns and boundary-clamps arena bot groups.</summary>
    public class ArenaBotSystem : ModSystem
    {
        /// <summary>
        /// Set in StartServerSide; while it is null, the tick, spawn and despawn paths return early
        /// and GetAliveCount reports 0.
        /// </summary>
        private ICoreServerAPI sapi;
        /// <summary>
        /// Id of the 5000 ms tick listener; 0 marks it as unregistered, so Dispose does not
        /// unregister it twice.
        /// </summary>
        private long tickListenerId;
        /// <summary>
        /// Keyed by group id; each group holds the ids of the bots it spawned.
        /// </summary>
        private readonly Dictionary<string, ArenaBotGroup> groups = new Dictionary<string, ArenaBotGroup>();

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            tickListenerId = api.Event.RegisterGameTickListener(OnTick, 5000);
        }

        public override void Dispose()
        {
            if (sapi != null && tickListenerId != 0)
            {
                sapi.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }

            // Every group's bots are despawned before the dictionary is cleared, because once it
            // is cleared no record of their ids remains.
            foreach (var group in groups.Values) DespawnGroup(group);
            groups.Clear();
            base.Dispose();
        }

        // ---- Public API ----

        /// <summary>Register a group without activating it.</summary>
        public void RegisterGroup(string groupId, Vec3d center, int dimension, float radius, ArenaBotConfig config)
        {
            if (string.IsNullOrWhiteSpace(groupId) || config == null) return;
            // Replaces any group already stored under this id; the new group starts inactive with
            // an empty id list.
            groups[groupId] = new ArenaBotGroup
            {
                GroupId = groupId, Center = center, Dimension = dimension, Radius = radius, Config = config
            };
        }

        /// <summary>Activate a registered group and spawn its bots.</summary>
        public void StartGroup(string groupId)
        {
            if (!groups.TryGetValue(groupId, out var group)) return;
            // A group with no bots to spawn or no entity code stays inactive, so OnTick skips it
            // as well.
            if (group.Config.Count <= 0 || string.IsNullOrWhiteSpace(group.Config.EntityCode)) return;
            group.IsActive = true;
            // Spawns Config.Count bots on top of any already tracked; the next tick's top-up makes
            // up for a spawn that fails here.
            for (int i = 0; i < group.Config.Count; i++)
                TrySpawnBot(group);
        }

        /// <summary>Deactivate and despawn all bots in a group.</summary>
        public void StopGroup(string groupId)
        {
            if (!groups.TryGetValue(groupId, out var group)) return;
            group.IsActive = false;
            DespawnGroup(group);
        }

        /// <summary>Fully remove a group and despawn its bots.</summary>
        public void UnregisterGroup(string groupId)
        {
            if (!groups.TryGetValue(groupId, out var group)) return;
            // Despawns before removing, while the group's ids can still be reached.
            DespawnGroup(group);
            groups.Remove(groupId);
        }

        public bool IsGroupActive(string groupId)
            => groups.TryGetValue(groupId, out var group) && group.IsActive;

        public int GetAliveCount(string groupId)
        {
            if (!groups.TryGetValue(groupId, out var group)) return 0;
            int count = 0;
            // Ids of despawned or missing entities that are still in the list count as not alive;
            // only OnTick prunes the list.
            foreach (var id in group.EntityIds)
            {
                var e = sapi?.World.GetEntityById(id);
                if (e != null && e.Alive) count++;
            }
            return count;
        }

        // ---- Tick ----

        private void OnTick(float dt)
        {
            if (sapi == null) return;

            foreach (var group in groups.Values)
            {
                if (!group.IsActive) continue;
                if (group.Config.Count <= 0 || string.IsNullOrWhiteSpace(group.Config.EntityCode)) continue;

                // Prune dead/gone entities and enforce boundary on survivors
                var dead = new List<long>();
                // Dead ids are collected first and removed after the loop, because removing from
                // EntityIds while enumerating it would throw.
                foreach (var id in group.EntityIds)
                {
                    var e = sapi.World.GetEntityById(id);
                    if (e != null && e.Alive)
                        EnforceBoundary(e, group);
                    else
                        dead.Add(id);
                }
                foreach (var id in dead) group.EntityIds.Remove(id);

                // Top up to configured count
                int needed = group.Config.Count - group.EntityIds.Count;
                for (int i = 0; i < needed; i++)
                    TrySpawnBot(group);
            }
        }

        // ---- Spawning ----

        private bool TrySpawnBot(ArenaBotGroup group)
        {
            if (sapi == null || group == null) return false;
            if (string.IsNullOrWhiteSpace(group.Config?.EntityCode)) return false;

            try
            {
                // EntityCode is turned into an AssetLocation; an unknown code logs a warning and
                // returns false without throwing.
                var type = sapi.World.GetEntityType(new AssetLocation(group.Config.EntityCode));
                if (type == null)
                {
                    QuestLog.Warning("encounter/combat", "[ArenaBotSystem] Entity type not found: {0}", group.Config.EntityCode);
                    return false;
                }

                var entity = sapi.World.ClassRegistry.CreateEntity(type);
                if (entity == null) return false;

                // Spawn at 70% radius so bots don't spawn at the boundary edge
                var spawnPos = PositionUtils.GetRandomHorizontalOffset(group.Center, 0, group.Radius * 0.7,
                    sapi.World.Rand);
                // With Radius 20 the spawn point lies within 14 blocks of Center; Y is raised one
                // block and shifted by Dimension times 32768, so dimension 0 gives the plain
                // offset height plus one.
                entity.Pos.SetPosWithDimension(new Vec3d(
                    spawnPos.X,
                    spawnPos.Y + 1.0 + group.Dimension * 32768,
                    spawnPos.Z));
                entity.Pos.SetFrom(entity.Pos);
                // Random facing between 0 and 2π radians.
                entity.Pos.Yaw = (float)(sapi.World.Rand.NextDouble() * Math.PI * 2);

                sapi.World.SpawnEntity(entity);
                // The id is recorded only after SpawnEntity succeeds, so a throw anywhere above
                // leaves the group's list unchanged.
                group.EntityIds.Add(entity.EntityId);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged with the group id and reported as false, so one bad
                // spawn does not stop the tick loop.
                QuestLog.Warning("encounter/combat", "[ArenaBotSystem] Failed to spawn bot for group {0}: {1}", group.GroupId, ex);
                return false;
            }
        }

        private void EnforceBoundary(Vintagestory.API.Common.Entities.Entity entity, ArenaBotGroup group)
        {
            if (entity == null || group == null) return;
            // Only X and Z are compared, so the bot's height is never constrained.
            double dx = entity.Pos.X - group.Center.X;
            double dz = entity.Pos.Z - group.Center.Z;
            // Squared distances avoid a square root. Example: Radius 10, dx 8, dz 7 gives 64 + 49
            // = 113, which is more than 100, so the bot is moved.
            double distSq = dx * dx + dz * dz;
            double radiusSq = group.Radius * group.Radius;

            if (distSq > radiusSq)
            {
                // Teleport back to a random point at 50% radius
                var rescuePos = PositionUtils.GetRandomHorizontalOffset(group.Center, 0, group.Radius * 0.5,
                    sapi.World.Rand);
                // The rescue point lies within half the radius, for example within 5 blocks of
                // Center when Radius is 10, one block above the offset's Y.
                entity.TeleportTo(new Vec3d(rescuePos.X, rescuePos.Y + 1.0, rescuePos.Z));
            }
        }

        private void DespawnGroup(ArenaBotGroup group)
        {
            if (sapi == null || group == null) return;
            foreach (var id in group.EntityIds)
            {
                var e = sapi.World.GetEntityById(id);
                if (e != null)
                {
                    // Each despawn has its own try block, so one failure does not stop the rest.
                    try
                    {
                        sapi.World.DespawnEntity(e, new EntityDespawnData
                        {
                            Reason = EnumDespawnReason.Removed
                        });
                    }
                    catch (Exception ex) { QuestLog.Warning("encounter/combat", "[ArenaBotSystem] non-critical operation failed: {0}", ex); }
                }
            }
            // Ids are cleared even for entities that were not found or whose despawn threw.
            group.EntityIds.Clear();
        }
    }

    /// <summary>Configuration for a single arena bot group.</summary>
    public class ArenaBotConfig
    {
        public string EntityCode = "game:drifter"; // Entity type code to spawn
        public int Count = 3;                       // Number of bots to maintain
        public int RespawnDelayMs = 10000;
    }

    /// <summary>Internal state for one bot group.</summary>
    internal class ArenaBotGroup
    {
        public string GroupId;
        public Vec3d Center;
        public int Dimension;
        public float Radius;
        public ArenaBotConfig Config;
        /// <summary>
        /// Set by StartGroup and cleared by StopGroup; OnTick ignores inactive groups.
        /// </summary>
        public bool IsActive;
        /// <summary>
        /// Ids of bots this group spawned, including any that have died, until OnTick prunes them.
        /// </summary>
        public List<long> EntityIds = new List<long>();
    }
}
