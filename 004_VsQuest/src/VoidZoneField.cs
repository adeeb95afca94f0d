/*
 * Runs a fixed, non-growing void field at a given position for a set lifetime, driven by a
 * self-unregistering game tick listener every 500 ms. Each tick damages and optionally pulls
 * non-NPC agents within the radius, then draws a ring of particles. Spawn returns nothing, so the
 * field ends only through its lifetime or the caster's death.
 */
using ArcanumLib.Common;
using ArcanumLib.Data;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>Atualiza um campo de vazio ao vivo e para quando a duração acaba.</summary>
    public static class VoidZoneField
    {
        public static void Spawn(ICoreServerAPI sapi, EntityPlayer caster, Vec3d pos,
            float radius, float dps, float lifetimeSec, float pullStrength, int color, float particleIntensity)
        {
            if (sapi == null || pos == null) return;
            // A zero or negative radius or lifetime creates no listener at all.
            if (radius <= 0f || lifetimeSec <= 0f) return;

            long startMs = sapi.World.ElapsedMilliseconds;
            long lifetimeMs = (long)(lifetimeSec * 1000f);
            const int tickMs = 500;

            long tickId = 0;
            tickId = sapi.Event.RegisterGameTickListener(dt =>
            {
                long now = sapi.World.ElapsedMilliseconds;
                // A null caster is allowed; the field then ends only when its lifetime has
                // elapsed.
                if (now - startMs >= lifetimeMs || (caster != null && !caster.Alive))
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    return;
                }
                // dt is the listener's elapsed seconds, so dps 4 deals about 2 per agent on each
                // 500 ms tick; a zero or negative dps skips the hit.
                float tickDamage = dps * dt;
                foreach (var e in sapi.World.GetEntitiesAround(pos, radius, radius))
                {
                    if (e == caster) continue;
                    if (e is EntityAgent agent && agent.Alive)
                    {
                        if (AbilityConditionHelper.IsNpc(agent)) continue;
                        float d = (float)agent.Pos.DistanceTo(pos);
                        if (d > radius) continue;
                        if (tickDamage > 0f) AbilityDamage.Hit(agent, DamageHelper.CreatePlayer(caster, EnumDamageType.PiercingAttack, true), tickDamage);
                        if (pullStrength != 0f)
                        {
                            // A horizontal vector toward the fixed centre scaled by pullStrength;
                            // a negative strength pushes outward, and agents almost at the centre
                            // are skipped.
                            Vec3d dir = pos - agent.Pos.XYZ;
                            dir.Y = 0;
                            if (dir.Length() > 0.01)
                            {
                                dir.Normalize();
                                agent.SetAndMarkDirty("kbdirX", dir.X * pullStrength);
                                agent.SetAndMarkDirty("kbdirY", 0.0);
                                agent.SetAndMarkDirty("kbdirZ", dir.Z * pullStrength);
                                agent.SetAndMarkDirty("onHurt", 0.01f);
                                agent.SetAndMarkDirty("onHurtCounter", agent.WatchedAttributes.GetInt("onHurtCounter") + 1);
                            }
                        }
                    }
                }
                // A zero or negative particle intensity turns the ring off entirely.
                if (particleIntensity > 0f)
                    ParticleUtils.SpawnAuraRing(sapi, pos.AddCopy(0, 0.1, 0), radius, color, RuneParticles.Field(tickMs, particleIntensity), 0.4f);
            }, tickMs);
        }
    }
}
