/*
 * Fires one to seven void projectiles from a player, each moved by its own 50 ms server tick
 * listener that steers it, tests the block ahead, advances it, draws a trail and checks for nearby
 * agents. Apply reads and clamps the parameters, fans the directions out horizontally around the
 * look vector and calls LaunchProjectile once per projectile. Lifetime expiry, a solid block
 * ahead, or touching an agent once the pierce budget is spent each call Detonate. Detonate draws
 * the blast, deals falloff damage with horizontal knockback and may leave a zone or teleport the
 * caster. A one-element bool array shared by all projectiles of one cast limits that teleport to
 * once per cast.
 */
#nullable enable

using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest;

/// <summary>
/// Launches a moving void projectile from the player's crosshair toward the look direction.
/// Config parameters:
///   "projectileSpeed" — blocks per tick (default 0.8).
///   "explosionRadius" — AOE damage radius on impact (default 5).
///   "damage"          — base AOE damage (default 8).
///   "lifetimeSec"     — max flight time before detonation (default 3).
///   "particleIntensity" — multiplier for void particle count along trail (default 1).
///   "particleColor"   — optional #AARRGGBB color overriding the default void purple.
/// The projectile detonates on first solid-block collision or after lifetime expires.
/// </summary>
public class VoidBarrageEffect : ActiveAbilityEffectBase
{
    public override string Type => "VoidBarrage";

