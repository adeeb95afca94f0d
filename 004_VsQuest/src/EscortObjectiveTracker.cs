/*
 * Drives escort quest objectives on the server with a listener that runs every two seconds. On
 * each tick it goes through every online, living player's active quests and picks out the escort
 * objectives of the current stage. Each one is handled either as a waypoint escort, where the
 * entity is pushed toward a point and completes on arrival, or as a proximity escort, where
 * progress counts while the player stays close. Both paths share the time limit, leash and ambush
 * checks. They also share a static map of escorted entities, which lets OnEntityDeath fail the
 * objective for every player linked to an entity that dies. Initialize must run with enabled true
 * before anything happens, and Shutdown removes the listener and clears the shared state.
 */
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using System;
using System.Collections.Generic;

namespace VsQuest;

/// <summary>
/// Everything here is static, so one tracker and one set of tracked entities and cooldowns serve
/// the whole server.
/// </summary>
public static class EscortObjectiveTracker
{
    // --- Entity tracking ---
    private static readonly Dictionary<long, EscortEntityState> trackedEntities = new();
    /// <summary>
    /// Keyed by player UID. It holds the world time in milliseconds of that player's last ambush
    /// that passed the roll, so ambushes for one player are at least AmbushCooldownMs apart across
    /// all of their escorts.
    /// </summary>
    private static readonly Dictionary<string, long> ambushCooldowns = new();
    private const long AmbushCooldownMs = 30000;

    // --- Tick ---
    private static ICoreServerAPI sapi;
    /// <summary>
    /// Handle returned by RegisterGameTickListener, needed to unregister the listener in Shutdown.
    /// </summary>
    private static long tickId;
    /// <summary>
    /// Stays false when Initialize is called with enabled false, which makes both OnTick and
    /// Shutdown do nothing.
    /// </summary>
    private static bool running;

    public static void Initialize(ICoreServerAPI api, bool enabled)
    {
        // The API is stored even when disabled, but no listener or death handler is attached in
        // that case.
        sapi = api;
        if (!enabled)
        {
            QuestLog.Info("quests/quest-objectives", "[EscortObjective] Disabled by config.");
            return;
        }

        // Tick every 2 seconds — balances responsiveness vs server load
        tickId = sapi.Event.RegisterGameTickListener(OnTick, 2000);
        // Set only after the listener is registered, so Shutdown never tries to unregister a
        // handle that was never obtained.
        running = true;

        // Subscribe to entity death for escort entity tracking
        sapi.Event.OnEntityDeath += OnEntityDeath;

        QuestLog.Info("quests/quest-objectives", "[EscortObjective] [EXPERIMENTAL] Tracker started (2s tick). Waypoint mode, leash, ambush support enabled.");
    }

    public static void Shutdown()
    {
        if (running && sapi != null)
        {
            // Shutdown undoes both subscriptions made in Initialize and forgets all tracked
            // entities and cooldowns, so a later Initialize starts from empty state.
            sapi.Event.UnregisterGameTickListener(tickId);
            sapi.Event.OnEntityDeath -= OnEntityDeath;
            tickId = 0;
            running = false;
            trackedEntities.Clear();
            ambushCooldowns.Clear();
        }
    }

