using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Particles;
using ArcanumLib.Vintagestory.Extensions;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Game;
using VsQuest.Services;

namespace VsQuest
{
    /// <summary>
    /// Sand Wave — fires a sandy wall toward where the player is facing.
    ///
    /// The wave is a moving slab of particles that travels in a straight line for
    /// <c>maxRange</c> blocks. Any hostile entity caught inside its footprint as it
    /// passes takes <c>damage</c> and gets shoved away. The wall is visible for the
    /// whole crossing, so dodging means actually getting out of its path.
    /// </summary>
    public class SandWaveEffect : ActiveAbilityEffectBase
    {
        public override string Type => "SandWave";

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            if (ctx?.Source is not EntityPlayer player) return;
            var sapi = ctx.Sapi;
            if (sapi == null) return;

            float maxRange = GetParam(ctx, effect, "maxRange", 16f);
            float wallWidth = GetParam(ctx, effect, "wallWidth", 5f);
            float wallHeight = GetParam(ctx, effect, "wallHeight", 3f);
            float travelSpeed = GetParam(ctx, effect, "travelSpeed", 10f);
            float damage = GetParam(ctx, effect, "damage", 14f);
            float knockback = GetParam(ctx, effect, "knockback", 0.4f);
            float knockbackY = GetParam(ctx, effect, "knockbackY", 0.35f);
            float pi = GetParam(ctx, effect, "particleIntensity", 1f);
            float slowMult = GetParam(ctx, effect, "slowMult", 0.5f);
            float slowDurationSec = GetParam(ctx, effect, "slowDurationSec", 3f);
            float healCasterPct = GetParam(ctx, effect, "healCasterPct", 0f);
            float echoDelaySec = GetParam(ctx, effect, "echoDelaySec", 0f);
            float echoDamageMult = GetParam(ctx, effect, "echoDamageMult", 0.5f);

            // MIX-02: boomerang-return wave after the forward wave reaches its max range.
            //         <c>boomerangReturnMult</c> > 0 sends the same wall back from the wave's end point
            //         toward the origin, with damage and knockback scaled by the multiplier.
            float boomerangReturnMult = GetParam(ctx, effect, "boomerangReturnMult", 0f);

            // MIX-03: lingering crater — DoT field at the wave's end point.
            float waveLingerDps = GetParam(ctx, effect, "waveLingerDps", 0f);
            float waveLingerDuration = GetParam(ctx, effect, "waveLingerDuration", 0f);
            float waveLingerRadius = GetParam(ctx, effect, "waveLingerRadius", 0f);

            // MIX-04: sand trail — slow along the wave path so stragglers get brushed.
            float waveTrailDps = GetParam(ctx, effect, "waveTrailDps", 0f);
            float waveTrailDotDuration = GetParam(ctx, effect, "waveTrailDotDuration", 0f);

            // MIX-01: sand dash — mobility arm of the Sand Wall action.
            //         Dash forward, slide-dampen, burst damage + knockback, jump-from-dash.
            float dashMode = GetParam(ctx, effect, "dashMode", 0f);
            float dashSpeed = GetParam(ctx, effect, "dashSpeed", travelSpeed);
            float dashMs = GetParam(ctx, effect, "dashMs", -1f); // <= 0 → derive from travel time
            float dashDamage = GetParam(ctx, effect, "dashDamage", 0f);
            float dashDamageRadius = GetParam(ctx, effect, "dashDamageRadius", 3f);
            float dashKnockback = GetParam(ctx, effect, "dashKnockback", 0f);
            float jumpFromDash = GetParam(ctx, effect, "jumpFromDash", 0f);
            float jumpForce = GetParam(ctx, effect, "jumpForce", 0.42f);
            float dashWallSlowMult = GetParam(ctx, effect, "dashWallSlowMult", 1f);
            float dashWallSlowDurationSec = GetParam(ctx, effect, "dashWallSlowDurationSec", 1f);
            float dashWallSlowThreshold = GetParam(ctx, effect, "dashWallSlowThreshold", 0f);

            string? colorStr = ctx.ParticleColor ?? effect?.GetArg<string>("particleColor", "");
            int particleColor = ParseColor(colorStr);
            // ParseColor returns -1 when it cannot read the colour, and the sand default is used
            // instead.
            if (particleColor == -1) particleColor = Constants.Colors.DefaultSandAnchor;