    public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
    {
        // Nothing happens unless a player cast it on a side that has a server API.
        if (ctx?.Source is not EntityPlayer player)
            return;

        var sapi = ctx.Sapi;
        if (sapi == null)
            return;

        // Speed multiplies the direction vector each tick, so the distance per tick also depends
        // on the length of dir, which is never normalized.
        float projectileSpeed = Math.Max(0.05f, GetParam(ctx, effect, "projectileSpeed", 0.8f));
        float explosionRadius = Math.Max(0.5f, GetParam(ctx, effect, "explosionRadius", 5.0f));
        float damage          = GetParam(ctx, effect, "damage", 8.0f);
        // Lifetime is not clamped: a zero or negative value satisfies the elapsed check on the
        // first tick, so the projectile detonates at its start position.
        float lifetimeSec     = GetParam(ctx, effect, "lifetimeSec", 3.0f);
        float pi              = GetParam(ctx, effect, "particleIntensity", 1.0f);
        // The value is truncated before clamping, so 2.9 gives 2 projectiles and 12 gives 7.
        int projectileCount  = Math.Clamp((int)GetParam(ctx, effect, "projectileCount", 1f), 1, 7);
        float projectileSpread = Math.Max(0f, GetParam(ctx, effect, "projectileSpread", 0f));
        float knockbackStrength = Math.Max(0f, GetParam(ctx, effect, "knockbackStrength", 0.3f));
        float knockbackY = Math.Max(0f, GetParam(ctx, effect, "knockbackY", 0.2f));
        // Homing strength is the fraction of the gap between the current and desired direction
        // that is closed each tick.
        float homingStrength = Math.Clamp(GetParam(ctx, effect, "homingStrength", 0f), 0f, 1f);
        float homingRadius   = Math.Max(1f, GetParam(ctx, effect, "homingRadius", 8f));
        int pierceCount      = Math.Max(0, (int)GetParam(ctx, effect, "pierceCount", 0f));
        // Boolean options arrive as numbers; anything above 0.5 counts as on.
        bool leaveZoneOnExplode = GetParam(ctx, effect, "leaveZoneOnExplode", 0f) > 0.5f;
        float miniZoneRadius = Math.Max(0.5f, GetParam(ctx, effect, "miniZoneRadius", 2.5f));
        float miniZoneDps = GetParam(ctx, effect, "miniZoneDps", 4f);
        float miniZoneDurationSec = Math.Max(0.5f, GetParam(ctx, effect, "miniZoneDurationSec", 3f));
        float miniZonePullStrength = GetParam(ctx, effect, "miniZonePullStrength", 0f);
        bool teleportToImpact = GetParam(ctx, effect, "teleportToImpact", 0f) > 0.5f;

        // shared by all projectiles of this cast so the caster teleports at most once
        var blinkUsed = new bool[] { false };
        var viewVec = player.Pos.GetViewVector();
        // The start point is 0.8 blocks ahead in the horizontal look direction and one block above
        // the feet; pitch does not move it.
        var startPos = player.Pos.XYZ.AddCopy(viewVec.X * 0.8, 1.0, viewVec.Z * 0.8);
        // A color on the context wins over the effect argument; ParseColor returning -1 selects
        // the default void color.
        int color = ParseColor(ctx.ParticleColor ?? effect?.GetArg("particleColor", ""));
        if (color == -1) color = VsQuest.Constants.Colors.DefaultVoidBarrage;

        ParticleUtils.SpawnAuraSphere(
            sapi, startPos, 1.5f, color, RuneParticles.Count(20, pi), 0.35f);

        string? muzzleSound = effect?.GetArg("sound", "");
        if (!string.IsNullOrWhiteSpace(muzzleSound))
            sapi.World.PlaySoundAt(
                new AssetLocation(muzzleSound), player,
                null, 1.2f, 48, 0.35f);

        // An empty argument is not null, so this ?? rarely applies; Detonate repeats the fallback
        // for blank strings.
        string explosionSound = effect?.GetArg("explosionSound", "")
            ?? "sounds/effect/mediumexplosion";

        // (flatX, flatZ) is the horizontal view vector turned by 90 degrees, the side axis used to
        // fan projectiles out.
        double flatX = -viewVec.Z;
        double flatZ = viewVec.X;
        // Half the total spread, in radians. For a spread of 30 degrees this is about 0.2618.
        float totalSpread = projectileCount <= 1 ? 0f : projectileSpread * ((float)Math.PI / 180f) * 0.5f;
        for (int i = 0; i < projectileCount; i++)
        {
            // Angles are spaced evenly from -totalSpread to +totalSpread. With 3 projectiles and a
            // 30 degree spread they are -0.2618, 0 and +0.2618 radians.
            float angle = projectileCount <= 1 ? 0f : -totalSpread + (i * (2f * totalSpread / (projectileCount - 1)));
            double cosA = Math.Cos(angle);
            double sinA = Math.Sin(angle);
            // Rotating within the plane of the view vector and its perpendicular keeps the
            // horizontal length of the direction unchanged.
            double dirX = viewVec.X * cosA + flatX * sinA;
            double dirZ = viewVec.Z * cosA + flatZ * sinA;
            // The vertical part never drops below -0.2, so a shot aimed straight down becomes a
            // short, slowly sinking vector.
            var dir = new Vec3d(dirX, Math.Max(viewVec.Y, -0.2), dirZ);
            LaunchProjectile(sapi, player, startPos, dir,
                projectileSpeed, explosionRadius, damage, lifetimeSec, color, pi,
                knockbackStrength, knockbackY, explosionSound, homingStrength,
                homingRadius, pierceCount, leaveZoneOnExplode, miniZoneRadius,
                miniZoneDps, miniZoneDurationSec, miniZonePullStrength,
                teleportToImpact, blinkUsed);
        }
    }

