/*
 * Implements a hook ability on the server: Apply picks targets once, then a 50 ms game tick
 * listener runs the rest of the effect until it unregisters itself. Targets come from a view
 * raycast first. If that finds no living non-NPC agent (and, in grapple mode, no block), a
 * horizontal facing cone around the player is searched instead. During the windup the listener
 * only draws particle lines. After pullStartMs it writes clamped motion into the hooked agents'
 * kbdirX/Y/Z attributes toward the player, or in grapple mode into the player's own toward the
 * grapple point.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Core;
using ArcanumLib.Data;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Constants;

namespace VsQuest
{
    /// <summary>
    /// Hook effect: finds targets with a view raycast or, failing that, a facing cone.
    /// After a windup it pulls the hooked targets toward the player (or, in grapple mode, pulls the
    /// player toward the hooked entity or block) and draws particle lines to them every tick.
    /// </summary>
    public class HookEffect : ActiveAbilityEffectBase
    {
        public override string Type => "Hook";

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            var player = ctx?.Source as EntityPlayer;
            if (player == null) return;
            var sapi = ctx.Sapi;
            if (sapi == null) return;

            // Durations arrive as float params and are truncated to int, so a windupMs of 250.9
            // becomes 250.
            int windupMs = (int)GetParam<float>(ctx, effect, "windupMs", 250f);
            int pullMs = (int)GetParam<float>(ctx, effect, "pullMs", 850f);
            float pullSpeed = GetParam<float>(ctx, effect, "pullSpeed", 0.12f);
            float maxPlayerMotion = GetParam<float>(ctx, effect, "maxPlayerMotion", 0.22f);
            float maxRange = GetParam<float>(ctx, effect, "maxRange", 20f);
            float grappleStopDistance = GetParam<float>(ctx, effect, "grappleStopDistance", 2f);
            float pi = GetParam<float>(ctx, effect, "particleIntensity", 1f);
            // The threshold is the cosine of the cone's half-angle. Clamping to at most 0.99 keeps
            // the cone from closing to a line. The 0.96 default admits targets within about 16
            // degrees of the horizontal facing.
            float coneDot = Math.Clamp(GetParam<float>(ctx, effect, "coneDot", 0.96f), 0f, 0.99f);
            // Negative values collapse to 0, and 0 later means keep only the single nearest
            // target, not an unlimited number.
            int maxTargets = Math.Max(0, (int)GetParam<float>(ctx, effect, "maxTargets", 0f));
            // Any value above 0.5 switches to grapple mode, where the player moves instead of the
            // targets.
            bool grapple = GetParam<float>(ctx, effect, "grapple", 0f) > 0.5f;
            // A color set on the context wins over the particleColor arg. An unparsable value (-1
            // from ParseColor) falls back to the default particle color.
            string particleColorHex = ctx.ParticleColor ?? effect?.GetArg<string>("particleColor", "");
            int color = ActiveAbilityEffectBase.ParseColor(particleColorHex);
            if (color == -1) color = Constants.Colors.DefaultParticle;
            var world = player.World;
            Vec3f viewVector = player.Pos.GetViewVector();
            if (viewVector.Length() > 0.001f) viewVector.Normalize();
            // The ray starts at eye height and reaches maxRange along the normalized view vector.
            Vec3d eyePos = player.Pos.XYZ.AddCopy(0, player.LocalEyePos.Y, 0);
            Vec3d rayEnd = eyePos.AddCopy(
                viewVector.X * maxRange,
                viewVector.Y * maxRange,
                viewVector.Z * maxRange);
            var targets = new List<EntityAgent>();
            Vec3d grapplePoint = null;
            BlockSelection blockSel = null;
            EntitySelection entitySel = null;
            world.RayTraceForSelection(eyePos, rayEnd, ref blockSel, ref entitySel);
            var rayHitEntity = entitySel?.Entity as EntityAgent;
            // A ray hit counts only if it is a living agent other than the player and not an NPC.
            // A dead or NPC hit falls through to the block check when grappling.
            if (rayHitEntity != null && rayHitEntity.Alive && rayHitEntity != player && !IsNpc(rayHitEntity))
            {
                float distToRayHit = (float)rayHitEntity.Pos.DistanceTo(player.Pos);
                // Range is re-checked between foot positions, because the ray length was measured
                // from the eye.
                if (distToRayHit <= maxRange) targets.Add(rayHitEntity);
            }
            else if (grapple && blockSel?.Position != null)
            {
                // A block grapple aims at the center of the hit block, and its range is measured
                // from the eye.
                Vec3d hitBlock = blockSel.Position.ToVec3d().Add(0.5, 0.5, 0.5);
                float distToBlock = (float)eyePos.DistanceTo(hitBlock);
                if (distToBlock <= maxRange)
                    grapplePoint = hitBlock;
            }
            // The cone search runs only when the ray produced neither an agent nor a grapple
            // block.
            if (targets.Count == 0 && grapplePoint == null)
            {
                // The facing is flattened to the horizontal plane, so looking up or down does not
                // narrow the cone.
                var playerFacing2D = new Vec3d(viewVector.X, 0, viewVector.Z);
                if (playerFacing2D.Length() > 0.001)
                    playerFacing2D.Normalize();
                var entities = world.GetEntitiesAround(player.Pos.XYZ, maxRange, maxRange, null);
                foreach (var e in entities)
                {
                    if (e == player) { continue; }
                    if (e is not EntityAgent agent) { continue; }
                    if (!agent.Alive) { continue; }
                    if (IsNpc(agent)) { continue; }
                    float distance = (float)agent.Pos.DistanceTo(player.Pos);
                    if (distance > maxRange) { continue; }
                    var dirToTarget = new Vec3d(agent.Pos.X - player.Pos.X, 0, agent.Pos.Z - player.Pos.Z);
                    // An agent almost directly above or below the player has no usable horizontal
                    // direction, so it skips the cone test and is accepted.
                    if (dirToTarget.Length() > 0.001)
                    {
                        dirToTarget.Normalize();
                        double dot = playerFacing2D.X * dirToTarget.X + playerFacing2D.Z * dirToTarget.Z;
                        if (dot < coneDot)
                            continue;
                    }
                    targets.Add(agent);
                    // Grapple mode takes the first cone match in enumeration order, not the
                    // nearest one.
                    if (grapple) break;
                }
            }
            if (targets.Count == 0 && grapplePoint == null) return;
            // With maxTargets set, the nearest maxTargets agents are kept; for example, five hits
            // with maxTargets 3 keep the three closest. With 0, only the single nearest is kept.
            if (maxTargets > 0 && targets.Count > maxTargets)
            {
                targets.Sort((a, b) => ((float)a.Pos.DistanceTo(player.Pos)).CompareTo((float)b.Pos.DistanceTo(player.Pos)));
                targets = targets.GetRange(0, maxTargets);
            } else if (maxTargets == 0 && targets.Count > 0)
            {
                targets.Sort((a, b) => ((float)a.Pos.DistanceTo(player.Pos)).CompareTo((float)b.Pos.DistanceTo(player.Pos)));
                targets = targets.GetRange(0, 1);
            }
            EntityAgent grappleEntity = null;
            if (grapple)
            {
                // A hooked agent replaces any block point, and the grapple point sits 1 block
                // above the agent's position.
                grappleEntity = targets.Count > 0 ? targets[0] : null;
                if (grappleEntity != null) grapplePoint = grappleEntity.Pos.XYZ.AddCopy(0, 1, 0);
            }
            string soundPath = effect?.GetArg<string>("sound", "");
            if (!string.IsNullOrWhiteSpace(soundPath))
                sapi.World.PlaySoundAt(new AssetLocation(soundPath), player, null, 1.2f, 48, 0.35f);
            if (!grapple)
            {
                // Only pulled targets have canjump cleared. The listener sets it back to true on
                // living targets when it ends.
                foreach (var t in targets)
                    t.SetAndMarkDirty("brinevan:canjump", false);
            }
            var activeTargets = targets;
            long nowMs = world.ElapsedMilliseconds;
            // Both phase limits are absolute timestamps. With the defaults there are 250 ms of
            // lines only, then 850 ms of pulling.
            long pullStartMs = nowMs + windupMs;
            long endMs = nowMs + windupMs + pullMs;
            long tickId = 0;
            // tickId is assigned after registration, but the closure reads it only on later ticks,
            // which lets the listener unregister itself.
            tickId = sapi.Event.RegisterGameTickListener(dt =>
            {
                long t = world.ElapsedMilliseconds;
                bool anyAlive = false;
                foreach (var a in activeTargets) if (a.Alive) { anyAlive = true; break; }
                // Pull mode ends on timeout, player death or when no target is alive. Grapple mode
                // ends on timeout or player death, and on target death only if an entity was
                // hooked. A block grapple has an empty target list, so it ignores the alive check.
                if ((!grapple && (t >= endMs || !player.Alive || !anyAlive)) || (grapple && (t >= endMs || !player.Alive || (!anyAlive && grappleEntity != null))))
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    foreach (var target in activeTargets)
                    {
                        if (target.Alive)
                            target.SetAndMarkDirty("brinevan:canjump", true);
                    }
                    return;
                }
                if (grapple)
                {
                    if (grappleEntity != null && grappleEntity.Alive) grapplePoint = grappleEntity.Pos.XYZ.AddCopy(0, 1, 0);
                    if (grapplePoint != null)
                    {
                        float distToPoint = (float)player.Pos.DistanceTo(grapplePoint);
                        // Reaching grappleStopDistance ends the grapple early, without running the
                        // canjump restore loop.
                        if (distToPoint <= grappleStopDistance)
                        {
                            sapi.Event.UnregisterGameTickListener(tickId);
                            return;
                        }
                        // The particle count grows with distance but never drops below 4. At 20
                        // blocks with intensity 1 it is 8; at 5 blocks, 0.4 × 5 = 2 is raised to
                        // 4.
                        int lineCount = Math.Max(4, (int)(distToPoint * 0.4f * pi));
                        ParticleUtils.SpawnLine(sapi, player.Pos.XYZ.AddCopy(0, 1.5, 0), grapplePoint, color, lineCount, 0.5f);
                    }
                }
                else
                {
                    foreach (var roped in activeTargets)
                    {
                        if (!roped.Alive) { continue; }
                        float dist = (float)roped.Pos.DistanceTo(player.Pos);
                        int lineCount = Math.Max(4, (int)(dist * 0.4f * pi));
                        ParticleUtils.SpawnLine(sapi, player.Pos.XYZ.AddCopy(0, 1.5, 0), roped.Pos.XYZ.AddCopy(0, 1, 0), color, lineCount, 0.5f);
                    }
                }
                // Before the windup ends, only the lines above are drawn.
                if (t < pullStartMs) return;
                if (grapple)
                {
                    if (grappleEntity != null && grappleEntity.Alive) grapplePoint = grappleEntity.Pos.XYZ.AddCopy(0, 1, 0);
                    var toPoint = new Vec3d(grapplePoint.X - player.Pos.X, grapplePoint.Y - player.Pos.Y, grapplePoint.Z - player.Pos.Z);
                    if (toPoint.Length() < 0.001) return;
                    toPoint.Normalize();
                    float distToPoint = (float)player.Pos.DistanceTo(grapplePoint);
                    float distRange = Math.Max(1f, maxRange - 1f);
                    // Pull strength scales from 1x at 1 block to 3x at maxRange. With maxRange 20
                    // and distance 10.5 the factor is 9.5 / 19 = 0.5, so speed 0.12 becomes 0.24
                    // and the 0.22 cap becomes 0.44.
                    float strengthFactor = GameMath.Clamp((distToPoint - 1f) / distRange, 0f, 1f);
                    double strengthMult = 1.0 + strengthFactor * 2.0;
                    double effPullSpeed = pullSpeed * strengthMult;
                    double effMaxMotion = maxPlayerMotion * strengthMult;
                    // Each axis is clamped separately. Because toPoint is a unit vector, the clamp
                    // only takes effect when pullSpeed exceeds maxPlayerMotion, which the defaults
                    // do not.
                    double addMotionX = GameMath.Clamp(toPoint.X * effPullSpeed, -effMaxMotion, effMaxMotion);
                    double addMotionY = GameMath.Clamp(toPoint.Y * effPullSpeed, -effMaxMotion, effMaxMotion);
                    double addMotionZ = GameMath.Clamp(toPoint.Z * effPullSpeed, -effMaxMotion, effMaxMotion);
                    player.SetAndMarkDirty("kbdirX", addMotionX);
                    player.SetAndMarkDirty("kbdirY", addMotionY);
                    player.SetAndMarkDirty("kbdirZ", addMotionZ);
                    // Alongside the motion, a small onHurt value is written and onHurtCounter is
                    // incremented, each marked dirty.
                    player.SetAndMarkDirty("onHurt", (float)0.01);
                    player.SetAndMarkDirty("onHurtCounter", player.WatchedAttributes.GetInt("onHurtCounter", 0) + 1);
                }
                else
                {
                    foreach (var e in activeTargets)
                    {
                        if (!e.Alive) { continue; }
                        // Each living target is pulled along its own direction toward the player's
                        // feet, with the same distance scaling and per-axis clamp as the grapple
                        // branch.
                        var toPlayer = new Vec3d(player.Pos.X - e.Pos.X, player.Pos.Y - e.Pos.Y, player.Pos.Z - e.Pos.Z);
                        if (toPlayer.Length() < 0.001) { continue; }
                        toPlayer.Normalize();
                        float dist = (float)e.Pos.DistanceTo(player.Pos);
                        float distRange = Math.Max(1f, maxRange - 1f);
                        float strengthFactor = GameMath.Clamp((dist - 1f) / distRange, 0f, 1f);
                        double strengthMult = 1.0 + strengthFactor * 2.0;
                        double effPullSpeed = pullSpeed * strengthMult;
                        double effMaxMotion = maxPlayerMotion * strengthMult;
                        double addMotionX = GameMath.Clamp(toPlayer.X * effPullSpeed, -effMaxMotion, effMaxMotion);
                        double addMotionY = GameMath.Clamp(toPlayer.Y * effPullSpeed, -effMaxMotion, effMaxMotion);
                        double addMotionZ = GameMath.Clamp(toPlayer.Z * effPullSpeed, -effMaxMotion, effMaxMotion);
                        e.SetAndMarkDirty("kbdirX", addMotionX);
                        e.SetAndMarkDirty("kbdirY", addMotionY);
                        e.SetAndMarkDirty("kbdirZ", addMotionZ);
                        e.SetAndMarkDirty("onHurt", (float)0.01);
                        e.WatchedAttributes.SetInt("onHurtCounter", e.WatchedAttributes.GetInt("onHurtCounter", 0) + 1);
                        e.WatchedAttributes.MarkPathDirty("onHurtCounter");
                    }
                }
            }, 50, 0);
        }
    }
}