            // Direction the player is facing — the view vector flattened onto the
            // horizontal plane, so the wave always travels along the ground.
            var look = player.Pos.GetViewVector();
            var forward = new Vec3d(look.X, 0, look.Z);
            // A look straight up or down leaves almost no horizontal part, so the wave falls back
            // to +Z rather than normalizing a near-zero vector.
            if (forward.Length() < 0.01) forward = new Vec3d(0, 0, 1);
            forward.Normalize();

            // Rotating forward 90 degrees in the horizontal plane gives the wall's width axis.
            var right = new Vec3d(-forward.Z, 0, forward.X);

            string? sound = effect?.GetArg<string>("sound", "");
            string? hitSound = effect?.GetArg<string>("hitSound", "");

            // Spawn and run the wall; the wall sim itself runs as a game tick listener.
            var origin = player.Pos.XYZ.Clone();
            SpawnSandWall(sapi, player, origin, forward, right, maxRange, wallWidth, wallHeight, travelSpeed, damage, knockback, knockbackY,
                          pi, particleColor, slowMult, slowDurationSec, healCasterPct, sound, hitSound, waveTrailDps);

            // Travel time in milliseconds; the default 16 blocks at 10 blocks/s gives 1600 ms. The
            // return wave, the crater and the default dash length all use this value. A
            // travelSpeed of 0 would divide by zero.
            long travelMs = (long)(maxRange / travelSpeed * 1000f);

            // ---- MIX-02: boomerang-return / MIX-03: lingering crater (share the return timer) ----
            if (boomerangReturnMult > 0f || (waveLingerDps > 0f && waveLingerDuration > 0f))
            {
                // The unique suffix lets several casts by the same player schedule at once without
                // replacing each other's callbacks.
                QuestDeferred.Schedule($"sandwave-return-{player.PlayerUID}-{Guid.NewGuid():N}", () =>
                {
                    if (!player.Alive) return;
                    // MIX-02
                    if (boomerangReturnMult > 0f)
                    {
                        var backForward = new Vec3d(-forward.X, 0, -forward.Z);
                        // This is the negation of right, so the left and right sides stay
                        // consistent relative to the reversed direction.
                        var backRight = new Vec3d(forward.Z, 0, -forward.X);
                        // The return wave starts at the point where the forward wave ends, travels
                        // back the same distance, and does not heal the caster.
                        var backOrigin = origin.AddCopy(forward.X * maxRange, 0, forward.Z * maxRange);
                        SpawnSandWall(sapi, player, backOrigin, backForward, backRight, maxRange, wallWidth, wallHeight, travelSpeed,
                            damage * boomerangReturnMult, knockback * boomerangReturnMult, knockbackY,
                            pi, particleColor, slowMult, slowDurationSec, 0f, sound, hitSound, waveTrailDps);
                    }
                    // MIX-03 — lingering DoT field at the wave's end point.
                    if (waveLingerDps > 0f && waveLingerDuration > 0f)
                    {
                        var endPos = origin.AddCopy(forward.X * maxRange, 0, forward.Z * maxRange);
                        SpawnLingerWall(sapi, player, endPos, waveLingerDps, waveLingerDuration, waveLingerRadius,
                            wallWidth, wallHeight, slowMult, slowDurationSec, particleColor, pi);
                    }
                }, (int)travelMs);
            }

            // ---- echo wave from the player's current position ----
            if (echoDelaySec > 0f)
            {
                long echoMs = (long)(echoDelaySec * 1000f);
                QuestDeferred.Schedule($"sandwave-echo-{player.PlayerUID}-{Guid.NewGuid():N}", () =>
                {
                    if (!player.Alive) return;
                    // The echo starts from where the player stands when it fires but keeps the
                    // original facing, so moving or turning after the cast only shifts its start
                    // point.
                    SpawnSandWall(sapi, player, player.Pos.XYZ, forward, right, maxRange, wallWidth, wallHeight, travelSpeed,
                                  damage * echoDamageMult, knockback * echoDamageMult, knockbackY,
                                  pi, particleColor, slowMult, slowDurationSec, 0f, sound, hitSound);
                }, (int)echoMs);
            }