    private static void OnTick(float dt)
    {
        // The escort handler, registries and persistence manager are looked up again on every
        // tick. If any of them is missing, the whole tick is skipped, including the cleanup at its
        // end.
        if (sapi == null || !running) return;

        var qs = QuestSystemCache.Get(sapi);
        var objectiveRegistry = qs?.ActionObjectiveRegistry;
        var questRegistry = qs?.QuestRegistry;
        if (objectiveRegistry == null || questRegistry == null) return;

        // Only an EscortObjective registered under the id "escort" can drive this tracker; a
        // handler of any other type stops the tick.
        objectiveRegistry.TryGetValue("escort", out var ao);
        if (ao is not EscortObjective escortObj) return;

        // The persistence manager is read by reflection from a non-public field named
        // "persistenceManager". If no such field exists, GetField returns null and every tick
        // returns here.
        var pm = qs.GetField<IQuestPersistenceManager>("persistenceManager");
        if (pm == null) return;

        // World elapsed time is the single clock for time limits, ambush cooldowns and start times
        // during this tick.
        long nowMs = sapi.World.ElapsedMilliseconds;

        foreach (var player in Services.QuestOnlinePlayers.All)
        {
            if (player == null) continue;
            var pe = player.Entity;
            if (pe == null || !pe.Alive) continue;

            var quests = pm.GetPlayerQuests(player.PlayerUID);
            if (quests == null || quests.Count == 0) continue;

            ProcessPlayerEscortObjectives(player, pe, quests, escortObj, nowMs, questRegistry);
        }

        // Cleanup runs once after all players, so entities unloaded during this tick drop out of
        // tracking before the next one.
        CleanupTrackedEntities();
    }

    private static void ProcessPlayerEscortObjectives(
        IServerPlayer player, EntityPlayer pe,
        List<ActiveQuest> quests, EscortObjective escortObj, long nowMs,
        Dictionary<string, Quest> questRegistry)
    {
        // Only objectives of the quest's current stage with id "escort" are considered. Waypoint
        // arguments are tried first, and the proximity form is tried only when waypoint parsing
        // fails.
        for (int i = 0; i < quests.Count; i++)
        {
            var aq = quests[i];
            if (aq == null || string.IsNullOrWhiteSpace(aq.questId)) continue;
            if (!questRegistry.TryGetValue(aq.questId, out var qd)) continue;

            var ol = qd?.GetActionObjectives(aq.currentStageIndex);
            if (ol == null) continue;

            for (int j = 0; j < ol.Count; j++)
            {
                var ao = ol[j];
                if (ao == null || ao.id != "escort") continue;

                // Check if this is a waypoint escort
                if (EscortObjective.TryParseWaypointArgs(ao.args,
                        out string waKqid, out string waObjId, out string waEntityCode,
                        out double targetX, out double targetY, out double targetZ,
                        out double arrivalRadius))
                {
                    // The quest id named in the objective's arguments must match the active quest,
                    // ignoring case. Otherwise the objective belongs to another quest and is
                    // skipped.
                    if (!string.Equals(waKqid, aq.questId, StringComparison.OrdinalIgnoreCase)) continue;
                    // Finished or failed escorts are skipped, so completion and failure each fire
                    // at most once through this loop.
                    if (escortObj.IsCompletable(player, ao.args)) continue;
                    if (escortObj.IsFailed(player, waKqid, waObjId)) continue;

                    // Waypoint options are read from argument index 8, while proximity options
                    // start at index 4.
                    var waOptions = EscortObjective.ParseOptions(ao.args, 8);
                    ProcessWaypointEscort(player, pe, aq, ao, escortObj,
                        waKqid, waObjId, waEntityCode,
                        targetX, targetY, targetZ, arrivalRadius,
                        waOptions, nowMs);
                    continue;
                }

                // Fall back to proximity escort
                if (EscortObjective.TryParseArgs(ao.args, out string kqid, out string objId, out string entityCode, out int need))
                {
                    if (!string.Equals(kqid, aq.questId, StringComparison.OrdinalIgnoreCase)) continue;
                    if (escortObj.IsCompletable(player, ao.args)) continue;
                    if (escortObj.IsFailed(player, kqid, objId)) continue;

                    // --- PARSE OPTIONS ---
                    var options = EscortObjective.ParseOptions(ao.args, 4);

                    // Proximity escorts apply the same skip rules as waypoint escorts before any
                    // processing.
                    ProcessProximityEscort(player, pe, aq, ao, escortObj,
                        kqid, objId, entityCode, need, options, nowMs);
                }
            }
        }
    }