    private static void LaunchProjectile(
        ICoreServerAPI sapi,
        EntityPlayer player,
        Vec3d startPos,
        Vec3d dir,
        float projectileSpeed,
        float explosionRadius,
        float damage,
        float lifetimeSec,
        int color,
        float pi,
        float knockbackStrength,
        float knockbackY,
        string explosionSound,
        float homingStrength,
        float homingRadius,
        int pierceCount,
        bool leaveZoneOnExplode,
        float miniZoneRadius,
        float miniZoneDps,
        float miniZoneDurationSec,
        float miniZonePullStrength,
        bool teleportToImpact,
        bool[] blinkUsed)
    {
        // Position and direction live in locals captured by this projectile's own closure, which
        // updates them on every tick.
        double posX = startPos.X;
        double posY = startPos.Y;
        double posZ = startPos.Z;
        double dirX = dir.X;
        double dirY = dir.Y;
        double dirZ = dir.Z;

        // Lifetime is measured in world milliseconds since launch, not in ticks.
        long startMs = sapi.World.ElapsedMilliseconds;
        long lifetimeMs = (long)(lifetimeSec * 1000f);
        bool detonated = false;

        int pierceLeft = pierceCount;
        // IDs of agents already pierced; they are skipped afterwards, so an agent that stays
        // within reach is neither hit again nor detonated on.
        var pierced = new HashSet<long>();
        // The closure reads tickId to unregister itself, which works because the listener first
        // runs only after the ID has been assigned.
        long tickId = 0L;
        tickId = sapi.Event.RegisterGameTickListener((float dt) =>
        {
            // If the caster dies, the projectile simply stops and no explosion happens.
            if (detonated || !player.Alive)
            {
                sapi.Event.UnregisterGameTickListener(tickId);
                return;
            }

            long elapsed = sapi.World.ElapsedMilliseconds - startMs;
            if (elapsed >= lifetimeMs)
            {
                Detonate(sapi, player, new Vec3d(posX, posY, posZ), explosionRadius, damage, color, pi,
                    knockbackStrength, knockbackY, explosionSound, leaveZoneOnExplode,
                    miniZoneRadius, miniZoneDps, miniZoneDurationSec, miniZonePullStrength,
                    teleportToImpact, blinkUsed);
                detonated = true;
                sapi.Event.UnregisterGameTickListener(tickId);
                return;
            }

            // homing: steer dir toward the nearest living entity within range
            if (homingStrength > 0f)
            {
                Entity? target = null;
                double best = double.MaxValue;
                var here = new Vec3d(posX, posY, posZ);
                foreach (var ent in sapi.World.GetEntitiesAround(here, homingRadius, homingRadius, null))
                {
                    if (ent == player) continue;
                    if (ent is not EntityAgent agent || !agent.Alive) continue;
                    // The target search skips the caster, dead or non-agent entities, and anything
                    // IsNpc flags.
                    if (AbilityConditionHelper.IsNpc(agent)) continue;
                    double d = agent.Pos.DistanceTo(here);
                    if (d < best) { best = d; target = agent; }
                }
                if (target != null)
                {
                    // aim at the entity's chest, not its foot
                    var tpos = target.Pos.XYZ.AddCopy(0, target.SelectionBox?.Height * 0.5 ?? 0.8, 0);
                    var want = tpos - here;
                    if (want.Length() > 0.01)
                    {
                        want.Normalize();
                        // The current speed is kept, then the direction is blended and scaled back
                        // to it. With strength 0.5, dir (1,0,0) and want (0,0,1): (0.5,0,0.5) has
                        // length 0.707 and becomes (0.707,0,0.707).
                        double spd = Math.Sqrt(dirX*dirX + dirY*dirY + dirZ*dirZ);
                        dirX += (want.X - dirX) * homingStrength;
                        dirY += (want.Y - dirY) * homingStrength;
                        dirZ += (want.Z - dirZ) * homingStrength;
                        double nm = Math.Sqrt(dirX*dirX + dirY*dirY + dirZ*dirZ);
                        if (nm > 0.0001)
                        {
                            dirX = dirX / nm * spd;
                            dirY = dirY / nm * spd;
                            dirZ = dirZ / nm * spd;
                        }
                    }
                }
            }

            double stepX = dirX * projectileSpeed;
            double stepY = dirY * projectileSpeed;
            double stepZ = dirZ * projectileSpeed;

            // check for wall collision before moving
            double nextX = posX + stepX;
            double nextY = posY + stepY;
            double nextZ = posZ + stepZ;
            // The block that holds the next position is looked up in the caster's dimension.
            var checkPos = new Vintagestory.API.MathTools.BlockPos((int)nextX, (int)nextY, (int)nextZ, player.Pos.Dimension);
            var block = sapi.World.BlockAccessor.GetBlock(checkPos);

            // A block counts as a wall only if it is not air and its top face is solid. The blast
            // is placed at the current position, so it stays outside that block.
            if (block != null && block.Id != 0 && block.SideSolid[Vintagestory.API.MathTools.BlockFacing.UP.Index])
            {
                Detonate(sapi, player, new Vec3d(posX, posY, posZ), explosionRadius, damage, color, pi,
                    knockbackStrength, knockbackY, explosionSound, leaveZoneOnExplode,
                    miniZoneRadius, miniZoneDps, miniZoneDurationSec, miniZonePullStrength,
                    teleportToImpact, blinkUsed);
                detonated = true;
                sapi.Event.UnregisterGameTickListener(tickId);
                return;
            }

            // The projectile moves only after the block check passes.
            posX = nextX;
            posY = nextY;
            posZ = nextZ;

            // spawn sparse void trail particles at current position
            ParticleUtils.SpawnAuraSphere(
                sapi,
                new Vec3d(posX, posY, posZ),
                0.6f,
                color,
                RuneParticles.Count(6, pi),
                0.2f);

            // a projectile clips whatever it passes through and detonates on contact
            foreach (var ent in sapi.World.GetEntitiesAround(
                         new Vec3d(posX, posY, posZ), 1.5f, 1.5f, null))
            {
                if (ent == player) continue;
                if (ent is not EntityAgent ea || !ea.Alive || pierced.Contains(ea.EntityId)) continue;
                // While pierces remain, each new agent takes 60 percent damage and is recorded,
                // and the projectile keeps going without exploding.
                if (pierceLeft > 0)
                {
                    pierceLeft--;
                    pierced.Add(ea.EntityId);
                    AbilityDamage.Hit(ea, DamageHelper.CreatePlayer(
                        player, EnumDamageType.PiercingAttack, true), damage * 0.6f);
                    continue; // keep flying through
                }
                // The first agent met after the pierce budget is spent causes detonation; break
                // ends the scan so only one explosion happens.
                Detonate(sapi, player, new Vec3d(posX, posY, posZ), explosionRadius, damage, color, pi,
                    knockbackStrength, knockbackY, explosionSound, leaveZoneOnExplode,
                    miniZoneRadius, miniZoneDps, miniZoneDurationSec, miniZonePullStrength,
                    teleportToImpact, blinkUsed);
                detonated = true;
                sapi.Event.UnregisterGameTickListener(tickId);
                break;
            }
        }, 50, 0);
    }