            // ---- MIX-01: Sand dash — dash forward, damp, burst, jump ----
            if (dashMode > 0f)
            {
                long ms = dashMs > 0 ? (long)dashMs : travelMs;
                // The dash lasts between 50 ms and 60 s whatever dashMs or the travel time works
                // out to.
                ms = Math.Clamp(ms, 50, 60000);
                ApplySandWaveDash(ctx, player, forward, origin, maxRange, travelSpeed, dashSpeed, (int)ms,
                    dashDamage, dashDamageRadius, dashKnockback, jumpFromDash, jumpForce,
                    dashWallSlowMult, dashWallSlowDurationSec, dashWallSlowThreshold,
                    particleColor, colorStr);
            }
        }

        /// <summary>MIX-01: player burst forward, damped; on dash end soft-cap + optional jump; burst damage + knockback.</summary>
        private void ApplySandWaveDash(AbilityContext ctx, EntityPlayer player, Vec3d forward, Vec3d origin,
            float maxRange, float travelSpeed, float dashSpeed, int dashMs, float dashDamage, float dashDamageRadius,
            float dashKnockback, float jumpFromDash, float jumpForce, float dashWallSlowMult, float dashWallSlowDurationSec, float dashWallSlowThreshold,
            int color, string? colorStr)
        {
            var sapi = ctx.Sapi;
            if (sapi == null) return;
            if (dashSpeed <= 0f) dashSpeed = travelSpeed;

            var startPos = player.Pos.XYZ.AddCopy(0, 0.1, 0);
            player.Pos.Motion.Add(forward.X * dashSpeed, 0, forward.Z * dashSpeed);
            DashEffect.SendDashPacket(sapi, player, (float)(forward.X * dashSpeed), 0f, (float)(forward.Z * dashSpeed), colorStr);
            SpawnSandBurst(sapi, startPos, color, 1f);

            // Tick to keep forward motion applied during dash
            long dashStartMs = sapi.World.ElapsedMilliseconds;
            // tickId is declared before registration so the lambda can unregister its own
            // listener.
            long tickId = 0;
            // Motion is forced every 25 ms because friction and movement input would otherwise
            // slow the dash down after the first push.
            tickId = sapi.Event.RegisterGameTickListener((_) =>
            {
                if (!player.Alive) { sapi.Event.UnregisterGameTickListener(tickId); return; }
                long elapsed = sapi.World.ElapsedMilliseconds - dashStartMs;
                if (elapsed >= dashMs) { sapi.Event.UnregisterGameTickListener(tickId); return; }
                player.Pos.Motion.X = forward.X * dashSpeed;
                player.Pos.Motion.Z = forward.Z * dashSpeed;
            }, 25);

            // Dash end: slide-dampen, optional jump, burst damage + knockback
            QuestDeferred.Schedule($"sandwave-dash-end-{player.PlayerUID}-{Guid.NewGuid():N}", () =>
            {
                if (!player.Alive) return;
                DashEffect.OnDashEnd(sapi, player, startPos, dashMs, dashSpeed, jumpFromDash, jumpForce,
                    dashWallSlowMult, dashWallSlowDurationSec, dashWallSlowThreshold, colorStr);
                if (dashDamage > 0f || dashKnockback > 0f)
                {
                    // The same radius is used for both horizontal and vertical range.
                    var nearby = sapi.World.GetEntitiesAround(player.Pos.XYZ, dashDamageRadius, dashDamageRadius);
                    foreach (var e in nearby)
                    {
                        if (e == player) { continue; }
                        if (e is not EntityAgent agent || !agent.Alive) { continue; }
                        if (IsNpc(agent)) { continue; }
                        if (dashDamage > 0f)
                        {
                            AbilityDamage.Hit(agent, ArcanumLib.Common.DamageHelper.CreatePlayer(player, EnumDamageType.BluntAttack, true), dashDamage);
                        }
                        if (dashKnockback > 0f)
                        {
                            var toE = agent.Pos.XYZ - player.Pos.XYZ;
                            // Targets that are almost exactly at the caster's position get no
                            // knockback, because the direction to them cannot be normalized.
                            toE.Y = 0; if (toE.Length() > 0.01) { toE.Normalize();
                                agent.Pos.Motion.Add(toE.X * dashKnockback, 0.2, toE.Z * dashKnockback); }
                        }
                    }
                }
            }, dashMs);
        }

