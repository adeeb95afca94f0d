/*
 * Runs a server-side guided missile ability. Apply reads its tuning args, captures the caster's
 * current ChannelState token and launches one to five missiles fanned out by yaw. Each Launch
 * registers its own 50 ms tick listener that turns the missile toward the crosshair while that
 * token is still held, or toward the nearest enemy ahead once it is not, then moves it in
 * sub-steps and explodes on a block, an enemy or the end of its lifetime. All missiles of one cast
 * share a one-element counter, and the one that brings it to zero calls ChannelState.Stop if the
 * token is still held.
 */
using ArcanumLib.Common;
using ArcanumLib.Particles;
using System;
using System.Text.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Fires a crystalline missile that steers toward the crosshair while the ability is
    /// held (lingering homing once released) and detonates on contact or end of life.
    /// Multiple shots fan out across the spread.
    /// </summary>
    public class GuidedMissileEffect : ActiveAbilityEffectBase
    {
        /// <summary>
        /// Interval of each missile's tick listener; the actual dt passed in can differ and is
        /// capped at 0.15 s per tick.
        /// </summary>
        private const int TickMs = 50;

        public override string Type { get { return "GuidedMissile"; } }

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            var player = ctx?.Source as EntityPlayer;
            // Without a player source or a server API the cast does nothing: no missiles and no
            // sound.
            if (player == null || ctx.Sapi == null) return;
            ICoreServerAPI sapi = ctx.Sapi;

            float speed = GetParam(ctx, effect, "speed", 14f);
            float turnDeg = GetParam(ctx, effect, "turnRateDeg", 220f);
            float homingTurnDeg = GetParam(ctx, effect, "homingTurnRateDeg", 140f);
            float lifetimeSec = GetParam(ctx, effect, "lifetimeSec", 6f);
            float steerRange = GetParam(ctx, effect, "steerRange", 48f);
            float homingRange = GetParam(ctx, effect, "homingRange", 9f);
            float damage = GetParam(ctx, effect, "damage", 6f);
            // The float argument is truncated, so 2.9 gives tier 2.
            int damageTier = (int)GetParam(ctx, effect, "damageTier", 0f);
            float radius = GetParam(ctx, effect, "radius", 2.5f);
            float knockback = GetParam(ctx, effect, "knockback", 0.35f);
            // An empty arg or a parsed value of -1 falls back to the built-in RGBA default; the
            // trail color below follows the same rule.
            int color = ParseColor(effect?.GetArg<string>("particleColor", "")) is int pc && pc != -1
                ? pc : ColorUtil.ToRgba(255, 152, 82, 222);
            int trailColor = ParseColor(effect?.GetArg<string>("trailColor", "")) is int tc && tc != -1
                ? tc : ColorUtil.ToRgba(200, 140, 66, 98);
            string sound = effect?.GetArg<string>("sound", "");
            string hitSound = effect?.GetArg<string>("hitSound", "");

            // Captured once per cast. ChannelState.Start increments the token, so a later channel
            // makes IsHeld false for this token and these missiles switch to homing.
            long token = ChannelState.Current(player);
            // Rounded, then clamped to 1..5; for example 2.6 gives 3 and 9 gives 5.
            int count = Math.Clamp((int)Math.Round(GetParam(ctx, effect, "count", 1f)), 1, 5);
            float spreadDeg = GetParam(ctx, effect, "spreadDeg", 14f);
            // A one-element array lets every missile's tick closure decrement the same counter.
            var alive = new int[] { count };

            // Facing is sampled only at cast time to aim the launch; later steering re-reads the
            // view each tick in CrosshairPoint.
            Vec3d facing = player.Pos.GetViewVector().ToVec3d().Normalize();
            for (int i = 0; i < count; i++)
            {
                // Center shot first, then alternate outward across the spread.
                double a = ((i + 1) / 2) * (i % 2 == 1 ? 1 : -1) * spreadDeg * Math.PI / 180.0;
                // With spreadDeg 14, i = 0..4 gives offsets of 0, +14, −14, +28 and −28 degrees.
                Vec3d dir = RotateYaw(facing, a);
                // Each missile starts 1.2 blocks from the eye along its own fanned direction.
                Launch(sapi, player, token, Eye(player).Add(dir.Clone().Mul(1.2)), dir, alive,
                    speed, turnDeg, homingTurnDeg, lifetimeSec, steerRange, homingRange,
                    damage, damageTier, radius, knockback, color, trailColor, hitSound);
            }

            // The launch sound plays once per cast, not once per missile.
            if (!string.IsNullOrWhiteSpace(sound))
            {
                BossEffectPlayer.PlaySound(sapi, player, sound, 48f, 0.35f);
            }
        }

        /// <summary>Rotates a horizontal vector around the Y axis by the given angle (radians).</summary>
        private static Vec3d RotateYaw(Vec3d v, double a)
        {
            double c = Math.Cos(a), s = Math.Sin(a);
            // Standard rotation in the XZ plane with Y kept, then renormalized; a straight-up or
            // straight-down facing has X and Z at zero, so every shot gets the same direction.
            return new Vec3d(v.X * c - v.Z * s, v.Y, v.X * s + v.Z * c).Normalize();
        }

        /// <summary>Simulates one missile; the channel ends when every shot of the burst is spent.</summary>
        private void Launch(ICoreServerAPI sapi, EntityPlayer player, long token, Vec3d pos, Vec3d dir,
            int[] alive, float speed, float turnDeg, float homingTurnDeg, float lifetimeSec,
            float steerRange, float homingRange, float damage, int damageTier, float radius,
            float knockback, int core, int trail, string hitSound)
        {
            // Absolute deadline in world milliseconds; the default 6 s gives launch time plus
            // 6000.
            long endMs = sapi.World.ElapsedMilliseconds + (long)(lifetimeSec * 1000f);
            // Declared before registration so the closure can unregister its own listener through
            // id.
            long id = 0;
            id = sapi.Event.RegisterGameTickListener(dtSec =>
            {
                // Cap dt so a hitch cannot teleport the missile.
                float dt = Math.Min(dtSec, 0.15f);

                // Steer toward the crosshair while the channel is held; if held and looking at
                // open air, head for a distant point along that line. Released, the missile
                // locks gently onto the nearest enemy instead.
                bool held = player.Alive && ChannelState.IsHeld(player, token);
                // Held uses the crosshair within steerRange, released uses homing within
                // homingRange; a null homing result leaves dir unchanged.
                Vec3d target = held ? CrosshairPoint(sapi, player, steerRange)
                                    : HomingTarget(sapi, player, pos, dir, homingRange);
                if (target != null)
                {
                    // The turn budget scales with dt: 220°/s over 0.05 s allows 11° this tick, and
                    // the released rate of 140°/s allows 7°.
                    dir = Turn(dir, target.SubCopy(pos).Normalize(), (held ? turnDeg : homingTurnDeg) * dt);
                }

                // Step along the flight path in sub-steps so a small enemy cannot be skipped
                // between ticks.
                double step = speed * dt;
                // Sub-steps are at most 0.4 blocks: speed 14 at dt 0.05 moves 0.7, so 2 steps of
                // 0.35; at the 0.15 cap it moves 2.1, so 6 steps.
                int substeps = Math.Max(1, (int)Math.Ceiling(step / 0.4));
                for (int s = 0; s < substeps; s++)
                {
                    pos.Add(dir.X * step / substeps, dir.Y * step / substeps, dir.Z * step / substeps);
                    // Collision is checked after every sub-step, so the explosion happens at the
                    // first point found inside a block or a padded enemy box.
                    if (HitsBlock(sapi, pos) || HitsEnemy(sapi, player, pos))
                    {
                        Explode(sapi, player, pos, damage, damageTier, radius, knockback, core, trail, hitSound);
                        // Only the last missile spent releases the channel.
                        if (--alive[0] <= 0 && ChannelState.IsHeld(player, token)) ChannelState.Stop(player);
                        // Unregistering and returning immediately stops further sub-steps, the
                        // trail and the lifetime check for this missile.
                        sapi.Event.UnregisterGameTickListener(id);
                        return;
                    }
                }
                // The trail is drawn once per tick at the final position, slightly denser and
                // larger while steering.
                Trail(sapi, pos, dir, core, trail, held);

                // Before the deadline the tick ends here; after it, the missile detonates in place
                // with the same counter and channel handling as an impact.
                if (sapi.World.ElapsedMilliseconds < endMs) return;
                Explode(sapi, player, pos, damage, damageTier, radius, knockback, core, trail, hitSound);
                if (--alive[0] <= 0 && ChannelState.IsHeld(player, token)) ChannelState.Stop(player);
                sapi.Event.UnregisterGameTickListener(id);
            }, TickMs);
        }

        private static Vec3d Eye(EntityPlayer p)
        {
            // Feet position raised by the entity's local eye height.
            return p.Pos.XYZ.Add(0, p.LocalEyePos.Y, 0);
        }

        /// <summary>Where the player is aiming: the struck entity/block, or a far point along view.</summary>
        private static Vec3d CrosshairPoint(ICoreServerAPI sapi, EntityPlayer player, float range)
        {
            Vec3d from = Eye(player);
            Vec3d to = from.AddCopy(player.Pos.GetViewVector().ToVec3d().Mul(range));
            BlockSelection blockSel = null;
            EntitySelection entitySel = null;
            // The filter skips the caster and any non-agent, so the ray can stop on another agent
            // or a block.
            sapi.World.RayTraceForSelection(from, to, ref blockSel, ref entitySel,
                null, e => e.EntityId != player.EntityId && e is EntityAgent);
            if (entitySel?.Entity != null)
            {
                Entity e = entitySel.Entity;
                // Aims at half the selection box height above the entity's position rather than at
                // its feet.
                return e.Pos.XYZ.Add(0, e.SelectionBox.Y2 / 2f, 0);
            }
            if (blockSel != null)
                return blockSel.Position.ToVec3d().Add(blockSel.HitPosition);
            // Open air returns the far end of the ray, steerRange blocks along the view.
            return to;
        }

        /// <summary>Nearest living enemy roughly ahead of the missile, or null.</summary>
        private Vec3d HomingTarget(ICoreServerAPI sapi, EntityPlayer player, Vec3d pos, Vec3d dir, float range)
        {
            Vec3d best = null;
            double bestDist = double.MaxValue;
            // The area query uses equal horizontal and vertical extents, so the exact distance is
            // checked again below.
            foreach (Entity e in sapi.World.GetEntitiesAround(pos, range, range))
            {
                if (!IsEnemy(player, e)) continue;
                Vec3d c = e.Pos.XYZ.Add(0, e.SelectionBox.Y2 / 2f, 0);
                Vec3d to = c.SubCopy(pos);
                double dist = to.Length();
                // Ignore targets well off the flight line: they would spin the missile.
                if (dist < 0.01 || dist > range || to.Dot(dir) / dist < 0.35) continue;
                if (dist < bestDist) { bestDist = dist; best = c; }
            }
            return best;
        }

        /// <summary>
        /// An enemy here is any living agent other than the caster that IsNpc does not exclude,
        /// which includes other players.
        /// </summary>
        private bool IsEnemy(EntityPlayer player, Entity e)
        {
            var agent = e as EntityAgent;
            return agent != null
                && agent.Alive
                && agent.EntityId != player.EntityId
                && !IsNpc(agent);
        }

        /// <summary>Rotates dir toward want by at most maxDeg degrees.</summary>
        private static Vec3d Turn(Vec3d dir, Vec3d want, float maxDeg)
        {
            // The clamp keeps Acos defined when rounding pushes the dot product slightly past ±1.
            double cos = Math.Clamp(dir.Dot(want), -1, 1);
            double angle = Math.Acos(cos);
            double maxRad = maxDeg * Math.PI / 180.0;
            // Within budget the missile snaps straight onto the wanted direction.
            if (angle <= maxRad || angle < 0.0001) return want.Clone();
            // Linear blend by the budget fraction, then normalize; for example a 30° gap with an
            // 11° budget gives t ≈ 0.37.
            double t = maxRad / angle;
            return new Vec3d(dir.X + (want.X - dir.X) * t, dir.Y + (want.Y - dir.Y) * t,
                dir.Z + (want.Z - dir.Z) * t).Normalize();
        }

        private static bool HitsBlock(ICoreServerAPI sapi, Vec3d p)
        {
            // Floor rather than a cast, so −0.5 maps to block −1, not 0.
            BlockPos bp = new BlockPos((int)Math.Floor(p.X), (int)Math.Floor(p.Y), (int)Math.Floor(p.Z));
            Block b = sapi.World.BlockAccessor.GetBlock(bp, BlockLayersAccess.MostSolid);
            Cuboidf[] boxes = b?.GetCollisionBoxes(sapi.World.BlockAccessor, bp);
            // A missing block or missing collision boxes counts as open air.
            if (boxes == null) return false;
            // Collision boxes are in block-local space, so the point is converted to its 0..1
            // offset inside the block.
            float lx = (float)(p.X - bp.X), ly = (float)(p.Y - bp.Y), lz = (float)(p.Z - bp.Z);
            foreach (Cuboidf box in boxes)
                if (box != null && box.Contains(lx, ly, lz)) return true;
            return false;
        }

        private bool HitsEnemy(ICoreServerAPI sapi, EntityPlayer player, Vec3d p)
        {
            // Checks nearby enemies against their selection box in world space, grown by 0.2 on
            // every side so near misses still count.
            foreach (Entity e in sapi.World.GetEntitiesAround(p, 2.5f, 3f))
            {
                if (!IsEnemy(player, e)) continue;
                Cuboidf b = e.SelectionBox;
                const double pad = 0.2;
                if (p.X >= e.Pos.X + b.X1 - pad && p.X <= e.Pos.X + b.X2 + pad
                    && p.Y >= e.Pos.Y + b.Y1 - pad && p.Y <= e.Pos.Y + b.Y2 + pad
                    && p.Z >= e.Pos.Z + b.Z1 - pad && p.Z <= e.Pos.Z + b.Z2 + pad)
                    return true;
            }
            return false;
        }

        private void Explode(ICoreServerAPI sapi, EntityPlayer player, Vec3d at, float damage,
            int damageTier, float radius, float knockback, int core, int trail, string hitSound)
        {
            // Candidates are gathered within radius + 1, then kept only if their body center lies
            // within radius + 0.5.
            foreach (Entity e in sapi.World.GetEntitiesAround(at, radius + 1f, radius + 1f))
            {
                if (!IsEnemy(player, e)) continue;
                Vec3d c = e.Pos.XYZ.Add(0, e.SelectionBox.Y2 / 2f, 0);
                double d = c.DistanceTo(at);
                if (d > radius + 0.5) continue;
                // Half damage at the rim, full at the core.
                float falloff = (float)(1.0 - 0.5 * Math.Clamp(d / radius, 0, 1));
                AbilityDamage.Hit((EntityAgent)e, DamageHelper.CreatePlayer(player,
                    EnumDamageType.PiercingAttack, damageTier, true), damage * falloff);

                // Push outward and slightly up, so knockback visibly takes hold.
                Vec3d push = c.SubCopy(at);
                // The Y component of at least 0.3 gives even a target below the blast some upward
                // lift.
                push.Y = Math.Max(push.Y, 0.3);
                if (push.Length() > 0.01)
                    e.Pos.Motion.Add(push.Normalize().Mul(knockback * falloff));
            }

            // Bright crystalline core burst.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(26, 34)
                .Color(core)
                .Position(at.AddCopy(-0.3, -0.3, -0.3), at.AddCopy(0.3, 0.3, 0.3))
                .Velocity(new Vec3f(-3.5f, -2.5f, -3.5f), new Vec3f(3.5f, 3.5f, 3.5f))
                .Life(0.5f)
                .Gravity(0f)
                .Size(0.45f, 0.15f)
                .Quad()
                .Build());

            // Wider secondary shimmer.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(18, 24)
                .Color(trail)
                .Position(at.AddCopy(-radius * 0.5, -0.4, -radius * 0.5),
                          at.AddCopy(radius * 0.5, 0.6, radius * 0.5))
                .Velocity(new Vec3f(-0.6f, 0.2f, -0.6f), new Vec3f(0.6f, 1f, 0.6f))
                .Life(1.1f)
                .Gravity(-0.05f)
                .Size(0.7f, 0.3f)
                .Quad()
                .Build());

            // Without a hitSound arg the explosion is silent.
            if (!string.IsNullOrWhiteSpace(hitSound))
                sapi.World.PlaySoundAt(new AssetLocation(hitSound), at.X, at.Y, at.Z, null, true, 32f, 1f);
        }

        /// <summary>
        /// Two bursts per tick: a tight core at the missile and a longer-lived, slightly rising
        /// wisp behind it.
        /// </summary>
        private static void Trail(ICoreServerAPI sapi, Vec3d pos, Vec3d dir, int core, int trail, bool steering)
        {
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(steering ? 4 : 3, steering ? 5 : 4)
                .Color(core)
                .Position(pos.AddCopy(-0.08, -0.08, -0.08), pos.AddCopy(0.08, 0.08, 0.08))
                .Velocity(new Vec3f(-0.15f, -0.15f, -0.15f), new Vec3f(0.15f, 0.15f, 0.15f))
                .Life(0.12f)
                .Gravity(0f)
                .Size(steering ? 0.5f : 0.42f, 0.3f)
                .Quad()
                .Build());

            // The tail point sits 0.4 blocks back along the flight direction.
            Vec3d tail = pos.SubCopy(dir.X * 0.4, dir.Y * 0.4, dir.Z * 0.4);
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(5, 7)
                .Color(trail)
                .Position(tail.AddCopy(-0.12, -0.12, -0.12), tail.AddCopy(0.12, 0.12, 0.12))
                .Velocity(new Vec3f(-0.25f, -0.1f, -0.25f), new Vec3f(0.25f, 0.25f, 0.25f))
                .Life(0.55f)
                .Gravity(-0.02f)
                .Size(0.32f, 0.08f)
                .Quad()
                .Build());
        }
    }
}
