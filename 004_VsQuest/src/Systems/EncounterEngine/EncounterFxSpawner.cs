/*
 * Emits the particles for each visual phase of an encounter anchor: idle drift with an optional
 * orbiting spark, a summoning vortex that tightens as progress grows, a finishing burst with a
 * pillar, and a collapse that pulls particles inward. Each public method takes its shape, counts
 * and colours from an EncounterFxStateStyle. It centres on the block at pos, raised by baseYOffset
 * plus the style's yOffset. It returns early when the world, position or style is missing or the
 * style is disabled. The summon-complete and collapse effects also try a one-shot sound, which
 * plays only on the server.
 */
using System;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using VsQuest;

namespace VsQuest.Systems.EncounterEngine
{
    public static class EncounterFxSpawner
    {
        public static void SpawnAmbientState(IWorldAccessor world, BlockPos pos, float baseYOffset, EncounterFxStateStyle style, int tier = 1)
        {
            if (world == null || pos == null || style == null || !style.enabled) return;

            // Adding 0.5 centres the effect on the block; the spawn box reaches posRange either
            // side horizontally and posRangeY upward from y.
            double x = pos.X + 0.5;
            double y = pos.Y + baseYOffset + style.yOffset;
            double z = pos.Z + 0.5;

            // A colour that is unset or can't be parsed falls back to the ambient base constant.
            int color = style.ResolveColor(Constants.Colors.AmbientBase);

            world.SpawnParticles(new ParticleEffectBuilder()
                .Count(style.countMin, style.countMax)
                .Color(color)
                .Position(
                    new Vec3d(x - style.posRange, y, z - style.posRange),
                    new Vec3d(x + style.posRange, y + style.posRangeY, z + style.posRange))
                .Velocity(
                    new Vec3f(style.velMinXZ, style.velMinY, style.velMinXZ),
                    new Vec3f(style.velMaxXZ, style.velMaxY, style.velMaxXZ))
                .Life(style.life)
                .Gravity(style.gravity)
                .Size(style.sizeMin, style.sizeMax)
                .Build());

            // The orbit spark is one extra particle on top of the drift, and only when the style
            // turns it on.
            if (style.orbitEnabled)
            {
                SpawnOrbitSpark(world, x, y, z, style);
            }
        }