        /// <summary>
        /// Spawn a sand wall starting at <paramref name="origin"/> and travelling along
        /// <paramref name="forward"/> for <paramref name="maxRange"/> blocks.
        ///
        /// The wall is a planar slab: at any given forward distance <c>f</c>, there's a
        /// rectangle of particles spanning <c>wallWidth</c> horizontally and
        /// <c>wallHeight</c> up, spawned at the leading edge each tick. The net effect
        /// is a continuous wall that visibly sweeps forward.
        ///
        /// Damage is applied per-tick against entities overlapping the slab and is
        /// gated by a "already-hit" set keyed on EntityId — so each entity is hit at
        /// most once per wall, even if the slab dwells on them for many ticks.
        /// </summary>
        private void SpawnSandWall(
            ICoreServerAPI sapi, EntityPlayer player,
            Vec3d origin, Vec3d forward, Vec3d right,
            float maxRange, float wallWidth, float wallHeight, float travelSpeed,
            float damage, float knockback, float knockbackY,
            float pi, int color, float slowMult, float slowDurationSec, float healCasterPct,
            string? overrideSound, string? hitSound, float waveTrailDps = 0f)
        {
            // Burst at origin
            var burstPos = origin.AddCopy(0, 0.1, 0);
            SpawnSandBurst(sapi, burstPos, color, pi);

            string sound = string.IsNullOrWhiteSpace(overrideSound) ? "sounds/effect/mediumexplosion" : overrideSound;
            sapi.World.PlaySoundAt(new AssetLocation(sound),
                origin.X, origin.Y, origin.Z, null, 1.2f, 48f, 0.35f);

            long startMs = sapi.World.ElapsedMilliseconds;
            long travelMs = (long)(maxRange / travelSpeed * 1000f);

            float halfWidth = wallWidth * 0.5f;
            var hitEntities = new HashSet<long>();
            long tickId = 0;
            tickId = sapi.Event.RegisterGameTickListener((dt) =>
            {
                long now = sapi.World.ElapsedMilliseconds;
                long elapsed = now - startMs;
                // The wall stops early if the caster dies, so damage and the trail end with the
                // caster.
                if (elapsed >= travelMs || !player.Alive)
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    return;
                }

                float progress = (float)elapsed / travelMs;
                float currentForward = maxRange * progress;

                // Leading-edge centre
                var leadPos = origin.AddCopy(forward.X * currentForward, 0, forward.Z * currentForward);
                var half = halfWidth;

                // ----- spawn a slab of particles up front -----
                int count = RuneParticles.Count(6, pi, 1f);

                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(count, count + 2)
                    .Color(color)
                    .Position(
                        leadPos.AddCopy(-half * 0.7, 0.05, -half * 0.7),
                        leadPos.AddCopy( half * 0.7, wallHeight, half * 0.7))
                    .Velocity(new Vec3f(-0.05f, 0.02f, -0.05f),
                              new Vec3f(0.05f, 0.1f, 0.05f))
                    .Life(0.6f)
                    .Gravity(0.05f)
                    .Size(0.3f, 0.18f)
                    .Quad()
                    .Build());

                // ----- also drop a sprinkle at the leading edge for fill -----
                int fillCount = RuneParticles.Count(6, pi, 0.34f);
                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(fillCount, RuneParticles.Count(6, pi, 0.5f))
                    .Color(color)
                    .Position(
                        leadPos.AddCopy(-0.3, 0, -0.3),
                        leadPos.AddCopy(0.3, 0.3, 0.3))
                    .VelocityOutward(0.6f)
                    .Life(0.6f)
                    .Gravity(0.2f)
                    .Size(0.35f, 0.18f)
                    .Quad()
                    .Build());

