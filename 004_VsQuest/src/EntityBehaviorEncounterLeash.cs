/*
 * Keeps an anchored encounter mob within reach of its anchor, working only on the server.
 * OnEntityReceiveDamage stamps the time of the last hit and cancels any return in progress.
 * OnGameTick runs a throttled check that picks a leash radius from the combat state, or honours a
 * forced recall, and then hands off to HandleReturn. HandleReturn stores its progress baseline in
 * WatchedAttributes between checks. It then navigates back, or calls TeleportToAnchor when no path
 * traverser is ready or progress stalls. StopReturning halts AI tasks and movement and resets that
 * return state. All per-mob settings and run state are in WatchedAttributes; the only per-instance
 * fields are two throttle timestamps.
 */
using ArcanumLib.Common;
using System;
using System.Linq;using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    // Server-side leash for boss-encounter spawns.
    //
    // When a mob carries an anchor point in WatchedAttributes, this behavior
    // enforces a soft-but-firm tether:
    //
    //   - If the mob wanders > `leashRange` (horizontally) from anchor AND is
    //     out of combat (last damage older than `damageGraceMs`), it walks
    //     back toward the anchor at `returnMoveSpeed`.
    //
    //   - Taking damage ends return mode so combat AI takes over again.
    //
    //   - If the mob makes no progress for `stuckTeleportMs`, or no path
    //     traverser is ready, it is teleported back to the anchor so the
    //     encounter never permanently loses a boss.
    //
    // The anchor is stored in entity.WatchedAttributes under:
    //   "brinevan:encounterleash:anchor:dim" / x / y / z  (int)
    //   "brinevan:encounterleash:range"                    (float)
    //   "brinevan:encounterleash:returnspeed"              (float, return speed)
    public class EntityBehaviorEncounterLeash : EntityBehavior
    {
        public EntityBehaviorEncounterLeash(Entity entity) : base(entity) { }

        /// <summary>
        /// The anchor is read from four keys: this prefix plus "dim", "x", "y" and "z".
        /// </summary>
        const string AnchorKeyPrefix = "brinevan:encounterleash:anchor:";
        const string LeashRangeKey = "brinevan:encounterleash:range";
        /// <summary>
        /// Optional tighter radius used only while out of combat and only when above 1; the smaller
        /// of it and the normal range wins.
        /// </summary>
        const string OutOfCombatLeashRangeKey = "brinevan:encounterleash:oocrange";
        const string ReturnMoveSpeedKey = "brinevan:encounterleash:returnspeed";
        /// <summary>
        /// Interval between leash checks, default 1000 ms. The same value is added to the
        /// no-progress counter on each stalled check.
        /// </summary>
        const string LeashCheckMsKey = "brinevan:encounterleash:checkms";
        const string DamageGraceMsKey = "brinevan:encounterleash:gracems";
        const string StopDistanceKey = "brinevan:encounterleash:stopdist";
        const string StuckTeleportMsKey = "brinevan:encounterleash:stuckms";
        /// <summary>
        /// The keys below hold run state written by this behavior, unlike the configuration keys
        /// above, which are only read here.
        /// </summary>
        const string LastDamageMsKey = "brinevan:encounterleash:lastdmgms";
        const string ReturningKey = "brinevan:encounterleash:returning";
        const string ReturnLastDistKey = "brinevan:encounterleash:lastdist";
        const string ReturnNoProgressMsKey = "brinevan:encounterleash:noprogressms";
        /// <summary>
        /// Forces a return regardless of range or combat. It is cleared here only when the mob
        /// arrives or is teleported, not by StopReturning.
        /// </summary>
        const string ForceRecallKey = "brinevan:encounterleash:forcerecall";

        ICoreServerAPI sapi;
        /// <summary>
        /// Per-instance timestamp for throttling leash checks; it is not synced, so it restarts at
        /// 0 when the behavior is recreated.
        /// </summary>
        long lastLeashCheckMs;
        /// <summary>
        /// Limits damage-time writes to one every 500 ms, so frequent hits do not mark the synced
        /// attribute dirty on every hit.
        /// </summary>
        long lastDamageWriteMs;

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            sapi = entity?.Api as ICoreServerAPI;
        }

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            base.OnEntityReceiveDamage(damageSource, ref damage);

            // Record when we took damage so the leash can give the mob a grace
            // period to chase the attacker before it hauls it back home.
            if (entity?.Api?.IsServer() != true) return;
            // A hit reduced to zero damage does not count as combat and does not interrupt a
            // return.
            if (damage <= 0f) return;
            var wa = entity.WatchedAttributes;
            if (wa == null) return;

            long now = entity.World.ElapsedMilliseconds;
            // The stored time can lag the latest hit by up to 500 ms. For example, hits at 1000
            // and 1200 ms store 1000; a hit at 1600 ms stores 1600.
            if (now - lastDamageWriteMs >= 500)
            {
                lastDamageWriteMs = now;
                wa.SetLong(LastDamageMsKey, now);
                wa.MarkPathDirty(LastDamageMsKey);
            }

            // Taking new damage should transfer control back to combat AI.
            // Otherwise a mob can remain in return-mode while hit and look
            // like it never fights back.
            if (wa.GetBool(ReturningKey, false) || wa.GetBool(ForceRecallKey, false))
            {
                // This runs even when the timestamp write was throttled. A forced recall's flag
                // stays set, so the recall resumes at the next check.
                StopReturning(wa);
            }
        }

        public override void OnGameTick(float deltaTime)
        {
            base.OnGameTick(deltaTime);

            if (entity?.Api?.IsServer() != true) return;
            if (!(entity is EntityAgent agent)) return;
            if (!agent.Alive) return;

            float leashRange = entity.WatchedAttributes.GetFloat(LeashRangeKey, 0f);
            bool forceRecall = entity.WatchedAttributes.GetBool(ForceRecallKey, false);
            // Cheap exit before the anchor lookup when neither a usable leash nor a recall is set.
            if (leashRange <= 1f && !forceRecall) return;

            if (!TryGetAnchor(out var anchor)) return;

            long now = entity.World.ElapsedMilliseconds;
            int checkMs = entity.WatchedAttributes.GetInt(LeashCheckMsKey, 1000);
            // Everything below runs at most once per checkMs, so return decisions and progress
            // tracking happen at that rate, not every tick.
            if (now - lastLeashCheckMs < checkMs) return;
            lastLeashCheckMs = now;

            var wa = entity.WatchedAttributes;

            // A forced recall skips the range and combat tests entirely.
            if (forceRecall)
            {
                HandleReturn(agent, anchor, wa, forceRecall: true);
                return;
            }

            if (leashRange <= 1f) return;

            // Horizontal distance only.
            double dx = agent.Pos.X - anchor.X;
            double dz = agent.Pos.Z - anchor.Z;
            // Horizontal distance only. A mob 3 blocks east and 4 blocks north of the anchor is at
            // distance 5, whatever its height.
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);

            float dynamicLeash = leashRange;
            float oocLeash = wa.GetFloat(OutOfCombatLeashRangeKey, 0f);
            // A missing key reads as 1. A mob that has never recorded damage counts as out of
            // combat, so it is returned once it leaves the leash range.
            long lastDamageMs = wa.GetLongSafe(LastDamageMsKey, 1);
            long graceMs = wa.GetLongSafe(DamageGraceMsKey, 8000);
            // In combat means damaged within graceMs, default 8000. With a last hit at 10000 ms,
            // the mob is still in combat at 17000 and out of combat from 18000.
            bool outOfCombat = lastDamageMs <= 1 || (now - lastDamageMs) >= graceMs;
            if (outOfCombat && oocLeash > 1f)
            {
                // For example, with a range of 30 and an out-of-combat range of 12, the mob is
                // leashed at 30 while fighting and at 12 after the grace period ends.
                dynamicLeash = Math.Min(leashRange, oocLeash);
            }

            bool withinLeash = dist <= dynamicLeash;
            if (withinLeash)
            {
                // Back inside the radius, the return state is cleared; this also stops the path
                // and all AI tasks.
                if (wa.GetBool(ReturningKey, false)) StopReturning(wa);
                return;
            }

            // Out of range. Unless out of combat, let combat AI keep chasing.
            if (!outOfCombat) return;

            HandleReturn(agent, anchor, wa, forceRecall: false);
        }

        /// <summary>
        /// Performs one return step per leash check. It stops when within the stop radius. If
        /// already returning, it updates the progress baseline and teleports after a long stall;
        /// otherwise it enters return mode. It then issues navigation, or teleports when no
        /// traverser is ready.
        /// </summary>
        void HandleReturn(EntityAgent agent, Vec3d anchor, SyncedTreeAttribute wa, bool forceRecall)
        {
            double dx = agent.Pos.X - anchor.X;
            double dz = agent.Pos.Z - anchor.Z;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            // The stop radius is half the distance, at least 2 and at most stopdist (default 5).
            // Distance 20 gives 5, distance 6 gives 3, and distance 3 gives 2.
            float dynamicStop = Math.Min(wa.GetFloat(StopDistanceKey, 5f), Math.Max(dist * 0.5f, 2f));
            if (dist <= dynamicStop)
            {
                StopReturning(wa);
                if (forceRecall) wa.SetBool(ForceRecallKey, false);
                return;
            }

            // Progress is measured against a baseline that moves only on real progress, so slow
            // creeping across several checks still counts as stalled.
            if (wa.GetBool(ReturningKey, false))
            {
                float lastDist = wa.GetFloat(ReturnLastDistKey, float.NaN);
                long noProgress = wa.GetLongSafe(ReturnNoProgressMsKey, 0);
                int checkMs = wa.GetInt(LeashCheckMsKey, 1000);

                // NaN is the "no baseline" marker written by StopReturning, so the first check
                // after a reset only records the distance.
                if (float.IsNaN(lastDist) || lastDist <= 0f)
                {
                    lastDist = dist;
                    noProgress = 0;
                }
                else
                {
                    float progress = lastDist - dist;
                    // A gain of at least 0.5 blocks since the baseline resets the counter. With
                    // checkMs 1000 and the default 5000 ms threshold, five stalled checks in a row
                    // trigger a teleport.
                    if (progress >= 0.5f)
                    {
                        lastDist = dist;
                        noProgress = 0;
                    }
                    else
                    {
                        noProgress += checkMs;
                    }
                }
                wa.SetFloat(ReturnLastDistKey, lastDist);
                wa.SetLong(ReturnNoProgressMsKey, noProgress);
                wa.MarkPathDirty(ReturnLastDistKey);
                wa.MarkPathDirty(ReturnNoProgressMsKey);

                long stuckThreshold = wa.GetLongSafe(StuckTeleportMsKey, 5000);
                if (noProgress >= stuckThreshold)
                {
                    TeleportToAnchor(agent, anchor);
                    StopReturning(wa);
                    if (forceRecall) wa.SetBool(ForceRecallKey, false);
                    return;
                }
            }
            else
            {
                // On entering return mode, the current distance becomes the baseline; navigation
                // is still issued below in the same step.
                wa.SetBool(ReturningKey, true);
                wa.SetFloat(ReturnLastDistKey, dist);
                wa.SetLong(ReturnNoProgressMsKey, 0);
                wa.MarkPathDirty(ReturningKey);
                wa.MarkPathDirty(ReturnLastDistKey);
                wa.MarkPathDirty(ReturnNoProgressMsKey);
            }

            var ai = agent.GetBehavior<EntityBehaviorTaskAI>();
            // Navigation is reissued on every check while returning, stopping at the same radius
            // used for arrival. If the traverser is missing or not ready, the mob is teleported
            // instead of waiting.
            if (ai?.PathTraverser != null && ai.PathTraverser.Ready)
            {
                // The return speed defaults to 0.06 when the key is absent.
                float speed = wa.GetFloat(ReturnMoveSpeedKey, 0.06f);
                ai.PathTraverser.NavigateTo_Async(
                    anchor,
                    speed,
                    dynamicStop,
                    null, null, null,
                    1000, 1);
            }
            else
            {
                // Path traverser not available. Snap back.
                TeleportToAnchor(agent, anchor);
                StopReturning(wa);
                if (forceRecall) wa.SetBool(ForceRecallKey, false);
            }
        }

        /// <summary>
        /// Halts the path, all AI tasks and the mob's motion, then resets the return flag, counter
        /// and baseline. Each engine call is wrapped so that a failure is logged and swallowed, and
        /// the attribute reset still runs.
        /// </summary>
        void StopReturning(SyncedTreeAttribute wa)
        {
            if (entity is EntityAgent agent)
            {
                try
                {
                    var ai = agent.GetBehavior<EntityBehaviorTaskAI>();
                    ai?.PathTraverser?.Stop();
                    ai?.TaskManager?.StopTasks();
                }
                catch (Exception ex) { QuestLog.Swallow(ex, "bosses/boss-combat", "[EntityBehaviorEncounterLeash]"); }

                try
                {
                    agent.Pos?.Motion?.Set(0, 0, 0);
                    agent.Controls.StopAllMovement();
                }
                catch (Exception ex) { QuestLog.Swallow(ex, "bosses/boss-combat", "[EntityBehaviorEncounterLeash]"); }
            }

            if (wa == null) return;
            wa.SetBool(ReturningKey, false);
            wa.SetLong(ReturnNoProgressMsKey, 0);
            // NaN marks the baseline as unset for the next HandleReturn call.
            wa.SetFloat(ReturnLastDistKey, float.NaN);
            wa.MarkPathDirty(ReturningKey);
            wa.MarkPathDirty(ReturnNoProgressMsKey);
            wa.MarkPathDirty(ReturnLastDistKey);
        }

        /// <summary>
        /// Clears AI and motion, marks the move as a teleport, and places the mob at the anchor in
        /// its current dimension.
        /// </summary>
        void TeleportToAnchor(EntityAgent agent, Vec3d anchor)
        {
            try
            {
                var ai = agent.GetBehavior<EntityBehaviorTaskAI>();
                ai?.PathTraverser?.Stop();
                ai?.TaskManager?.StopTasks();
            }
            catch (Exception ex) { QuestLog.Swallow(ex, "bosses/boss-combat", "[EntityBehaviorEncounterLeash]"); }

            try
            {
                agent.Pos?.Motion?.Set(0, 0, 0);
                agent.Controls.StopAllMovement();
            }
            catch (Exception ex) { QuestLog.Swallow(ex, "bosses/boss-combat", "[EntityBehaviorEncounterLeash]"); }

            try
            {
                agent.IsTeleport = true;
            }
            catch (Exception ex) { QuestLog.Swallow(ex, "bosses/boss-combat", "[EntityBehaviorEncounterLeash]"); }

            int dim = agent.Pos.Dimension;
            // The dimension is folded into Y as dim * 32768, so SetPosWithDimension keeps the mob
            // in the same dimension.
            agent.Pos.SetPosWithDimension(new Vec3d(anchor.X, anchor.Y + dim * 32768, anchor.Z));
            agent.Pos.SetFrom(agent.Pos);
        }

        /// <summary>
        /// The anchor is valid only when the dimension and all three coordinates are present, with
        /// int.MinValue as the missing marker, and when the mob is in that dimension.
        /// </summary>
        bool TryGetAnchor(out Vec3d anchor)
        {
            anchor = null;
            var wa = entity?.WatchedAttributes;
            if (wa == null) return false;

            int dim = wa.GetInt(AnchorKeyPrefix + "dim", int.MinValue);
            if (dim == int.MinValue) return false;
            // A mob in a different dimension from its anchor gets no leash at all.
            if (entity.Pos.Dimension != dim) return false;

            int x = wa.GetInt(AnchorKeyPrefix + "x", int.MinValue);
            int y = wa.GetInt(AnchorKeyPrefix + "y", int.MinValue);
            int z = wa.GetInt(AnchorKeyPrefix + "z", int.MinValue);
            if (x == int.MinValue || y == int.MinValue || z == int.MinValue) return false;

            // The anchor is the top-centre of the stored block. Block (10, 64, -3) gives (10.5,
            // 65, -2.5).
            anchor = new Vec3d(x + 0.5, y + 1, z + 0.5);
            return true;
        }

        public override string PropertyName() => "encounterleash";
    }
}
