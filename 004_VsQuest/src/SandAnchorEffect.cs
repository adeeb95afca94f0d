/*
 * Runs a server-side ability that lets a player drop an anchor at their feet and later snap back
 * to it. Placing an anchor stores its coordinates, start time and duration in a tree under the
 * player's watched attributes, then registers a 200ms tick listener and stores that listener's id
 * in the same tree. That stored id is the shared flag: Apply reads it to detect an active anchor,
 * and the listener compares against it to decide whether it is still current. When the anchor
 * ends, StopAnchor tears down the listener, buff, status and state, and ApplyReturnEffects
 * teleports the player and hits enemies around the anchor.
 */
using System;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using System.Collections.Generic;
using VsQuest.Services;

namespace VsQuest
{
    /// <summary>
    /// Sand-themed anchor ability.
    /// Features: placement, temporary anchor buff, enemy snare, sand trails, return damage, optional swap.
    /// <para>
    /// Architecture:
    /// - Apply(): Main entry point handling anchor placement or early return.
    /// - A tick listener runs every 200ms while the anchor is active to apply:
    ///   * Anchor Trap: Continuous damage and slow to enemies near anchor.
    ///   * Anchor Pull: Gravity-like pull toward anchor within radius.
    ///   * Checks for expiration or player death to trigger return.
    /// - ApplyReturnEffects(): Teleports player back and applies end-of-duration effects.
    /// </para>
    /// </summary>
    public class SandAnchorEffect : ActiveAbilityEffectBase
    {
        /// <summary>
        /// Root key of the per-player tree in WatchedAttributes. StopAnchor removes only the tick
        /// id and the three coordinate keys below; start time and duration stay until the next
        /// placement overwrites them.
        /// </summary>
        private const string AnchorTreeKey = "brinevan:sandanchor";
        private const string AnchorTickIdKey = "tickId";
        private const string AnchorStartMsKey = "startMs";
        private const string AnchorDurationMsKey = "durationMs";
        private const string AnchorXKey = "anchorX";
        private const string AnchorYKey = "anchorY";
        private const string AnchorZKey = "anchorZ";

        public override string Type => "SandAnchor";

        /// <summary>
        /// Reads every tunable first, then takes one of three paths: an early return to an existing
        /// anchor, replacing an existing anchor, or placing a fresh one.
        /// </summary>
        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            if (ctx?.Source is not EntityPlayer player) return;
            var sapi = ctx.Sapi;
            if (sapi == null) return;

            // Base cooldown from the ability definition; it is the fallback for both the placement
            // and the return cooldown further down.
            float cd = ctx.Def?.CooldownSeconds ?? 0f;
            float anchorDurationSec = GetParam<float>(ctx, effect, "anchorDurationSec", 5f);
            float speedBuff = GetParam<float>(ctx, effect, "speedBuff", 0f);
            float returnDamage = GetParam<float>(ctx, effect, "returnDamage", 0f);
            float returnRadius = GetParam<float>(ctx, effect, "returnRadius", 0f);
            float particleIntensity = GetParam<float>(ctx, effect, "particleIntensity", 1f);
            float snareRadius = GetParam<float>(ctx, effect, "snareRadius", 0f);
            float snareDurationSec = GetParam<float>(ctx, effect, "snareDurationSec", 0f);
            float snareSlowMult = GetParam<float>(ctx, effect, "snareSlowMult", 0.5f);
            float pullStrength = GetParam<float>(ctx, effect, "pullStrength", 0f);
            float trailDotDps = GetParam<float>(ctx, effect, "trailDotDps", 0f);
            float trailDurationSec = GetParam<float>(ctx, effect, "trailDurationSec", 0f);
            
            // Anchor Trap Params (DOT/Slow at anchor)
            float anchorTrapDps = GetParam<float>(ctx, effect, "anchorTrapDps", 0f);
            float anchorTrapRadius = GetParam<float>(ctx, effect, "anchorTrapRadius", 0f);
            float anchorTrapSlowMult = GetParam<float>(ctx, effect, "anchorTrapSlowMult", 0.5f);
            float anchorTrapSlowDuration = GetParam<float>(ctx, effect, "anchorTrapSlowDuration", 0f);