    private static void Detonate(
        ICoreServerAPI sapi,
        EntityPlayer source,
        Vec3d pos,
        float radius,
        float damage,
        int color,
        float pi,
        float knockbackStrength,
        float knockbackY,
        string explosionSound,
        bool leaveZoneOnExplode = false,
        float miniZoneRadius = 0f,
        float miniZoneDps = 0f,
        float miniZoneDurationSec = 0f,
        float miniZonePullStrength = 0f,
        bool teleportToImpact = false,
        bool[]? blinkUsed = null)
    {
        // Every shadow and particle count scales with the intensity multiplier pi.
        RuneParticles.Shadow(
            sapi, pos, radius, RuneParticles.Count(32, pi, 0.4f), 0);

        // void shockwave visual
        ParticleUtils.SpawnShockwave(
            sapi, pos.AddCopy(0, 0.1, 0), radius, color, RuneParticles.Count(32, pi, 0.2f), 0.5f);
        ParticleUtils.SpawnAuraRing(
            sapi, pos.AddCopy(0, 0.1, 0), radius, color, RuneParticles.Count(32, pi, 0.2f), 0.4f);
        ParticleUtils.SpawnAuraSphere(
            sapi, pos, radius * 0.7f, color, RuneParticles.Count(32, pi, 0.2f), 0.4f);

        // A blank sound name falls back to the medium explosion sound.
        if (string.IsNullOrWhiteSpace(explosionSound))
            explosionSound = "sounds/effect/mediumexplosion";
        sapi.World.PlaySoundAt(
            new AssetLocation(explosionSound), pos.X, pos.Y, pos.Z, null, 1.5f, 56f, 0.35f);

        // damage nearby entities with falloff
        foreach (var ent in sapi.World.GetEntitiesAround(
                     pos, radius, radius, null))
        {
            if (ent == source)
                continue;
            if (ent is not EntityAgent ea || !ea.Alive)
                continue;
            if (AbilityConditionHelper.IsNpc(ea))
                continue;

            // Only agents within radius by straight-line distance are hit.
            float dist = (float)ea.Pos.DistanceTo(pos);
            if (dist > radius)
                continue;

            // Falloff goes from 1.0 at the center to 0.5 at the edge. With radius 5 at distance
            // 2.5 it is 0.75, so 8 damage becomes 6.
            float falloff = 1f - (dist / radius) * 0.5f;
            float finalDamage = damage * falloff;
            AbilityDamage.Hit(ea, DamageHelper.CreatePlayer(
                source, EnumDamageType.PiercingAttack, true), finalDamage);

            // knockback from explosion center
            var kbDir = ea.Pos.XYZ - pos;
            // Knockback is horizontal plus a fixed upward knockbackY; an agent standing almost
            // exactly at the center gets no push at all.
            kbDir.Y = 0;
            if (kbDir.Length() > 0.01)
            {
                kbDir.Normalize();
                ea.Pos.Motion.Add(
                    kbDir.X * knockbackStrength, knockbackY, kbDir.Z * knockbackStrength);
            }
        }

        // The lingering zone is spawned once for every detonation of every projectile, unlike the
        // teleport.
        if (leaveZoneOnExplode)
            VoidZoneField.Spawn(sapi, source, pos, miniZoneRadius, miniZoneDps, miniZoneDurationSec, miniZonePullStrength, color, pi);

        // The shared flag is set before teleporting, so later detonations from the same cast skip
        // it.
        if (teleportToImpact && blinkUsed != null && !blinkUsed[0])
        {
            blinkUsed[0] = true;
            TeleportToImpact(sapi, source, pos, color, pi);
        }
    }