        public static void SpawnSummonVortex(IWorldAccessor world, BlockPos pos, float baseYOffset, EncounterFxStateStyle style, double progress, int tier = 1)
        {
            if (world == null || pos == null || style == null || !style.enabled) return;

            double cx = pos.X + 0.5;
            // Progress runs from 0 to 1 here, and the vortex centre rises by up to 1.5 blocks as
            // it grows.
            double cy = pos.Y + baseYOffset + style.yOffset + progress * 1.5;
            double cz = pos.Z + 0.5;

            var rand = world.Rand;
            // The ring radius shrinks to 15% and the particle size to half at full progress;
            // vortexRadius 6 at progress 0.5 gives 6 * (1 - 0.425) = 3.45.
            float radius = (float)(style.vortexRadius * (1.0 - progress * 0.85));
            float size = (float)(style.vortexSize * (1.0 - progress * 0.5));

            // The count rises linearly from min to max with progress; with the defaults 3 and 9,
            // progress 0.5 gives 3 + (int)3 = 6 particles. Inward speed grows by twice the upward
            // speed at full progress.
            int count = style.vortexCountMin + (int)(progress * (style.vortexCountMax - style.vortexCountMin));
            float inwardSpeed = style.vortexInwardSpeed + (float)progress * (style.vortexUpwardSpeed * 2f);

            int color = style.ResolveColor(Constants.Colors.SummonTierDefault);
            float upSpeed = style.vortexUpwardSpeed;

            // The ring's angle moves forward one radian every 600 ms of world time, so each call
            // places the particles at a turned position.
            double rotationBase = world.ElapsedMilliseconds / 600.0;

            for (int i = 0; i < count; i++)
            {
                // Particles are spread evenly around the ring; Math.Max keeps the divisor at least
                // 1.
                double angle = rotationBase + i * Math.PI * 2 / Math.Max(1, count);
                double px = cx + Math.Cos(angle) * radius;
                double pz = cz + Math.Sin(angle) * radius;
                double py = cy + (rand.NextDouble() - 0.5) * 1.5 * (1.0 - progress);

                // Velocity points from each particle toward the centre and scales with the
                // distance, so outer particles move inward faster; vertical speed pulls toward cy
                // and adds a steady lift.
                float vx = (float)((cx - px) * inwardSpeed);
                float vz = (float)((cz - pz) * inwardSpeed);
                float vy = (float)((cy - py) * inwardSpeed * 0.3 + upSpeed);

                world.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 2)
                    .Color(color)
                    .Position(new Vec3d(px, py, pz), new Vec3d(px + 0.05, py + 0.05, pz + 0.05))
                    .Velocity(new Vec3f(vx, vy, vz), new Vec3f(vx * 1.1f, vy + 0.03f, vz * 1.1f))
                    .Life(1.5f + (float)progress * 0.5f)
                    .Gravity(0f)
                    .Size(size * 0.7f, size)
                    .Quad()
                    .Build());
            }
        }

        public static void SpawnSummonComplete(IWorldAccessor world, BlockPos pos, float baseYOffset, EncounterFxStateStyle style, int tier = 1)
        {
            if (world == null || pos == null || style == null || !style.enabled) return;

            Vec3d center = new Vec3d(pos.X + 0.5, pos.Y + baseYOffset + style.yOffset + 0.5, pos.Z + 0.5);
            var rand = world.Rand;

            int color = style.ResolveColor(Constants.Colors.SummonTierDefault);
            int secondaryColor = style.ResolveSecondaryColor(Constants.Colors.ArcaneBright);

            // The burst count grows linearly with tier: (tier - 1) times the max-minus-min gap is
            // added to the minimum, so min 10 and max 20 at tier 3 give 30. With the default equal
            // values the count stays at 20 for every tier. Negative results are clamped to zero.
            int burstCount = style.explosionBurstCountMin + (tier - 1) * (style.explosionBurstCountMax - style.explosionBurstCountMin);
            burstCount = Math.Max(0, burstCount);
            // Size grows 15% and speed 10% for each tier above 1; tier 1 uses the style values as
            // they are.
            float burstSize = style.explosionBurstSize * (1f + (tier - 1) * 0.15f);
            float burstSpeed = style.explosionBurstSpeed * (1f + (tier - 1) * 0.1f);

            for (int i = 0; i < burstCount; i++)
            {
                double angle = (Math.PI * 2.0 / Math.Max(1, burstCount)) * i;
                float speed = burstSpeed + (float)rand.NextDouble() * 0.3f;
                float vx = (float)Math.Cos(angle) * speed;
                float vz = (float)Math.Sin(angle) * speed;

                world.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 2)
                    .Color(color)
                    .Position(center.AddCopy(-0.15, -0.15, -0.15), center.AddCopy(0.15, 0.15, 0.15))
                    .Velocity(new Vec3f(vx * 0.8f, 0.08f, vz * 0.8f), new Vec3f(vx * 1.2f, 0.2f, vz * 1.2f))
                    .Life(2.0f)
                    .Gravity(0.1f)
                    .Size(burstSize, burstSize * 0.5f)
                    .Quad()
                    .Build());
            }

            // The pillar count grows 50% for each extra tier, the height 40% and the width 20%;
            // tier 2 with the default 16 gives (int)(16 * 1.5) = 24.
            int pillarCount = (int)(style.explosionPillarCount * (1f + (tier - 1) * 0.5f));
            float pillarHeight = style.explosionPillarHeight * (1f + (tier - 1) * 0.4f);
            float pillarWidth = style.explosionPillarWidth * (1f + (tier - 1) * 0.2f);

            // The pillar colour falls back to the resolved secondary colour, not to the primary
            // one.
            int pillarColor = style.ResolvePillarColor(secondaryColor);

            if (pillarCount > 0)
            {
                // The pillar is a single spawn call with a count range from pillarCount to
                // pillarCount + 8. It starts in the lower 30% of its height and rises under slight
                // negative gravity.
                world.SpawnParticles(new ParticleEffectBuilder()
                    .Count(pillarCount, pillarCount + 8)
                    .Color(pillarColor)
                    .Position(
                        center.AddCopy(-pillarWidth * 0.5, 0, -pillarWidth * 0.5),
                        center.AddCopy(pillarWidth * 0.5, pillarHeight * 0.3, pillarWidth * 0.5))
                    .Velocity(new Vec3f(-0.05f, 0.3f, -0.05f), new Vec3f(0.05f, 0.8f, 0.05f))
                    .Life(style.explosionPillarLife)
                    .Gravity(-0.02f)
                    .Size(0.4f, 0.25f)
                    .Quad()
                    .Build());
            }

            TryPlayOneShotSound(world, pos, style);
        }

        public static void SpawnCollapse(IWorldAccessor world, BlockPos pos, float baseYOffset, EncounterFxStateStyle style, double progress, int tier = 1)
        {
            if (world == null || pos == null || style == null || !style.enabled) return;

            double cx = pos.X + 0.5;
            double cy = pos.Y + baseYOffset + style.yOffset + 1.0;
            double cz = pos.Z + 0.5;

            // The radius shrinks linearly with progress and never drops below 0.01; collapseRadius
            // 2 at progress 0.75 gives 0.5.
            double radius = Math.Max(0.01, style.collapseRadius * (1.0 - progress));
            var rand = world.Rand;
            int color = style.ResolveColor(Constants.Colors.AmbientBase);

            for (int i = 0; i < style.collapseCount; i++)
            {
                double angle = rand.NextDouble() * Math.PI * 2;
                double px = cx + Math.Cos(angle) * radius;
                double pz = cz + Math.Sin(angle) * radius;
                double py = cy + rand.NextDouble() * style.collapseHeight;

                // Horizontal velocity is the offset to the centre times collapseInwardSpeed, so a
                // wider ring pulls its particles inward faster.
                float vx = (float)((cx - px) * style.collapseInwardSpeed);
                float vz = (float)((cz - pz) * style.collapseInwardSpeed);

                world.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 2)
                    .Color(color)
                    .Position(new Vec3d(px, py, pz), new Vec3d(px + 0.05, py + 0.05, pz + 0.05))
                    .Velocity(new Vec3f(vx, -0.1f, vz), new Vec3f(vx, 0f, vz))
                    .Life(style.collapseLife)
                    .Gravity(0f)
                    .Size(style.collapseSize, style.collapseSizeEnd)
                    .Build());
            }

            TryPlayOneShotSound(world, pos, style);
        }

        private static void SpawnOrbitSpark(IWorldAccessor world, double cx, double cy, double cz, EncounterFxStateStyle style)
        {
            // The angle is the elapsed milliseconds divided by orbitPeriodMs, taken modulo 2π, so
            // one full circle takes 2π periods, about 3.8 s at the default 600 ms. Math.Max keeps
            // the divisor at least 1.
            double angle = (world.ElapsedMilliseconds / Math.Max(1.0, style.orbitPeriodMs)) % (Math.PI * 2);
            double px = cx + Math.Cos(angle) * style.orbitRadius;
            double pz = cz + Math.Sin(angle) * style.orbitRadius;
            int color = style.ResolveOrbitColor(Constants.Colors.AmbientReadySpark);

            world.SpawnParticles(new ParticleEffectBuilder()
                .Count(0, 1)
                .Color(color)
                .Position(new Vec3d(px - 0.05, cy + style.orbitYOffset, pz - 0.05), new Vec3d(px + 0.05, cy + style.orbitYOffset + 0.3, pz + 0.05))
                .Velocity(new Vec3f(0f, 0.03f, 0f), new Vec3f(0f, 0.08f, 0f))
                .Life(style.orbitLife)
                .Gravity(style.orbitGravity)
                .Size(style.orbitSize, style.orbitSize * 0.5f)
                .Build());
        }

        private static void TryPlayOneShotSound(IWorldAccessor world, BlockPos pos, EncounterFxStateStyle style)
        {
            // Nothing plays unless sound is non-blank and the code runs on the server; the sound
            // sits at y + 1.0 whatever the style offsets are.
            if (string.IsNullOrWhiteSpace(style.sound)) return;
            if (world.Side != EnumAppSide.Server) return;

            try
            {
                world.PlaySoundAt(
                    new AssetLocation(style.sound),
                    pos.X + 0.5,
                    pos.Y + 1.0,
                    pos.Z + 0.5,
                    null,
                    true,
                    style.soundRange,
                    style.soundVolume);
            }
            catch (Exception ex)
            {
                // A failing sound is logged as a warning and not rethrown, so the particles
                // already spawned stay and the caller carries on.
                QuestLog.Warning("encounter/combat", "[EncounterFxSpawner] Failed to play state sound {0}: {1}", style.sound, ex);
            }
        }
    }
}