            // Anchor Pull Params
            float anchorPullStrength = GetParam<float>(ctx, effect, "anchorPullStrength", 0f);
            float anchorPullRadius = GetParam<float>(ctx, effect, "anchorPullRadius", 0f);

            // These two floats act as switches: canReturnEarly counts only above 0.5, while
            // swapWithEnemy counts at any value above 0.
            float swapWithEnemy = GetParam<float>(ctx, effect, "swapWithEnemy", 0f);
            float canReturnEarly = GetParam<float>(ctx, effect, "canReturnEarly", 0f);
            // A placement cooldown of -1 is a sentinel meaning "use cd"; see the ternary where the
            // definition's cooldown is set.
            float placementCd = GetParam<float>(ctx, effect, "placementCooldownSeconds", -1f);
            float returnCdSeconds = GetParam<float>(ctx, effect, "returnCooldownSeconds", cd);

            // A color from the context wins over the effect argument; ParseColor returning -1
            // falls back to the default sand anchor color.
            string particleColorStr = ctx.ParticleColor ?? effect?.GetArg<string>("particleColor", "");
            int particleColor = ParseColor(particleColorStr);
            if (particleColor == -1) particleColor = Constants.Colors.DefaultSandAnchor;
            string returnSound = effect?.GetArg<string>("returnSound", "") ?? "sounds/effect/translocate-active";
            string explosionSound = effect?.GetArg<string>("explosionSound", "") ?? "sounds/effect/mediumexplosion";

            var wa = player.WatchedAttributes;
            var tree = wa.GetTreeAttribute(AnchorTreeKey) as TreeAttribute;
            // An anchor counts as active only while the tree holds a nonzero tick id. StopAnchor
            // deletes that key, so after a stop this reads the default 0.
            bool hasAnchor = tree != null && tree.GetLongSafe(AnchorTickIdKey, 0) != 0;

            if (hasAnchor)
            {
                // Early return needs the switch and all three stored coordinates. It tears the
                // anchor down, teleports back to the stored point, and sets the return cooldown.
                if (canReturnEarly > 0.5f && TryReadAnchorPos(tree, out var returnPos))
                {
                    StopAnchor(sapi, player, tree, state);
                    ApplyReturnEffects(
                        sapi,
                        player,
                        returnPos,
                        returnDamage,
                        returnRadius,
                        pullStrength,
                        snareRadius,
                        snareDurationSec,
                        snareSlowMult,
                        trailDotDps,
                        trailDurationSec,
                        swapWithEnemy,
                        particleColor,
                        particleIntensity,
                        returnSound,
                        explosionSound
                    );
                    // Here the return cooldown is written onto the definition, whereas the expiry
                    // path in the tick listener goes through state.SetCooldown instead.
                    if (ctx.Def != null) ctx.Def.CooldownSeconds = returnCdSeconds;
                    return;
                }

                // A recast without early return stops the old anchor and skips every return
                // effect, then falls through to placement, so the anchor simply moves to the
                // player's current position.
                StopAnchor(sapi, player, tree, state);
            }

            // Cloned, so the vector captured by the listener below is separate from the player's
            // live position vector.
            var anchorPos = player.Pos.XYZ.Clone();
            ParticleUtils.SpawnAuraRing(sapi, anchorPos.AddCopy(0, 0.1, 0), 1.5f, particleColor, RuneParticles.Count(20, particleIntensity, 1f), 0.8f);
            string castSound = effect?.GetArg<string>("castSound", "") ?? "sounds/effect/translocate-active";
            BossEffectPlayer.PlaySound(sapi, player, castSound, 48f, 0.35f);

            if (speedBuff > 0f)
            {
                // The buff is stored under a named modifier key so StopAnchor can remove exactly
                // this modifier later.
                player.Stats.Set("walkspeed", "vsquest:sandanchorspeed", speedBuff, true);
            }