                // ----- test for entity intersection -----
                var nearby = sapi.World.GetEntitiesAround(leadPos, halfWidth + 1, wallHeight + 1);
                int hits = 0;
                foreach (var entity in nearby)
                {
                    if (entity == player) continue;
                    if (entity is not EntityAgent agent || !agent.Alive) continue;
                    if (IsNpc(agent)) continue;
                    // Each wall keeps its own hit set, so a target takes at most one hit per wall
                    // but can still be hit again by the return wave or the echo.
                    if (hitEntities.Contains(agent.EntityId)) continue;

                    var offset = agent.Pos.XYZ - leadPos;
                    float alongForward = (float)(offset.X * forward.X + offset.Z * forward.Z);
                    float alongRight = (float)(offset.X * right.X + offset.Z * right.Z);
                    // Height is measured from the origin, not from the leading edge, so the wall
                    // keeps the caster's starting height even over rising or falling ground.
                    float verticalOff = (float)(agent.Pos.Y - origin.Y);

                    if (Math.Abs(alongRight) > halfWidth) continue;
                    // The 1.5-block forward band is what turns the moving edge into a slab; at 10
                    // blocks/s and 50 ms ticks the edge moves 0.5 blocks per tick, so a target
                    // stays inside the band for several ticks and is not skipped.
                    if (Math.Abs(alongForward) > 1.5f) continue;
                    if (verticalOff < -0.5f || verticalOff > wallHeight) continue;

                    hitEntities.Add(agent.EntityId);
                    // Damage falls off linearly with distance travelled, down to 70% at the far
                    // end; at progress 0.5 with damage 14 a hit deals 14 * 0.85 = 11.9.
                    float falloff = 1f - (progress * 0.3f);
                    AbilityDamage.Hit(agent,
                        ArcanumLib.Common.DamageHelper.CreatePlayer(player, EnumDamageType.BluntAttack, true), damage * falloff);
                    hits++;

                    agent.Pos.Motion.Add(forward.X * knockback, knockbackY, forward.Z * knockback);

                    // Slight right/left bias so the wall looks like it pushes through
                    float rightSign = alongRight >= 0 ? 1.0f : -1.0f;
                    agent.Pos.Motion.Add(right.X * knockback * 0.3 * rightSign,
                                         0,
                                         right.Z * knockback * 0.3 * rightSign);

                    // Wall slows: snare applied on contact.
                    if (slowMult < 1f) ApplySnare(sapi, agent, slowMult, slowDurationSec);

                    if (!string.IsNullOrWhiteSpace(hitSound))
                        sapi.World.PlaySoundAt(new AssetLocation(hitSound),
                            agent.Pos.X, agent.Pos.Y, agent.Pos.Z, null, 0.6f, 24f, 0.15f);

                    ArcanumLib.Particles.ParticleUtils.SpawnImpact(sapi, agent, color,
                        RuneParticles.Count(6, pi, 1f), 0.3f);
                }

                // MIX-04: Wave trail — a second sweep region continuously slowing + damaging behind the leading edge.
                if (slowMult < 1f && slowDurationSec > 0f && (elapsed % 200L) < 50L) // ~5 Hz refresh
                {
                    // The trail stays 2 blocks behind the leading edge and is approximated by a
                    // circle centred halfway back, so its radius is half the distance covered; at
                    // currentForward 10 the trail has its centre 4 blocks out with radius 4.
                    float trailBack = Math.Max(0f, currentForward - 2f);
                    var trailCenter = origin.AddCopy(forward.X * trailBack * 0.5, 0, forward.Z * trailBack * 0.5);
                    float trailRadius = trailBack * 0.5f;
                    // The radius must exceed 0.5 before the trail starts, so nothing is slowed
                    // until the edge has moved more than 3 blocks.
                    if (trailRadius > 0.5f)
                    {
                        var trailNearby = sapi.World.GetEntitiesAround(trailCenter, trailRadius, 2f);
                        foreach (var e in trailNearby)
                        {
                            if (e == player) continue;
                            if (e is not EntityAgent ag || !ag.Alive) continue;
                            if (IsNpc(ag)) continue;
                            // The trail filter excludes the caster, so a caster standing in the
                            // trail is neither slowed nor damaged.
                            ApplySnare(sapi, ag, slowMult, slowDurationSec);
                            if (waveTrailDps > 0f && ag != player)
                            {
                                AbilityDamage.Hit(ag,
                                    ArcanumLib.Common.DamageHelper.CreatePlayer(player, EnumDamageType.BluntAttack, true), waveTrailDps * 0.2f); // MIX-04: trail DoT
                            }
                        }
                    }
                }

