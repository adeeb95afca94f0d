/*
 * A projectile that explodes once, on the server, when it hits an entity or collides with terrain.
 * Both impact hooks turn a position into a world-space center and pass it to Explode. Explode
 * reads radius and damage from the weapon stack's attributes, plays a sound, spawns particles,
 * damages nearby agents other than itself and its shooter, flags struck players, then removes the
 * projectile. The shared hasExploded flag stops the two hooks from starting a second blast.
 */
using System;
using ArcanumLib.Common;
using ArcanumLib.Data;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest;

public class EntityAshBolt : EntityProjectile
{
    /// <summary>
    /// Set only inside Explode on the server, so client instances keep it false and return from
    /// Explode early instead.
    /// </summary>
    private bool hasExploded;

    protected override void ImpactOnEntity(Entity target)
    {
        base.ImpactOnEntity(target);
        if (!hasExploded)
        {
            // Y is shifted by the dimension times 32768 so the center lies in that dimension's
            // world-space band; dimension 1 at Y 100 gives 32868.
            var center = new Vec3d(target.Pos.X, target.Pos.Y + target.Pos.Dimension * 32768d, target.Pos.Z);
            Explode(center);
        }
    }

    protected override void IsColliding(EntityPos pos, double impactSpeed)
    {
        base.IsColliding(pos, impactSpeed);
        if (!hasExploded)
        {
            var center = new Vec3d(pos.X, pos.Y + pos.Dimension * 32768d, pos.Z);
            Explode(center);
        }
    }

    private void Explode(Vec3d center)
    {
        if (hasExploded) return;
        if (!Api.IsServer()) return;
        // The flag is set before the server-API check, so even the fallback path that only calls
        // Die counts as the one explosion.
        hasExploded = true;

        if (Api is not ICoreServerAPI sapi)
        {
            Die();
            return;
        }

        float explosionRadius = ItemAttributeUtils.GetAttributeFloat(
            WeaponStack, "explosionradius", 3.5f);
        float explosionDamage = ItemAttributeUtils.GetAttributeFloat(
            WeaponStack, "explosiondamage", 12f);

        // Keeps the search radius positive; an attribute value of 0 or below becomes 0.1.
        if (explosionRadius <= 0.1f) explosionRadius = 0.1f;

        // Sound + visual effects
        var explodeSound = AssetLocation.Create("effect/smallexplosion", "game")
            .WithPathPrefixOnce("sounds/");
        if (explodeSound != null)
        {
            // Random pitch in the range 0.75 up to 1.25.
            float pitch = (float)sapi.World.Rand.NextDouble() * 0.5f + 0.75f;
            sapi.World.PlaySoundAt(explodeSound, center.X, center.Y, center.Z, null, pitch, 24f, 1f);
        }

        SpawnExplosionParticles(sapi, center, explosionRadius);

        // AOE damage — find all entities in radius
        var targets = sapi.World.GetEntitiesAround(center, explosionRadius, explosionRadius,
            e => e is EntityAgent);

        for (int i = 0; i < targets.Length; i++)
        {
            if (targets[i] is not EntityAgent agent) continue;

            // Skip the bolt entity itself and the launcher
            if (agent.EntityId == EntityId) continue;
            // When FiredBy is null no launcher is skipped and every other agent in range can be
            // hit.
            if (FiredBy != null && agent.EntityId == FiredBy.EntityId) continue;

            var dmgSrc = FiredBy is EntityPlayer
                ? DamageHelper.CreatePlayer(this, FiredBy, DamageType, DamageTier, 0f, IgnoreInvFrames)
                : DamageHelper.Create(this, FiredBy, DamageType, DamageTier, 0f, IgnoreInvFrames);

            // Damage depends on the agent accepting it, but the player flags below are written for
            // every player in range either way.
            if (agent.ShouldReceiveDamage(dmgSrc, explosionDamage))
            {
                AbilityDamage.Hit(agent, dmgSrc, explosionDamage);
            }

            // Track explosion hits on players
            if (agent is EntityPlayer player)
            {
                player.SetAndMarkDirty("brinevan:ossuary:explosion-hit", true);
                // Stores the hit time in total in-game hours, or 0 when the world or calendar is
                // null.
                player.SetAndMarkDirty("brinevan:ossuary:explosion-hit-at", World?.Calendar?.TotalHours ?? 0.0);
            }
        }

        // Remove the bolt projectile after impact
        Die();
    }

    private void SpawnExplosionParticles(ICoreServerAPI sapi, Vec3d center, float radius)
    {
        if (sapi == null) return;

        // Explode already raises the radius to 0.1, so a radius of exactly 0.1 reaches here and is
        // drawn as a 1-block blast.
        if (radius <= 0.1f) radius = 1f;
        int themedColor = QuestParticleUtils.GetThemedColor(this);

        // Main burst — dark smoke cloud ascending outward
        int smokeCount = Math.Max(90, (int)(radius * 70f));
        int maxSmoke = Math.Max(smokeCount + 40, (int)(radius * 120f));

        var smokeBurst = new ParticleEffectBuilder()
            .Count(smokeCount, maxSmoke)
            .Color(Constants.Colors.SmokeDark)
            .Position(new Vec3d(), new Vec3d(radius, Math.Max(1.0, radius * 0.7), radius))
            .Velocity(new Vec3f(-0.80f, 0.05f, -0.80f), new Vec3f(0.80f, 0.45f, 0.80f))
            .Life(2.0f)
            .Gravity(-0.05f)
            .Size(0.75f, 0.55f)
            .Quad()
            .Build();

        // Replaces the builder's zero position; the spread is radius wide in X and Z, so shifting
        // by half the radius centers the cloud on the impact.
        smokeBurst.MinPos = center.AddCopy(-radius * 0.5, -0.15, -radius * 0.5);
        // Opacity falls linearly over each particle's life, so the smoke fades out rather than
        // vanishing.
        smokeBurst.OpacityEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -0.55f);
        sapi.World.SpawnParticles(smokeBurst);

        // Inner fire burst — faster, denser core of the explosion
        var fireBurst = new ParticleEffectBuilder()
            .Count(35, 55)
            .Color(themedColor)
            .Position(new Vec3d(), new Vec3d(Math.Max(0.6, radius * 0.5), 0.35, Math.Max(0.6, radius * 0.5)))
            .Velocity(new Vec3f(-0.30f, 0.25f, -0.30f), new Vec3f(0.30f, 0.90f, 0.30f))
            .Life(0.80f)
            .Gravity(0f)
            .Size(0.30f, 0.15f)
            .Quad()
            .Build();

        fireBurst.MinPos = center.AddCopy(-0.2, 0.15, -0.2);
        fireBurst.OpacityEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -0.7f);
        sapi.World.SpawnParticles(fireBurst);

        // Expanding shockwave ring — themed
        ParticleUtils.SpawnShockwave(sapi, center, radius * 1.3f, themedColor, 36, 0.5f);

        // Dark aura pulse at impact
        ParticleUtils.SpawnAuraRing(sapi, center, radius * 0.6f, Constants.Colors.SmokeDark, 22, 0.45f);

        // Rising embers/smoke wisps
        ParticleUtils.SpawnRising(sapi, center, radius * 0.5f, 2.5f, Constants.Colors.Fire, 18, 0.3f, 0.1f);
    }
}