            long startMs = sapi.World.ElapsedMilliseconds;
            // Seconds are converted to the millisecond clock, for example 5 seconds becomes 5000.
            long anchorMs = (long)(anchorDurationSec * 1000);
            StatusEffectHelper.Register(
                sapi,
                ctx.Player?.PlayerUID,
                "sandanchor",
                "brinevan:rune-sand-anchor-name",
                "A",
                "#F0C864",
                anchorDurationSec,
                0,
                true,
                "brinevan:rune-sand-anchor-desc"
            );
            state?.SetActiveUntil(anchorMs);
            // With the default placementCd of -1 the base cd is kept; a placementCooldownSeconds
            // of 2 would set the cooldown to 2 instead.
            if (ctx.Def != null) ctx.Def.CooldownSeconds = placementCd < 0 ? cd : placementCd;

            // The tree already exists if an anchor was active before, so start and duration are
            // overwritten here rather than recreated.
            tree = GetOrCreateAnchorTree(wa)!;
            tree.SetDouble(AnchorXKey, anchorPos.X);
            tree.SetDouble(AnchorYKey, anchorPos.Y);
            tree.SetDouble(AnchorZKey, anchorPos.Z);
            tree.SetLong(AnchorStartMsKey, startMs);
            tree.SetLong(AnchorDurationMsKey, anchorMs);

