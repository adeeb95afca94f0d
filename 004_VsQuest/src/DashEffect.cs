/*
 * Performs a player dash. An active cast pushes the player horizontally along their view,
 * broadcasts a dash packet and spawns burst and trail particles. It may also play a sound and hit
 * or knock back nearby agents, then it schedules a deferred end-of-dash check. That check,
 * OnDashEnd, compares the horizontal distance covered with an expected distance: a short dash
 * slows the player as a wall hit, and otherwise, when enabled, the player jumps and a second
 * packet is sent. A proc-sourced call skips all of this and only amplifies the player's existing
 * motion.
 */
using System;
using ArcanumLib.Common;
using ArcanumLib.Network;
using ArcanumLib.Particles;
using VsQuest;
using VsQuest.Combat;
using VsQuest.Network;
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class DashEffect : ActiveAbilityEffectBase
    {
        /// <summary>
        /// Modifier key under which the wall-hit slow is set on walkspeed; the removal timer uses
        /// the same key, so it clears only this modifier.
        /// </summary>
        private const string DashWallSlowStatCode = "vsquest:dash-wall-slow";

        public override string Type => "Dash";

        public override void Apply(
            AbilityContext ctx,
            AbilityState state,
            AbilityEffect effect)
        {
            // Non-player sources do nothing, and this check runs before the proc branch, so procs
            // also need a player source.
            if (ctx?.Source is not EntityPlayer player) return;

            // If Proc, it's a passive dash impulse
            if (ctx.SourceKind == AbilitySource.Proc)
            {
                // Proc dashes need no server API, particles or timer; they only rescale the
                // current motion.
                ApplyProcDash(player, effect);
                return;
            }

            var sapi = ctx.Sapi;
            if (sapi == null) return;

            // Each parameter is fetched by name with the default shown. dashSpeed is both the
            // horizontal push and, together with dashMs, the basis of the expected distance in
            // OnDashEnd.
            var dashSpeed = GetParam<float>(ctx, effect, "dashSpeed", 0.6f);
            var damage = GetParam<float>(ctx, effect, "damage", 0f);
            var dmgRadius = GetParam<float>(ctx, effect, "dashDamageRadius", 3f);
            var dashKnockback = GetParam<float>(ctx, effect, "dashKnockback", 0f);
            var particleIntensity = GetParam<float>(ctx, effect, "particleIntensity", 1f);

            var dashMs = GetParam<float>(ctx, effect, "dashMs", 400f);

            // jumpFromDash works as a switch: OnDashEnd jumps only when it exceeds 0.5, so 1
            // enables it and the default 0 disables it.
            var jumpFromDash = GetParam<float>(ctx, effect, "jumpFromDash", 0f);
            var jumpForce = GetParam<float>(ctx, effect, "jumpForce", 0.42f);
            // A multiplier of 1 or more disables the wall slow; a threshold of 0 makes OnDashEnd
            // use 35% of the expected distance instead.
            var dashWallSlowMult = GetParam<float>(ctx, effect, "dashWallSlowMult", 1f);
            var dashWallSlowDurationSec = GetParam<float>(
                ctx, effect, "dashWallSlowDurationSec", 1f);
            var dashWallSlowThreshold = GetParam<float>(
                ctx, effect, "dashWallSlowThreshold", 0f);

            var view = player.Pos.GetViewVector();
            // Only the view vector's X and Z are scaled, with Y dropped and nothing renormalized,
            // so looking up or down shrinks the horizontal push. Vertical motion is left as it
            // was.
            double motionX = view.X * dashSpeed;
            double motionY = 0;
            double motionZ = view.Z * dashSpeed;

            // Motion is added rather than set, so momentum the player already has carries into the
            // dash.
            player.Pos.Motion.Add(motionX, motionY, motionZ);

            // Capture start pos for wall detection
            var dashStartPos = player.Pos.XYZ.Clone();

            var playerPos = player.Pos.XYZ.AddCopy(0, 0.1, 0);
            var colorStr = ctx.ParticleColor;

            // Burst at cast
            int color = ParseColor(colorStr);
            // ParseColor signals an unusable string with -1, which falls back to the default
            // particle color. The raw string, not the parsed value, goes into the packet and to
            // OnDashEnd.
            if (color == -1) color = VsQuest.Constants.Colors.DefaultParticle;
            SendDashPacket(sapi, player,
                (float)motionX, (float)motionY, (float)motionZ, colorStr);
            // Particle counts scale with particleIntensity and truncate: intensity 0.5 gives 8
            // shockwave particles and 6 bursts below, and 0 gives none.
            ParticleUtils.SpawnShockwave(sapi, playerPos, 2.0f, color, (int)(16 * particleIntensity), 0.3f);

            // Initial burst of particles
            var count = (int)(12 * particleIntensity);
            for (int i = 0; i < count; i++)
            {
                // Each burst gets a random horizontal angle and a speed of 0.3 to 0.7, so the
                // puffs spread outward in a ring around the player.
                double angle = sapi.World.Rand.NextDouble() * Math.PI * 2;
                float speed = 0.3f + (float)sapi.World.Rand.NextDouble() * 0.4f;
                var vx = (float)Math.Cos(angle) * speed;
                var vz = (float)Math.Sin(angle) * speed;

                var particles = new ParticleEffectBuilder()
                    .Count(1, 2)
                    .Color(color)
                    .Position(playerPos.AddCopy(-0.2, 0.5, -0.2), playerPos.AddCopy(0.2, 1.2, 0.2))
                    .Velocity(new Vec3f(vx * 0.5f, 0.05f, vz * 0.5f), new Vec3f(vx, 0.2f, vz))
                    .Life(0.5f)
                    .Gravity(0.1f)
                    .Size(0.3f, 0.15f)
                    .Quad()
                    .Build();
                sapi.World.SpawnParticles(particles);
            }

            var trailCount = (int)(5 * particleIntensity);
            // Trail puffs are placed behind the player, opposite the view, in 0.5-block steps
            // starting at 0.5 and at 0.8 height. The default 5 steps reach 2.5 blocks back, and
            // each step gets three puffs jittered up to 0.25 on X and Z.
            for (int i = 1; i <= trailCount; i++)
            {
                var particlePos = player.Pos.XYZ.AddCopy(
                    -view.X * i * 0.5,
                    0.8,
                    -view.Z * i * 0.5);

                for (int j = 0; j < 3; j++)
                {
                    double offX = (sapi.World.Rand.NextDouble() - 0.5) * 0.5;
                    double offZ = (sapi.World.Rand.NextDouble() - 0.5) * 0.5;

                    var particles = new ParticleEffectBuilder()
                        .Count(1, 2)
                        .Color(color)
                        .Position(particlePos.AddCopy(-0.1 + offX, -0.1, -0.1 + offZ),
                                  particlePos.AddCopy(0.1 + offX, 0.1, 0.1 + offZ))
                        .Velocity(new Vec3f(-0.05f, 0.03f, -0.05f), new Vec3f(0.05f, 0.15f, 0.05f))
                        .Life(0.4f)
                        .Gravity(0.1f)
                        .Size(0.25f, 0.12f)
                        .Quad()
                        .Build();
                    sapi.World.SpawnParticles(particles);
                }
            }

            // Cast sound from effect args.
            var sound = effect?.GetArg<string>("sound", "");
            // A blank or missing sound name skips playback.
            if (!string.IsNullOrWhiteSpace(sound))
                BossEffectPlayer.PlaySound(sapi, player, sound, 32f, 0.35f);

            // Damage at cast
            if (damage > 0 || dashKnockback > 0)
            {
                // Hits are resolved once, at cast, around the player's current position, so agents
                // passed during the dash are not hit.
                BossTargetingSystem.ForEachAgentAround(player, dmgRadius, agent =>
                {
                    if (agent == player) return;

                    // Damage
                    if (damage > 0)
                    {
                        AbilityDamage.Hit(agent, ArcanumLib.Common.DamageHelper.CreatePlayer(player, EnumDamageType.BluntAttack, true), damage);
                    }

                    // Knockback
                    if (dashKnockback > 0)
                    {
                        // Knockback is horizontal, away from the caster, plus a fixed 0.2 upward.
                        // An agent within 0.01 of the caster's X and Z has no defined direction
                        // and gets none.
                        var dir = agent.Pos.XYZ - player.Pos.XYZ;
                        dir.Y = 0;
                        if (dir.Length() > 0.01)
                        {
                            dir.Normalize();
                            agent.Pos.Motion.Add(dir.X * dashKnockback, 0.2, dir.Z * dashKnockback);
                        }
                    }
                });
            }

            // Wall detection and follow-up at end of active move window.
            if (player != null && dashMs > 0)
            {
                // The timer delay is clamped to 50..60000 ms, but OnDashEnd receives the unclamped
                // dashMs for its distance math.
                var dashMsInt = (int)Math.Clamp(dashMs, 50f, 60000f);
                // A fresh GUID in the key gives every cast its own timer key.
                var timerKey = $"dash-end-{player.PlayerUID}-{Guid.NewGuid():N}";
                // player and dashStartPos are captured by the closure; OnDashEnd rechecks that the
                // player is alive when it runs.
                QuestDeferred.Schedule(timerKey, () =>
                {
                    OnDashEnd(sapi, player, dashStartPos, dashMs, dashSpeed,
                              jumpFromDash, jumpForce, dashWallSlowMult,
                              dashWallSlowDurationSec, dashWallSlowThreshold,
                              colorStr);
                }, dashMsInt);
            }
        }

        /// <summary>
        /// Example: motion (0.2, 0.1, 0.1) with strength 1.2 becomes (0.24, 0.3, 0.12). The
        /// vertical part is raised to at least 0.3 but never lowered. Strength is not bounded, so
        /// values below 1 slow the horizontal motion.
        /// </summary>
        private static void ApplyProcDash(EntityPlayer player, AbilityEffect effect)
        {
            var strength = effect.GetArg<float>("strength", 1.2f);
            var motion = player.Pos.Motion.Clone();
            motion.X *= strength;
            motion.Y = Math.Max(0.3f, motion.Y);
            motion.Z *= strength;
            player.Pos.Motion.Set(motion.X, motion.Y, motion.Z);
        }

        /// <summary>
        /// Sends the cast phase to clients with the applied motion and the raw color string. If the
        /// channel is not registered, nothing is sent.
        /// </summary>
        internal static void SendDashPacket(
            ICoreServerAPI sapi,
            EntityPlayer player,
            float mx, float my, float mz,
            string colorStr)
        {
            var packet = new RuneAbilityCastEffectPacket
            {
                PlayerUID = player.Player?.PlayerUID,
                AbilityId = "dash",
                AbilityType = "dash",
                Phase = "dash",
                MotionX = mx,
                MotionY = my,
                MotionZ = mz,
                ParticleColor = colorStr
            };
            var ch = sapi.Network.GetChannel("vsquest:runeabilities");
            if (ch == null) return;
            ServerBroadcaster.BroadcastPacket(sapi, ch, packet);
        }

        /// <summary>
        /// Runs once per cast after the dash window. Only horizontal distance is measured, so
        /// vertical movement during the dash does not count.
        /// </summary>
        internal static void OnDashEnd(
            ICoreServerAPI sapi,
            EntityPlayer player,
            Vec3d startPos,
            float dashMs,
            float dashSpeed,
            float jumpFromDash,
            float jumpForce,
            float dashWallSlowMult,
            float dashWallSlowDurationSec,
            float dashWallSlowThreshold,
            string colorStr)
        {
            // A player who died during the window gets no slow and no jump.
            if (player == null || !player.Alive) return;

            // Tính quãng đường thực tế đã dash được
            var actualDist = Math.Sqrt(
                Math.Pow(player.Pos.X - startPos.X, 2) +
                Math.Pow(player.Pos.Z - startPos.Z, 2));

            // Quãng đường lý thuyết = dashSpeed * thời gian (đơn vị game * giây)
            var theoreticalDist = Math.Max(0.001, dashSpeed * (dashMs / 1000.0));

            // Ngưỡng: < ngưỡng = bị chặn; nếu không cấu hình → 35% quãng đường lý thuyết
            var thresholdDist = dashWallSlowThreshold > 0f
                ? dashWallSlowThreshold
                : Math.Max(0.01, theoreticalDist * 0.35);

            // With the defaults dashSpeed 0.6 and dashMs 400, the expected distance is 0.24 and
            // the threshold 0.084. Ending less than 0.084 blocks from the start, with a multiplier
            // below 1, counts as a wall hit. A blocked dash returns early, so it never also jumps.
            if (actualDist < thresholdDist && dashWallSlowMult < 1f)
            {
                ApplyDashWallSlow(sapi, player,
                    dashWallSlowMult, dashWallSlowDurationSec);
                // Wall hit visual feedback
                int wallColor = ParseDashColor(colorStr);
                ParticleUtils.SpawnShockwave(sapi,
                    player.Pos.XYZ.AddCopy(0, 0.1, 0), 1.5f, wallColor, 8, 0.3f);
                return;
            }

            // Leap at end: full distance (not wall hit)
            if (jumpFromDash > 0.5f)
            {
                // The jump needs a dash that was not blocked; a jumpForce of 0 or below is
                // rejected inside ApplyDashJump.
                ApplyDashJump(sapi, player, jumpForce, colorStr);
            }
        }

        private static void ApplyDashWallSlow(
            ICoreServerAPI sapi, EntityPlayer entity,
            float slowMult, float durationSec)
        {
            if (entity == null || slowMult >= 1f || durationSec <= 0f) return;

            // The modifier is slowMult minus 1, so 0.4 gives -0.6 on walkspeed, and it is set as
            // non-persistent.
            entity.Stats.Set("walkspeed", DashWallSlowStatCode, slowMult - 1f, persistent: false);

            // The key depends only on the entity, unlike the per-cast dash key, so repeated wall
            // hits on one player go to Coalesce under the same timer key.
            var timerKey = $"dash-wallslow-{entity.EntityId}";
            // A duration of 1.5 s becomes 1500 ms.
            var ms = (long)(durationSec * 1000f);
            QuestDeferred.Coalesce(timerKey, () =>
            {
                entity?.Stats?.Remove("walkspeed", DashWallSlowStatCode);
            }, (int)ms);
        }

        private static void ApplyDashJump(
            ICoreServerAPI sapi, EntityPlayer entity,
            float jumpForce, string colorStr)
        {
            if (entity == null || jumpForce <= 0f) return;

            // Vertical motion is raised to jumpForce but never lowered, so a player already rising
            // faster keeps that speed.
            entity.Pos.Motion.Y = Math.Max(entity.Pos.Motion.Y, jumpForce);

            int color = ParseDashColor(colorStr);
            ParticleUtils.SpawnAuraRing(sapi,
                entity.Pos.XYZ, 1.0f, color, 10, 0.25f);

            // The jump-phase packet sets only the vertical motion; the horizontal motion fields
            // are not assigned.
            var packet = new RuneAbilityCastEffectPacket
            {
                PlayerUID = entity.Player?.PlayerUID,
                AbilityId = "dash",
                AbilityType = "dash",
                Phase = "jump",
                MotionY = jumpForce,
                ParticleColor = colorStr
            };
            var ch = sapi.Network.GetChannel("vsquest:runeabilities");
            if (ch == null) return;
            ServerBroadcaster.BroadcastPacket(sapi, ch, packet);
        }

        /// <summary>
        /// Parses decimal r,g,b with an optional alpha that defaults to 255; for example,
        /// "255,128,0" gives opaque orange. Blank input, fewer than three parts or any non-integer
        /// part among the first three yields the default particle color.
        /// </summary>
        private static int ParseDashColor(string colorStr)
        {
            if (string.IsNullOrWhiteSpace(colorStr)) return VsQuest.Constants.Colors.DefaultParticle;
            var parts = colorStr.Split(',');
            if (parts.Length >= 3 &&
                int.TryParse(parts[0], out int r) &&
                int.TryParse(parts[1], out int g) &&
                int.TryParse(parts[2], out int b))
            {
                int a = parts.Length >= 4 && int.TryParse(parts[3], out int aVal) ? aVal : 255;
                return ColorUtil.ToRgba((byte)a, (byte)r, (byte)g, (byte)b);
            }
            return VsQuest.Constants.Colors.DefaultParticle;
        }
    }
}
