/*
 * Implements a server-side ability effect that moves the casting player to a new spot chosen by
 * one of four modes: a random ring around the player, a step forward along the horizontal look
 * direction, a target position, or a target entity. Apply checks that the source is a player and
 * that a server API and world exist, then dispatches on the "mode" parameter. Each mode works out
 * X/Z and a starting height and hands them to TryTeleportTo. That method asks FindSafeGround for a
 * landing height and, only if one is found, runs the origin effects, the teleport and the
 * destination effects. Every tuning value comes from a GetParam lookup with a default.
 */
using System;
using ArcanumLib.Common;
using ArcanumLib.Geometry;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class TeleportEffect : ActiveAbilityEffectBase
    {
        public override string Type => "Teleport";

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            // Non-player sources make the effect a silent no-op.
            var player = ctx?.Source as EntityPlayer;
            if (player == null) return;

            var sapi = GetSapi(ctx);
            if (sapi == null) return;

            // Falls back to the player's own world when the server API has none.
            var world = sapi.World ?? player.World;
            if (world == null) return;

            var mode = GetParam<string>(ctx, effect, "mode", "random");

            // Mode matching ignores case, and any unrecognised value falls through to random.
            switch (mode.ToLowerInvariant())
            {
                case "directed":
                    // The Try methods' results are discarded here, so a failed teleport just
                    // leaves the player where they were, with no visuals or sound.
                    TryDirectedTeleport(player, ctx, effect, sapi, world);
                    break;
                case "target":
                    TryTargetTeleport(player, ctx, effect, sapi, world);
                    break;
                case "toentity":
                    TryEntityTeleport(player, ctx, effect, sapi, world);
                    break;
                case "random":
                default:
                    TryRandomTeleport(player, ctx, effect, sapi, world);
                    break;
            }
        }

        private bool TryRandomTeleport(EntityPlayer player, AbilityContext ctx, AbilityEffect effect,
            ICoreServerAPI sapi, IWorldAccessor world)
        {
            // Defaults: 3-7 blocks away
            float minRadius = GetParam<float>(ctx, effect, "minRadius", 3f);
            float maxRadius = GetParam<float>(ctx, effect, "maxRadius", 7f);

            // Safety: ensure min <= max
            if (minRadius > maxRadius)
            {
                var tmp = minRadius;
                minRadius = maxRadius;
                maxRadius = tmp;
            }

            var rng = world.Rand;
            if (rng == null) return false;

            // Captured once, so every attempt is centred on the same original spot and uses its Y
            // as the search start.
            var current = player.Pos.XYZ;

            // Up to ten candidates are tried; the first one that TryTeleportTo accepts wins, using
            // its default limits of 2 down and 4 up. Ten failures return false.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                // Horizontal-only using math helper:
                // random angle in [0, 2π], random distance in [minRadius, maxRadius]
                var target = PositionUtils.GetRandomHorizontalOffset(
                    current,
                    minRadius,
                    maxRadius,
                    rng
                );

                if (TryTeleportTo(player, target.X, target.Z, current.Y,
                    ctx, effect, sapi, world))
                {
                    return true;
                }
            }

            return false;
        }

        private bool TryDirectedTeleport(EntityPlayer player, AbilityContext ctx, AbilityEffect effect,
            ICoreServerAPI sapi, IWorldAccessor world)
        {
            // Default: teleport forward by maxRadius (7 blocks)
            float defaultMax = GetParam<float>(ctx, effect, "maxRadius", 7f);
            // "distance" overrides the forward step; without it the step is maxRadius, which
            // itself defaults to 7.
            float dist = GetParam<float>(ctx, effect, "distance", defaultMax);

            var look = player.Pos.GetViewVector();
            // Keep only horizontal yaw - flatten to 2D
            look.Y = 0f;

            // Looking straight up or down leaves a zero horizontal vector, so the code falls back
            // to +Z instead of normalizing a zero length.
            if (look.X != 0f || look.Z != 0f)
            {
                look.Normalize();
            }
            else
            {
                look = new Vec3f(0f, 0f, 1f);
            }

            var current = player.Pos.XYZ;

            double startX = current.X + look.X * dist;
            double startZ = current.Z + look.Z * dist;
            // Clamps the step distance into [4, 8] as the vertical search range: dist 7 gives 7,
            // dist 2 gives 4, dist 12 gives 8. The rise limit matches it.
            double maxDrop = Math.Min(Math.Max(4.0, dist), 8.0);
            double maxRise = maxDrop;

            return TryTeleportTo(player, startX, startZ, current.Y, ctx, effect, sapi, world, maxDrop, maxRise);
        }

        private bool TryTargetTeleport(EntityPlayer player, AbilityContext ctx, AbilityEffect effect,
            ICoreServerAPI sapi, IWorldAccessor world)
        {
            // Try Targets.Position first, then fall back to params
            var targetPosition = ctx.Targets?.Position;
            // When neither a target position nor parameters are given, the destination becomes 0,
            // 0, 0.
            if (targetPosition == null)
            {
                // Fallback to params if Targets.Position is not available
                var tx = GetParam<double>(ctx, effect, "targetX", 0.0);
                var ty = GetParam<double>(ctx, effect, "targetY", 0.0);
                var tz = GetParam<double>(ctx, effect, "targetZ", 0.0);
                targetPosition = new Vec3d(tx, ty, tz);
            }
            // position-based teleports only allow small height adjustments (up to 4 blocks)
            return TryTeleportTo(player, targetPosition.X, targetPosition.Z, targetPosition.Y, ctx, effect, sapi, world, 4.0, 4.0);
        }

        private bool TryEntityTeleport(EntityPlayer player, AbilityContext ctx, AbilityEffect effect,
            ICoreServerAPI sapi, IWorldAccessor world)
        {
            var target = ctx.Targets?.PrimaryTarget;
            // Without a primary target nothing happens and false is returned.
            if (target == null) return false;

            // entity-based teleports only allow small height adjustments (up to 4 blocks)
            return TryTeleportTo(player, target.Pos.X, target.Pos.Z, target.Pos.Y, ctx, effect, sapi, world, 4.0, 4.0);
        }

        /// <summary>
        /// Core teleport:
        /// - Find safe ground in XZ
        /// - Teleport
        /// - Visuals + particles
        /// - Optional mini voidzones / impact damage (via existing effects)
        /// </summary>
        private bool TryTeleportTo(
            EntityPlayer player,
            double tx,
            double tz,
            double startY,
            AbilityContext ctx,
            AbilityEffect effect,
            ICoreServerAPI sapi,
            IWorldAccessor world,
            double maxDrop = 2.0,
            double maxRise = 4.0)
        {
            // The landing search uses the player's current dimension, so a target in another
            // dimension is looked up in this one.
            int dimId = player.Pos.Dimension;

            // Nothing visible happens before a landing spot is found. On failure there are no
            // particles, sound, damage or zones.
            if (!FindSafeGround(world, dimId, tx, tz, startY, player, maxDrop, maxRise, out double landingY))
            {
                return false;
            }

            float particleIntensity = GetParam<float>(ctx, effect, "particleIntensity", 1f);
            int color = GetColor(ctx, effect);
            // Captured before the move, so the origin visuals, origin impact and origin zone all
            // use the old position.
            var start = player.Pos.XYZ;

            // --- Pre-teleport visuals ---
            SpawnTeleportVisuals(sapi, start.AddCopy(0, 1, 0), color, particleIntensity);

            // Sound at origin
            var translocateSound = GetParam<string>(ctx, effect, "sound", null);
            if (string.IsNullOrWhiteSpace(translocateSound))
            {
                translocateSound = "sounds/effect/translocate-active";
            }

            BossEffectPlayer.PlaySound(sapi, player, translocateSound, 48f, 0.35f);

            // Optional mini voidzones
            bool leaveAtOrigin = GetParam<float>(ctx, effect, "leaveZoneAtOrigin", 0f) > 0.5f;
            bool leaveAtDest = GetParam<float>(ctx, effect, "leaveZoneAtDest", 0f) > 0.5f;

            // Optional impact damage at origin
            bool impactAtOrigin = GetParam<float>(ctx, effect, "impactAtOrigin", 0f) > 0.5f;
            if (impactAtOrigin)
            {
                ApplyImpactEffects(player, ctx, effect, sapi, start.AddCopy(0, 1, 0));
            }

            // === DO THE TELEPORT ===
            player.TeleportToDouble(tx, landingY, tz);

            // --- Post-teleport visuals at destination ---
            var end = new Vec3d(tx, landingY + 1, tz);
            // Destination visuals sit one block above the landing height, matching the +1 offset
            // used at the origin.
            SpawnTeleportVisuals(sapi, end, color, particleIntensity);

            // Impact effects at destination (skipped for proc sources)
            if (ctx.SourceKind != AbilitySource.Proc)
            {
                // Proc-triggered teleports skip destination impact only. The origin impact still
                // applies when impactAtOrigin is set. player.Pos here is already the post-teleport
                // position.
                ApplyImpactEffects(player, ctx, effect, sapi, player.Pos.XYZ.AddCopy(0, 1, 0));
            }

            // Spawn actual mini voidzones using existing effect
            if (leaveAtOrigin || leaveAtDest)
            {
                // Radius and duration are floored at 0.5. DPS and pull strength are passed through
                // unclamped.
                float miniRadius = Math.Max(0.5f, GetParam<float>(ctx, effect, "miniZoneRadius", 3f));
                float miniDps = GetParam<float>(ctx, effect, "miniZoneDps", 6f);
                float miniDuration = Math.Max(0.5f, GetParam<float>(ctx, effect, "miniZoneDurationSec", 3f));
                float pullStrength = GetParam<float>(ctx, effect, "miniZonePullStrength", 0f);

                if (leaveAtOrigin)
                    VoidZoneField.Spawn(sapi, player, start, miniRadius, miniDps, miniDuration, pullStrength, color, particleIntensity);

                // The destination zone is placed at landingY itself, not at the +1 height used for
                // visuals.
                if (leaveAtDest)
                    VoidZoneField.Spawn(sapi, player, new Vec3d(tx, landingY, tz), miniRadius, miniDps, miniDuration, pullStrength, color, particleIntensity);
            }

            return true;
        }

        private int GetColor(AbilityContext ctx, AbilityEffect effect)
        {
            // -1 means "unset". It falls back to the context's particle color, and if that is
            // blank it stays -1, which SpawnTeleportVisuals renders as shadow particles.
            var color = GetParam<int>(ctx, effect, "color", -1);
            if (color == -1 && !string.IsNullOrWhiteSpace(ctx?.ParticleColor))
            {
                color = ActiveAbilityEffectBase.ParseColor(ctx.ParticleColor);
            }
            return color;
        }

        // ---------- Shared helpers ----------

        private void SpawnTeleportVisuals(ICoreServerAPI sapi, Vec3d pos, int color, float particleIntensity)
        {
            // Particle failures are logged and swallowed, so the teleport and damage steps still
            // run.
            try
            {
                if (color == -1) // Shadow
                {
                    RuneParticles.Shadow(sapi, pos, 2f, RuneParticles.Count(20, particleIntensity, 1f), 0);
                }
                else
                {
                    // Uses the same radius and the same intensity-scaled count as the shadow
                    // branch, with only the particle style differing.
                    ParticleUtils.SpawnAuraSphere(
                        sapi,
                        pos,
                        2f,
                        color,
                        RuneParticles.Count(20, particleIntensity, 1f),
                        0.3f
                    );
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[TeleportEffect] Failed to spawn teleport visuals: {0}", ex);
            }
        }

        /// <summary>
        /// Shared impact damage + knockback around a center position.
        /// </summary>
        private void ApplyImpactEffects(EntityPlayer player, AbilityContext ctx, AbilityEffect effect,
            ICoreServerAPI sapi, Vec3d impactPos)
        {
            var damage = GetParam<float>(ctx, effect, "teleportDamage", 0f);
            var radius = GetParam<float>(ctx, effect, "teleportRadius", 0f);

            // Both damage and radius default to 0, so impact stays off unless both are configured
            // positive.
            if (damage <= 0f || radius <= 0f) return;

            var knockback = GetParam<float>(ctx, effect, "teleportKnockback", 0f);
            var knockbackY = GetParam<float>(ctx, effect, "teleportKnockbackY", 0.2f);

            // The area query is narrowed afterwards by the exact distance check, which drops
            // entities outside the radius but inside the query area.
            var entities = sapi.World.GetEntitiesAround(impactPos, radius, radius);
            if (entities == null) return;

            foreach (var entity in entities)
            {
                // The caster is never hit by their own impact.
                if (entity == player) continue;

                if (!(entity is EntityAgent living) || !living.Alive)
                    continue;

                // Skip NPCs
                if (IsNpc(living))
                    continue;

                var distance = (float)living.Pos.DistanceTo(impactPos);
                if (distance > radius) continue;

                // Damage falls linearly from full at the centre to half at the edge. With damage
                // 10, radius 4 and distance 2, the factor is 0.75 and the damage 7.5.
                var factor = 1f - (distance / radius) * 0.5f;
                var appliedDamage = damage * factor;

                // Knockback below still runs even if this hit reports false. Only the stagger
                // strength depends on didHit.
                var didHit = AbilityDamage.Hit(
                    living,
                    DamageHelper.CreatePlayer(player, EnumDamageType.PiercingAttack, true),
                    appliedDamage
                );

                // Optional knockback
                if (knockback > 0f)
                {
                    // The push is horizontal-only, pointing away from the impact point. Entities
                    // within 0.01 of the centre get no knockback, since their direction is
                    // undefined.
                    var dir = (living.Pos.XYZ - impactPos);
                    dir.Y = 0f;
                    if (dir.Length() > 0.01)
                    {
                        dir.Normalize();
                        // Horizontal push shrinks with the same distance factor as damage, while
                        // the vertical lift knockbackY stays constant.
                        var push = new Vec3d(
                            dir.X * knockback * factor,
                            knockbackY,
                            dir.Z * knockback * factor
                        );

                        var attr = living.WatchedAttributes;
                        var strength = attr.GetFloat("onHurt", 0f);
                        // Only a confirmed hit with a recent hurt strength above 0.05 keeps (and slightly raises) it;
                        // otherwise a minimal strength of 0.01 is used.
                        if (didHit && strength > 0.05f)
                        {
                            strength += 0.0001f;
                        }
                        else
                        {
                            strength = 0.01f;
                        }
                        // Strength comes from the hurt-strength rule above, and the push vector
                        // carries the distance-scaled force.
                        BossBehaviorUtils.ApplyEntityKnockback(living, push, strength, true, 1e9);
                    }
                }
            }
        }
    }
}