    /// <summary>
    /// Steps run in a fixed order: time limit, target search within twice LeashRange, tracking,
    /// leash check, warning, progress, then ambush. For example, with LeashRange 20 the search
    /// reaches 40 blocks, a leash break counts beyond 20, and progress counts only within 10.
    /// </summary>
    private static void ProcessProximityEscort(
        IServerPlayer player, EntityPlayer pe,
        ActiveQuest aq, ActionWithArgs ao, EscortObjective escortObj,
        string questId, string objId, string entityCode, int need,
        EscortOptions options, long nowMs)
    {
        // --- TIME LIMIT CHECK ---
        if (options.TimeLimitSeconds > 0)
        {
            // A timed-out escort returns before the target search, so that tick tracks nothing and
            // cannot trigger an ambush.
            if (CheckTimeLimit(player, pe, escortObj, questId, objId, options.TimeLimitSeconds, nowMs))
                return; // Escort failed due to time
        }

        // --- FIND ESCORT TARGET ---
        // Search range is generous; leash range is the detection radius from player
        var nearest = FindNearestEscortTarget(pe, entityCode, options.LeashRange * 2);
        // When no matching entity is in range, no leash break is counted and no ambush can happen.
        if (nearest == null) return;

        // --- TRACK ENTITY ---
        TrackEntity(nearest, player.PlayerUID, questId, objId, options.FailOnDeath);

        // --- LEASH CHECK ---
        double playerDist = DistanceTo(pe, nearest);
        // Every tick spent beyond LeashRange adds one break. With MaxLeashBreaks 3, three such
        // ticks (about six seconds) fail the escort. With MaxLeashBreaks 0 or less, only warnings
        // are sent.
        if (playerDist > options.LeashRange)
        {
            int breaks = escortObj.IncrementLeashBreaks(player, questId, objId);
            if (options.MaxLeashBreaks > 0 && breaks >= options.MaxLeashBreaks)
            {
                escortObj.MarkFailed(player, questId, objId, "leash_broken");
                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    "<font color=\"#FF4500\">[Escort Failed]</font> You moved too far from your escort target too many times!",
                    EnumChatType.Notification);
            }
            else
            {
                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    $"<font color=\"#FFD700\">[Escort Warning]</font> You're too far! Get back to your escort target. ({breaks}/{options.MaxLeashBreaks})",
                    EnumChatType.Notification);
            }
            // Ambush rolls are also skipped while the leash is broken.
            return; // Don't advance progress while leash is broken
        }

        // --- PROXIMITY CHECK FOR PROGRESS ---
        if (playerDist > options.WarnDistance)
        {
            // This warning repeats on every tick between WarnDistance and LeashRange. Progress can
            // still count in the same tick if the player is also within half of LeashRange.
            player.SendMessage(GlobalConstants.GeneralChatGroup,
                "<font color=\"#FFEC8B\">[Escort]</font> You're getting far from your escort target...",
                EnumChatType.Notification);
        }

        // Example: with LeashRange 20, the player must be within 10 blocks. Between 10 and 20 no
        // progress is made, but no break is counted either.
        if (playerDist <= options.LeashRange * 0.5) // Close enough to count as protecting
        {
            // Progress is advanced at most once per tick, toward the count given by need.
            escortObj.TryIncrement(player, questId, objId, need);

            if (escortObj.IsCompletable(player, ao.args))
            {
                QuestActionObjectiveCompletionUtil.TryFireOnComplete(sapi, player, aq, ao, objId, true);
                // Untracking after completion means a later death of the entity no longer fails
                // anything for this player.
                UntrackEntity(nearest.EntityId, player.PlayerUID);
            }
        }

        // --- AMBUSH CHECK ---
        TrySpawnAmbush(player, pe, options, nowMs);
    }

    /// <summary>
    /// Follows the same leash and time-limit rules as the proximity escort, but searches within
    /// three times LeashRange. Completion depends on where the escorted entity is relative to the
    /// target point, not on where the player is.
    /// </summary>
    private static void ProcessWaypointEscort(
        IServerPlayer player, EntityPlayer pe,
        ActiveQuest aq, ActionWithArgs ao, EscortObjective escortObj,
        string questId, string objId, string entityCode,
        double targetX, double targetY, double targetZ, double arrivalRadius,
        EscortOptions options, long nowMs)
    {
        // --- TIME LIMIT CHECK ---
        if (options.TimeLimitSeconds > 0)
        {
            if (CheckTimeLimit(player, pe, escortObj, questId, objId, options.TimeLimitSeconds, nowMs))
                return;
        }

        // --- FIND ESCORT TARGET ---
        var nearest = FindNearestEscortTarget(pe, entityCode, options.LeashRange * 3);
        if (nearest == null) return;

        // Tracking is renewed every tick so the player stays associated with the entity for death
        // handling.
        TrackEntity(nearest, player.PlayerUID, questId, objId, options.FailOnDeath);

        // --- LEASH CHECK ---
        double playerDist = DistanceTo(pe, nearest);
        // The leash is measured between the player and the entity, just as in the proximity
        // escort.
        if (playerDist > options.LeashRange)
        {
            int breaks = escortObj.IncrementLeashBreaks(player, questId, objId);
            if (options.MaxLeashBreaks > 0 && breaks >= options.MaxLeashBreaks)
            {
                escortObj.MarkFailed(player, questId, objId, "leash_broken");
                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    "<font color=\"#FF4500\">[Escort Failed]</font> You abandoned your escort target!",
                    EnumChatType.Notification);
            }
            else
            {
                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    $"<font color=\"#FFD700\">[Escort Warning]</font> Stay close to your escort! ({breaks}/{options.MaxLeashBreaks})",
                    EnumChatType.Notification);
            }
            return; // Don't advance while leash is broken
        }

        // --- CHECK IF ACTUALLY ARRIVED ---
        double targetDist = System.Math.Sqrt(
            (nearest.Pos.X - targetX) * (nearest.Pos.X - targetX) +
            (nearest.Pos.Y - targetY) * (nearest.Pos.Y - targetY) +
            (nearest.Pos.Z - targetZ) * (nearest.Pos.Z - targetZ));

        // The distance is measured in three dimensions. Example: an entity at (100, 64, 100) and a
        // target at (103, 64, 104) are 5 apart, so an arrivalRadius of 5 counts as arrived.
        if (targetDist <= arrivalRadius)
        {
            // Mark as arrived — waypoint escorts complete when target reaches destination
            escortObj.MarkArrived(player, questId, objId);
            // Arrival is recorded first, then completion is fired, and then the entity is
            // untracked, so a death right after arrival no longer fails this player.
            QuestActionObjectiveCompletionUtil.TryFireOnComplete(sapi, player, aq, ao, objId, true);
            UntrackEntity(nearest.EntityId, player.PlayerUID);
            player.SendMessage(GlobalConstants.GeneralChatGroup,
                "<font color=\"#00FF7F\">[Escort Complete]</font> Your escort has arrived safely!",
                EnumChatType.Notification);
            // Nudging, warnings and ambushes are skipped on the tick that completes.
            return;
        }

        // --- NUDGE ENTITY TOWARD TARGET ---
        NudgeEntityToward(nearest, targetX, targetY, targetZ, options.SpeedMultiplier);

        // --- PROXIMITY WARNING ---
        if (playerDist > options.WarnDistance)
        {
            // This warning is sent on every tick while the player is beyond WarnDistance but still
            // inside the leash.
            player.SendMessage(GlobalConstants.GeneralChatGroup,
                "<font color=\"#FFEC8B\">[Escort]</font> Don't fall behind!",
                EnumChatType.Notification);
        }

        // --- AMBUSH CHECK ---
        TrySpawnAmbush(player, pe, options, nowMs);
    }

    // --- Death handling ---

    private static void OnEntityDeath(Entity entity, DamageSource damageSource)
    {
        if (entity == null) return;
        // Only entities registered through TrackEntity matter here. Those tracked with FailOnDeath
        // false are left in the map and ignored.
        if (!trackedEntities.TryGetValue(entity.EntityId, out var state)) return;
        if (!state.FailOnDeath) return;

        var qs = QuestSystemCache.Get(sapi);
        var objectiveRegistry = qs?.ActionObjectiveRegistry;
        if (objectiveRegistry == null) return;

        objectiveRegistry.TryGetValue("escort", out var ao);
        if (ao is not EscortObjective escortObj) return;

        // Fail for all associated players
        foreach (var uid in System.Linq.Enumerable.ToList(state.AssociatedPlayers))
        {
            // Players who are offline when the entity dies are not failed, but the entity is still
            // removed from tracking afterwards.
            var player = Services.QuestOnlinePlayers.GetByUid(uid);
            if (player == null) continue;

            // Every associated player fails the single quest and objective pair stored when the
            // entity was first tracked.
            escortObj.MarkFailed(player, state.QuestId, state.ObjectiveId, "target_died");
            player.SendMessage(GlobalConstants.GeneralChatGroup,
                "<font color=\"#FF4500\">[Escort Failed]</font> Your escort target has been killed!",
                EnumChatType.Notification);
        }

        trackedEntities.Remove(entity.EntityId);
    }

    // --- Ambush ---

    private static void TrySpawnAmbush(
        IServerPlayer player, EntityPlayer pe,
        EscortOptions options, long nowMs)
    {
        // An ambush needs both a positive chance and an entity code. Otherwise nothing is rolled
        // and no cooldown is set.
        if (options.AmbushChance <= 0f || string.IsNullOrWhiteSpace(options.AmbushEntityCode)) return;

        // Cooldown check
        if (ambushCooldowns.TryGetValue(player.PlayerUID, out long lastAmbush))
        {
            // Example: last ambush at 100000 ms and now 125000 ms gives 25000, which is under
            // 30000, so no roll happens.
            if (nowMs - lastAmbush < AmbushCooldownMs) return;
        }

        // Roll for ambush
        if (sapi.World.Rand.NextDouble() > options.AmbushChance) return;

        // NextDouble falls in [0, 1), so a chance of 0.1 passes on about one eligible tick in ten.
        // The cooldown is set before the entity type lookup, so an unknown code still uses up the
        // cooldown.
        ambushCooldowns[player.PlayerUID] = nowMs;

        var entityType = sapi.World.GetEntityType(new AssetLocation(options.AmbushEntityCode));
        if (entityType == null) return;

        // At least one enemy is attempted, even when AmbushCount is zero or negative.
        int count = Math.Max(1, options.AmbushCount);
        player.SendMessage(GlobalConstants.GeneralChatGroup,
            "<font color=\"#FF6347\">[Escort]</font> Ambush! Enemies are attacking!",
            EnumChatType.Notification);

        // The same vector is passed by ref to the position helper on each iteration, which writes
        // the chosen spot into it.
        Vec3d pos = null;
        // A spawn attempt whose position lookup fails is skipped, so fewer than count enemies may
        // appear.
        for (int i = 0; i < count; i++)
        {
            // Spawn at random position around player (6-16 blocks away, at terrain height)
            if (!ArcanumLib.Geometry.PositionUtils.TryGetRandomGroundPositionAround(pe, 6.0, 16.0, sapi.World.BlockAccessor, sapi.World.Rand, ref pos))
                continue;

            try
            {
                var entity = sapi.World.ClassRegistry.CreateEntity(entityType);
                entity.Pos.SetPos(pos);
                // The spawned entity takes the player's dimension, so it appears in the same
                // dimension as the player.
                entity.Pos.Dimension = pe.Pos.Dimension;
                sapi.World.SpawnEntity(entity);
            }
            catch (Exception ex)
            {
                // A failed spawn is logged and swallowed, so the remaining spawns and the rest of
                // the tick still run.
                QuestLog.Swallow(ex, "quests/quest-events", "[EscortObjectiveTracker]");
            }
        }
    }

    // --- Time limit ---

    private static bool CheckTimeLimit(
        IServerPlayer player, EntityPlayer pe,
        EscortObjective escortObj,
        string questId, string objId,
        int timeLimitSeconds, long nowMs)
    {
        // The start time is kept in the player's watched attributes under a key built from quest
        // and objective id. The method returns true only when it has just marked the escort as
        // failed.
        string timeKey = EscortObjective.StartTimeKey(questId, objId);
        var attrs = pe.WatchedAttributes;
        long startMs = attrs.GetLongSafe(timeKey, 0);

        // When the stored value is ahead of the current clock, the limit starts counting again
        // from now.
        if (startMs == 0 || startMs > nowMs)
        {
            // First time seeing this objective, or the clock was reset by a restart — record start time
            attrs.SetLong(timeKey, nowMs);
            attrs.MarkPathDirty(timeKey);
            return false;
        }

        long elapsedMs = nowMs - startMs;
        // Multiplying by 1000L does the arithmetic in long, so large limits do not overflow int.
        long limitMs = timeLimitSeconds * 1000L;

        if (elapsedMs >= limitMs)
        {
            escortObj.MarkFailed(player, questId, objId, "time_expired");
            player.SendMessage(GlobalConstants.GeneralChatGroup,
                "<font color=\"#FF4500\">[Escort Failed]</font> Time ran out!",
                EnumChatType.Notification);
            return true;
        }

        // Warning once 75% of the time has elapsed
        long quarterMs = limitMs * 3 / 4;
        // Example: a 120-second limit is 120000 ms, so warnings start once 90000 ms have passed.
        if (elapsedMs >= quarterMs)
        {
            // Integer division truncates. Elapsed 98500 leaves 21500 ms, which becomes 21 seconds.
            int remainingSec = (int)((limitMs - elapsedMs) / 1000);
            // Only warn on multiples of 10 seconds to avoid spam
            if (remainingSec % 10 == 0)
            {
                // The unit suffix is localized, and "s" is passed to the lookup for use when no
                // match is found.
                string sec = LocalizationUtils.GetSafeMatching("brinevan:unit-sec", "s");
                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    $"<font color=\"#FFEC8B\">[Escort]</font> Hurry! {remainingSec}{sec} remaining!",
                    EnumChatType.Notification);
            }
        }

        return false;
    }

    // --- Entity tracking helpers ---

    private static void TrackEntity(Entity entity, string playerUID, string questId, string objectiveId, bool failOnDeath)
    {
        // The first player to track an entity fixes its quest, objective and FailOnDeath values.
        // Later callers only add their UID.
        if (!trackedEntities.TryGetValue(entity.EntityId, out var state))
        {
            state = new EscortEntityState
            {
                EntityId = entity.EntityId,
                QuestId = questId,
                ObjectiveId = objectiveId,
                FailOnDeath = failOnDeath,
                AssociatedPlayers = new List<string>()
            };
            trackedEntities[entity.EntityId] = state;
        }

        // This check keeps each UID listed once, since tracking is repeated on every tick.
        if (!state.AssociatedPlayers.Contains(playerUID))
            state.AssociatedPlayers.Add(playerUID);
    }

    private static void UntrackEntity(long entityId, string playerUID)
    {
        if (trackedEntities.TryGetValue(entityId, out var state))
        {
            // An entity stays tracked until its last associated player is removed.
            state.AssociatedPlayers.Remove(playerUID);
            if (state.AssociatedPlayers.Count == 0)
                trackedEntities.Remove(entityId);
        }
    }

    private static void CleanupTrackedEntities()
    {
        // Ids are collected first because removing entries while enumerating the dictionary would
        // throw. Entities that are no longer loaded are dropped, so their deaths are no longer
        // matched.
        var toRemove = new List<long>();
        foreach (var kvp in trackedEntities)
        {
            if (!sapi.World.LoadedEntities.ContainsKey(kvp.Key))
                toRemove.Add(kvp.Key);
        }
        foreach (var id in toRemove)
            trackedEntities.Remove(id);
    }

    // --- Entity movement ---

    private static void NudgeEntityToward(Entity entity, double targetX, double targetY, double targetZ, float speedMult)
    {
        if (entity == null) return;

        // Only horizontal distance is used. Y motion is left to the entity's own physics.
        double dx = targetX - entity.Pos.X;
        double dz = targetZ - entity.Pos.Z;
        double dist = Math.Sqrt(dx * dx + dz * dz);

        // Within one block horizontally, motion is left unchanged.
        if (dist < 1.0) return; // Already there

        // Set motion toward target
        double baseSpeed = 0.03 * speedMult;
        // Example: dx 30 and dz 40 give a distance of 50. With speedMult 1 the base speed is 0.03,
        // so moveX is 0.018 and moveZ is 0.024.
        double moveX = (dx / dist) * baseSpeed;
        double moveZ = (dz / dist) * baseSpeed;

        entity.Pos.Motion.X = moveX;
        entity.Pos.Motion.Z = moveZ;

        // Set yaw to face target
        float newYaw = (float)Math.Atan2(moveX, moveZ);
        // Atan2 takes x first and z second to give the yaw of the motion direction.
        entity.Pos.Yaw = newYaw;
    }

    // --- Entity search helpers ---

    private static Entity FindNearestEscortTarget(EntityPlayer player, string entityCode, double range)
    {
        if (sapi == null || player == null) return null;

        // Squared distances are compared so no square root is needed for each entity.
        double rangeSq = range * range;
        Entity nearest = null;
        double nearestSq = double.MaxValue;

        foreach (var entity in sapi.World.LoadedEntities.Values)
        {
            // Dead entities, the player itself and entities in other dimensions are skipped. Any
            // other entity whose code matches, including another player, can be chosen.
            if (entity == null || !entity.Alive) continue;
            if (entity == player) continue;
            if (entity.Pos.Dimension != player.Pos.Dimension) continue;

            var entityCodePath = entity.Code?.Path;
            if (string.IsNullOrWhiteSpace(entityCodePath)) continue;
            if (!EntityCodeMatches(entityCodePath, entityCode)) continue;

            double distSq = DistanceSquared(player, entity);
            // Entities beyond range are ignored. When two are equally close, the first one found
            // is kept.
            if (distSq <= rangeSq && distSq < nearestSq)
            {
                nearest = entity;
                nearestSq = distSq;
            }
        }

        return nearest;
    }

    private static double DistanceTo(Entity a, Entity b)
    {
        double dx = a.Pos.X - b.Pos.X;
        double dy = a.Pos.Y - b.Pos.Y;
        double dz = a.Pos.Z - b.Pos.Z;
        // Full three-dimensional straight-line distance, used for the leash and warning checks.
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    private static double DistanceSquared(Entity a, Entity b)
    {
        double dx = a.Pos.X - b.Pos.X;
        double dy = a.Pos.Y - b.Pos.Y;
        double dz = a.Pos.Z - b.Pos.Z;
        return dx * dx + dy * dy + dz * dz;
    }

    private static bool EntityCodeMatches(string code, string filter)
    {
        // An empty filter or a lone "*" matches every code.
        if (string.IsNullOrWhiteSpace(filter) || filter == "*")
            return true;

        // Only a trailing star is treated as a wildcard. For example, "wolf-*" matches "Wolf-male"
        // because the comparison ignores case.
        if (filter.EndsWith("*"))
        {
            string prefix = filter.Substring(0, filter.Length - 1);
            return code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(code, filter, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// One instance exists per tracked entity id and links that entity to every player escorting it.
/// </summary>
internal class EscortEntityState
{
    public long EntityId;
    public string QuestId;
    public string ObjectiveId;
    public bool FailOnDeath;
    /// <summary>
    /// Player UIDs; the entity is dropped from tracking when this list becomes empty.
    /// </summary>
    public List<string> AssociatedPlayers;
}

internal static class ReflectionHelper
{
    /// <summary>
    /// Looks up a non-public instance field declared on the object's runtime type and casts its
    /// value to T. It returns null for a null object, a missing field, or a value of another type.
    /// </summary>
    public static T GetField<T>(this object obj, string fieldName) where T : class
    {
        if (obj == null) return null;
        var field = obj.GetType().GetField(fieldName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        return field?.GetValue(obj) as T;
    }
}