            // The variable is declared before registration so the lambda can capture it; it holds
            // the registered id once RegisterGameTickListener returns.
            long tickId = 0;
            tickId = sapi.Event.RegisterGameTickListener((dt) =>
            {
                // Self-cancelling guard. Once StopAnchor removes the id, or a newer placement
                // stores a different one, this listener unregisters itself instead of acting on a
                // stale anchor.
                if (tree == null || tree.GetLongSafe(AnchorTickIdKey, 0) != tickId)
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    return;
                }

                long elapsed = sapi.World.ElapsedMilliseconds - startMs;
                
                // Combined radius for entity search
                float maxRadius = Math.Max(anchorTrapRadius, anchorPullRadius);
                var entities = maxRadius > 0 ? sapi.World.GetEntitiesAround(anchorPos, maxRadius, maxRadius) : null;

                // 1. Anchor Trap (DOT and Slow at anchor)
                if (anchorTrapDps > 0f && anchorTrapRadius > 0f)
                {
                    // Damage is scaled by the real tick delta, so 10 dps over a 0.2s tick deals 2.
                    float trapDmg = anchorTrapDps * dt;
                    foreach (var entity in entities)
                    {
                        if (entity == player) continue;
                        if (entity is EntityAgent agent && agent.Alive && !AbilityConditionHelper.IsNpc(agent))
                        {
                            // The area query works on a box, so this exact distance check limits
                            // the trap to a sphere around the anchor.
                            float d = (float)agent.Pos.DistanceTo(anchorPos);
                            if (d <= anchorTrapRadius)
                            {
                                AbilityDamage.Hit(agent, DamageHelper.CreatePlayer(player, EnumDamageType.BluntAttack, true), trapDmg);
                                // Slow
                                if (anchorTrapSlowMult < 1f && anchorTrapSlowDuration > 0f)
                                {
                                    // This runs on every tick the enemy stays inside the trap, so
                                    // the slow keeps being applied until they leave.
                                    ApplySnare(sapi, agent, anchorTrapSlowMult, anchorTrapSlowDuration);
                                }
                            }
                        }
                    }
                    // The field ring is drawn at the full trap radius on every tick while the trap
                    // is enabled.
                    ParticleUtils.SpawnAuraRing(sapi, anchorPos.AddCopy(0, 0.1, 0), anchorTrapRadius, particleColor, RuneParticles.Field(200, particleIntensity), 0.4f);
                }

                // 2. Anchor Pull (Gravity toward anchor)
                if (anchorPullStrength > 0f && anchorPullRadius > 0f)
                {
                    foreach (var entity in entities)
                    {
                        if (entity == player) continue;
                        if (entity is EntityAgent agent && agent.Alive && !AbilityConditionHelper.IsNpc(agent))
                        {
                            // The horizontal and vertical distances are checked separately, which
                            // gives a cylinder-like region. The direction keeps its Y component,
                            // so this pull also moves targets vertically.
                            var toAnchor = (anchorPos - agent.Pos.XYZ);
                            float horizDist = (float)Math.Sqrt(toAnchor.X * toAnchor.X + toAnchor.Z * toAnchor.Z);
                            float vertDist = (float)Math.Abs(toAnchor.Y);
                            if (horizDist > anchorPullRadius || vertDist > anchorPullRadius)
                            {
                                continue; // Skip if outside XZ or Y bounds individually
                            }
                            // The 0.01 floor avoids normalizing a near-zero vector for an enemy
                            // standing on the anchor. After normalizing, each tick adds exactly
                            // anchorPullStrength to motion, whatever the distance.
                            if (toAnchor.Length() > 0.01)
                            {
                                toAnchor.Normalize();
                                agent.Pos.Motion.Add(toAnchor.X * anchorPullStrength, toAnchor.Y * anchorPullStrength, toAnchor.Z * anchorPullStrength);
                            }
                        }
                    }
                }

                // Expiry or the player's death both end the anchor. The order is unregister, stop,
                // then return effects, and a return cooldown of 8 seconds is passed on as 8000 ms.
                if (elapsed >= anchorMs || !player.Alive)
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    StopAnchor(sapi, player, tree, state);
                    ApplyReturnEffects(
                        sapi,
                        player,
                        anchorPos,
                        returnDamage,
                        returnRadius,
                        pullStrength,
                        snareRadius,
                        snareDurationSec,
                        snareSlowMult,
                        trailDotDps,
                        trailDurationSec,
                        swapWithEnemy,
                        particleColor,
                        particleIntensity,
                        returnSound,
                        explosionSound
                    );
                    if (returnCdSeconds > 0.001f) state?.SetCooldown((long)(returnCdSeconds * 1000));
                }
                else
                {
                    // Idle marker: a small ring with half the field particle count, but never
                    // fewer than 2.
                    ParticleUtils.SpawnAuraRing(
                        sapi,
                        anchorPos.AddCopy(0, 0.1, 0),
                        0.8f,
                        particleColor,
                        Math.Max(2, RuneParticles.Field(200, particleIntensity) / 2),
                        0.4f
                    );
                }
            }, 200);

            // Storing the id is what makes hasAnchor true on the next cast and what the tick guard
            // compares against.
            tree.SetLong(AnchorTickIdKey, tickId);
        }

        /// <summary>
        /// Returns null only when wa is null; otherwise it returns the existing tree, or a new one
        /// already attached under the anchor key.
        /// </summary>
        private static TreeAttribute GetOrCreateAnchorTree(TreeAttribute wa)
        {
            if (wa == null) return null;
            var tree = wa.GetTreeAttribute(AnchorTreeKey) as TreeAttribute;
            if (tree == null)
            {
                tree = new TreeAttribute();
                wa.SetAttribute(AnchorTreeKey, tree);
            }
            return tree;
        }

        /// <summary>
        /// NaN defaults expose missing keys. If any coordinate is absent, the method returns false
        /// and pos stays null.
        /// </summary>
        private static bool TryReadAnchorPos(TreeAttribute tree, out Vec3d pos)
        {
            pos = null;
            if (tree == null) return false;
            double x = tree.GetDouble(AnchorXKey, double.NaN);
            double y = tree.GetDouble(AnchorYKey, double.NaN);
            double z = tree.GetDouble(AnchorZKey, double.NaN);
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z)) return false;
            pos = new Vec3d(x, y, z);
            return true;
        }

        /// <summary>
        /// Null-tolerant teardown. Without a tree it still removes the speed modifier and status
        /// and clears the active state. Unregistering first stops the listener before the keys it
        /// checks disappear.
        /// </summary>
        private static void StopAnchor(ICoreServerAPI sapi, EntityPlayer player, TreeAttribute tree, AbilityState state)
        {
            if (tree != null)
            {
                long tickId = tree.GetLongSafe(AnchorTickIdKey, 0);
                if (tickId != 0) sapi.Event.UnregisterGameTickListener(tickId);
                tree.RemoveAttribute(AnchorTickIdKey);
                tree.RemoveAttribute(AnchorXKey);
                tree.RemoveAttribute(AnchorYKey);
                tree.RemoveAttribute(AnchorZKey);
            }
            player.Stats?.Remove("walkspeed", "vsquest:sandanchorspeed");
            StatusEffectHelper.Remove(sapi, player.PlayerUID, "sandanchor");
            state?.ClearActive();
        }

        /// <summary>
        /// Runs in a fixed order: departure burst, teleport or swap, arrival burst, then damage,
        /// pull, snare and trail around the anchor. Every enemy step skips the caster, dead agents,
        /// and anything IsNpc flags.
        /// </summary>
        private static void ApplyReturnEffects(
            ICoreServerAPI sapi,
            EntityPlayer player,
            Vec3d returnPos,
            float returnDamage,
            float returnRadius,
            float pullStrength,
            float snareRadius,
            float snareDurationSec,
            float snareSlowMult,
            float trailDotDps,
            float trailDurationSec,
            float swapWithEnemy,
            int particleColor,
            float particleIntensity,
            string returnSound,
            string explosionSound)
        {
            // Spawned before the teleport, so this burst marks the spot the player is leaving.
            ParticleUtils.SpawnAuraSphere(sapi, player.Pos.XYZ.AddCopy(0, 1.0, 0), 1.5f, particleColor, RuneParticles.Count(20, particleIntensity, 1f), 0.6f);

            // A swap only happens when returnRadius is positive. The nearest qualifying agent
            // around the anchor is sent to the player's pre-teleport spot; with no candidate, it
            // is a plain teleport.
            if (swapWithEnemy > 0f && returnRadius > 0f)
            {
                EntityAgent nearest = null;
                double nearestDistSq = double.MaxValue;
                foreach (var entity in sapi.World.GetEntitiesAround(returnPos, returnRadius, returnRadius))
                {
                    if (entity == player) continue;
                    if (entity is EntityAgent agent && agent.Alive && !AbilityConditionHelper.IsNpc(agent))
                    {
                        // The smallest DistanceTo wins, and on a tie the first agent found is
                        // kept.
                        double distSq = agent.Pos.DistanceTo(returnPos);
                        if (distSq < nearestDistSq)
                        {
                            nearestDistSq = distSq;
                            nearest = agent;
                        }
                    }
                }

                if (nearest != null)
                {
                    // Captured before the player teleports, so the swapped enemy lands where the
                    // player stood.
                    var playerOriginalPos = player.Pos.XYZ.Clone();
                    player.TeleportToDouble(returnPos.X, returnPos.Y, returnPos.Z, null);
                    nearest.TeleportToDouble(playerOriginalPos.X, playerOriginalPos.Y, playerOriginalPos.Z, null);
                }
                else
                {
                    player.TeleportToDouble(returnPos.X, returnPos.Y, returnPos.Z, null);
                }
            }
            else
            {
                player.TeleportToDouble(returnPos.X, returnPos.Y, returnPos.Z, null);
            }

            ParticleUtils.SpawnAuraSphere(sapi, returnPos.AddCopy(0, 1.0, 0), 2.0f, particleColor, RuneParticles.Count(20, particleIntensity, 1f), 0.8f);
            BossEffectPlayer.PlaySoundAt(sapi, returnPos, returnSound, 48f, 0.35f);

            // Flat damage to every qualifying agent within the sphere; it does not fall off with
            // distance.
            if (returnDamage > 0f && returnRadius > 0f)
            {
                sapi.World.PlaySoundAt(new AssetLocation(explosionSound), returnPos.X, returnPos.Y, returnPos.Z, null, 1.2f, 48f, 0.35f);
                foreach (var entity in sapi.World.GetEntitiesAround(returnPos, returnRadius, returnRadius))
                {
                    if (entity == player) continue;
                    if (entity is EntityAgent agent && agent.Alive && !AbilityConditionHelper.IsNpc(agent))
                    {
                        float d = (float)agent.Pos.DistanceTo(returnPos);
                        if (d <= returnRadius)
                        {
                            AbilityDamage.Hit(agent, DamageHelper.CreatePlayer(player, EnumDamageType.BluntAttack, true), returnDamage);
                        }
                    }
                }
            }

            // Return Pull: pull enemies toward return position (like gravity, not bounce)
            if (pullStrength > 0f && returnRadius > 0f)
            {
                foreach (var entity in sapi.World.GetEntitiesAround(returnPos, returnRadius, returnRadius))
                {
                    if (entity == player) continue;
                    if (entity is EntityAgent agent && agent.Alive && !AbilityConditionHelper.IsNpc(agent))
                    {
                        // Y is zeroed, so unlike the anchor pull this is a one-time horizontal
                        // impulse of pullStrength.
                        var pullDir = (returnPos - agent.Pos.XYZ);
                        pullDir.Y = 0;
                        if (pullDir.Length() > 0.01)
                        {
                            pullDir.Normalize();
                            agent.Pos.Motion.Add(pullDir.X * pullStrength, 0, pullDir.Z * pullStrength);
                        }
                    }
                }
            }

            // The snare uses its own radius, independent of returnRadius.
            if (snareRadius > 0f && snareDurationSec > 0f)
            {
                foreach (var entity in sapi.World.GetEntitiesAround(returnPos, snareRadius, snareRadius))
                {
                    if (entity == player) continue;
                    if (entity is EntityAgent agent && agent.Alive && !AbilityConditionHelper.IsNpc(agent))
                    {
                        float d = (float)agent.Pos.DistanceTo(returnPos);
                        if (d <= snareRadius)
                        {
                            ApplySnare(sapi, agent, snareSlowMult, snareDurationSec);
                        }
                    }
                }
            }

            // The trail is placed at the anchor point, which is also where the player arrives.
            if (trailDotDps > 0f && trailDurationSec > 0f)
            {
                SpawnSandTrail(sapi, returnPos, trailDotDps, trailDurationSec, particleColor, player, particleIntensity);
            }
        }

        /// <summary>
        /// A slowMult of 0.5 becomes a -0.5 walkspeed modifier. Every snare writes the same
        /// modifier key, and removal is deferred per entity through a coalescing key. The call does
        /// nothing when slowMult is at least 1 or the duration is not positive.
        /// </summary>
        private static void ApplySnare(ICoreServerAPI sapi, EntityAgent agent, float slowMult, float durationSec)
        {
            if (agent == null || slowMult >= 1f || durationSec <= 0f) return;
            agent.Stats.Set("walkspeed", "vsquest:sandslow", slowMult - 1f, true);
            string key = $"sandanchor-snare-{agent.EntityId}";
            long delayMs = (long)(durationSec * 1000);
            QuestDeferred.Coalesce(key, () => agent?.Stats?.Remove("walkspeed", "vsquest:sandslow"), (int)delayMs);
        }

        /// <summary>
        /// Runs its own 500ms listener that is not tied to the anchor tree, so StopAnchor never
        /// cancels it. The listener unregisters itself once the lifetime has passed.
        /// </summary>
        private static void SpawnSandTrail(ICoreServerAPI sapi, Vec3d pos, float dps, float durationSec, int color, Entity source, float particleIntensity)
        {
            long startMs = sapi.World.ElapsedMilliseconds;
            long lifetimeMs = (long)(durationSec * 1000);
            long tickId = 0;
            tickId = sapi.Event.RegisterGameTickListener((dt) =>
            {
                long elapsed = sapi.World.ElapsedMilliseconds - startMs;
                if (elapsed >= lifetimeMs)
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    return;
                }

                // Scaled by the tick delta, so 4 dps over a 0.5s tick deals 2 piercing damage to
                // each agent within the fixed 2.5 radius.
                float trailDmg = dps * dt;
                foreach (var entity in sapi.World.GetEntitiesAround(pos, 2.5f, 2.5f))
                {
                    if (entity == source) continue;
                    if (entity is EntityAgent agent && agent.Alive && !AbilityConditionHelper.IsNpc(agent))
                    {
                        float d = (float)agent.Pos.DistanceTo(pos);
                        if (d <= 2.5f)
                        {
                            AbilityDamage.Hit(agent, DamageHelper.CreatePlayer(source, EnumDamageType.PiercingAttack, true), trailDmg);
                        }
                    }
                }
                // The trail ring uses half the field particle count for this 500ms interval.
                ParticleUtils.SpawnAuraRing(sapi, pos.AddCopy(0, 0.1, 0), 2.5f, color, RuneParticles.Field(500, particleIntensity) / 2, 0.4f);
            }, 500);
        }
    }
}