                // Optional: refresh heal per hit
                if (healCasterPct > 0f && hits > 0)
                {
                    var hp = player.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
                    if (hp != null)
                    {
                        // Healing uses the base damage times the number of targets hit this tick
                        // and ignores falloff; with damage 14, two hits and healCasterPct 0.1 the
                        // caster gets 2.8 health, capped at MaxHealth.
                        float heal = damage * hits * healCasterPct;
                        hp.Health = Math.Min(hp.MaxHealth, hp.Health + heal);
                    }
                }
            }, 50);
        }

        /// <summary>MIX-03: Sand Wall lingering crater — DoT + sparse particles at endPos.</summary>
        private void SpawnLingerWall(
            ICoreServerAPI sapi, EntityPlayer player, Vec3d endPos,
            float waveLingerDps, float waveLingerDuration, float waveLingerRadius,
            float wallWidth, float wallHeight, float slowMult, float slowDurationSec,
            int color, float pi)
        {
            long startMs = sapi.World.ElapsedMilliseconds;
            long durationMs = (long)(waveLingerDuration * 1000f);
            // When no radius is given, the crater takes half the wall width, 2.5 blocks by
            // default.
            float radius = waveLingerRadius > 0f ? waveLingerRadius : wallWidth * 0.5f;
            long tickId = 0;
            tickId = sapi.Event.RegisterGameTickListener((dt) =>
            {
                long now = sapi.World.ElapsedMilliseconds;
                if (now - startMs >= durationMs || !player.Alive)
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    return;
                }
                var center = endPos.AddCopy(0, 0.1, 0);
                int count = RuneParticles.Field(500, pi);
                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(count, count + 4)
                    .Color(color)
                    .Position(
                        center.AddCopy(-radius, 0, -radius),
                        center.AddCopy(radius, 0.3, radius))
                    .Velocity(new Vec3f(0f, 0.1f, 0f), new Vec3f(0f, 0.3f, 0f))
                    .Life(0.8f)
                    .Gravity(0)
                    .Size(0.4f, 0.32f)
                    .Quad()
                    .Build());

                var hostiles = sapi.World.GetEntitiesAround(center, radius, wallHeight * 0.5f);
                foreach (var entity in hostiles)
                {
                    if (entity == player) continue;
                    if (entity is not EntityAgent ag || !ag.Alive) continue;
                    if (IsNpc(ag)) continue;
                    // Damage scales with the real tick interval dt, not the nominal 500 ms, so the
                    // total stays about waveLingerDps per second even if ticks are late.
                    float chunk = waveLingerDps * dt;
                    if (chunk > 0f)
                    {
                        AbilityDamage.Hit(ag,
                            ArcanumLib.Common.DamageHelper.CreatePlayer(player, EnumDamageType.BluntAttack, true), chunk);
                    }
                    if (slowMult < 1f && slowDurationSec > 0f) ApplySnare(sapi, ag, slowMult, slowDurationSec);
                }
            }, 500);
        }

        private static void SpawnSandBurst(ICoreServerAPI sapi, Vec3d pos, int color, float pi)
        {
            if (sapi == null) return;
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(RuneParticles.Count(32, pi, 1f), RuneParticles.Count(32, pi, 1f) + 6)
                .Color(color)
                .Position(
                    pos.AddCopy(-0.3, 0, -0.3),
                    pos.AddCopy(0.3, 0.4, 0.3))
                .VelocityOutward(0.8f)
                .Life(0.7f)
                .Gravity(0.2f)
                .Size(0.55f, 0.25f)
                .Quad()
                .Build());
        }

        // Sand wall: slow via EntityStats snare — never modify AI. Separate stat key + snare id so it coexists with other snares.
        private static void ApplySnare(ICoreServerAPI sapi, EntityAgent agent, float slowMult, float durationSec)
        {
            if (agent == null || slowMult >= 1f || durationSec <= 0f) return;
            // The modifier is additive on walkspeed, so slowMult 0.5 stores -0.5 and halves speed;
            // 0 would store -1 and stop the target. Re-hitting overwrites the same key rather than
            // stacking.
            agent.Stats.Set("walkspeed", "vsquest:sandwallslow", slowMult - 1f, true);
            string coalescingKey = $"sandwave-snare-{agent.EntityId}";
            long ms = (long)(durationSec * 1000f);
            // Coalescing on the entity id means a fresh snare replaces the pending removal, so the
            // slow lasts durationSec after the most recent contact rather than ending at the first
            // timer.
            QuestDeferred.Coalesce(coalescingKey, () => agent?.Stats?.Remove("walkspeed", "vsquest:sandwallslow"), (int)ms);
        }
    }
}