    /// <summary>The player translocates to the detonation point. Origin and landing
    /// each get a shadow burst, so the void-blink visibly bridges two places.</summary>
    private static void TeleportToImpact(
        ICoreServerAPI sapi, EntityPlayer player, Vec3d pos, int color, float pi)
    {
        // A dead caster is not moved.
        if (!player.Alive) return;

        var origin = player.Pos.XYZ;
        RuneParticles.Shadow(
            sapi, origin.AddCopy(0, 1.0, 0), 2.0f, RuneParticles.Count(20, pi), 0);

        // land on the floor near the impact point: scan down from the blast position
        double floorY = pos.Y;
        var accessor = sapi.World.BlockAccessor;
        int dim = player.Pos.Dimension;
        // The scan checks up to nine cells downward from the blast, looking for a solid-topped
        // floor with two cells above it that are empty or lack a solid bottom face.
        for (int i = 0; i <= 8; i++)
        {
            var check = new BlockPos((int)pos.X, (int)(pos.Y - i), (int)pos.Z, dim);
            var floor = accessor.GetBlock(check);
            var oneUp = accessor.GetBlock(check.UpCopy(1));
            var twoUp = accessor.GetBlock(check.UpCopy(2));
            bool solidBelow = floor != null && floor.Id != 0
                && floor.SideSolid[BlockFacing.UP.Index];
            bool roomAbove = (oneUp == null || oneUp.Id == 0
                || !oneUp.SideSolid[BlockFacing.DOWN.Index])
                && (twoUp == null || twoUp.Id == 0
                    || !twoUp.SideSolid[BlockFacing.DOWN.Index]);
            if (solidBelow && roomAbove)
            {
                // The player lands on top of that floor block; if none is found, floorY stays at
                // the blast height.
                floorY = check.Y + 1;
                break;
            }
        }

        // X and Z come straight from the blast point, and the height is lifted 0.02 above the
        // floor.
        player.TeleportToDouble(pos.X, floorY + 0.02, pos.Z, null);

        var landing = new Vec3d(pos.X, floorY + 1.0, pos.Z);
        ParticleUtils.SpawnAuraSphere(
            sapi, landing, 2.0f, color, RuneParticles.Count(20, pi), 0.3f);
        sapi.World.PlaySoundAt(
            new AssetLocation("sounds/effect/translocate-active"),
            pos.X, floorY, pos.Z, null, 1f, 48f, 0.35f);
    }
}
