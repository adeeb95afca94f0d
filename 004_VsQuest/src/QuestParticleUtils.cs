/*
 * Builds themed particle bursts, shockwaves and aura rings for bosses on the server, and provides
 * a small holder for repeating particle effects. Each spawn method turns a center, a radius and an
 * intensity or count into one or more ParticleEffectBuilder layers sent through
 * sapi.World.SpawnParticles, or hands off to ArcanumLib's ParticleUtils. The themed entry points
 * read the entity's bossColorTheme attribute through GetBossColorTheme and switch on it to pick a
 * routine or a color. They fall back to shadow colors when the entity is null or the theme is
 * missing or unrecognized. RecurringEffect wraps a server game tick listener so a repeating effect
 * can be started, replaced and stopped without leaving a listener registered.
 */
using System;
using ArcanumLib.Geometry;
using ArcanumLib.Particles;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// VSQuest-specific particle utilities that build upon ArcanumLib.Particles.ParticleUtils.
    /// Boss death effects and themed particle variations use ArcanumLib primitives.
    /// </summary>
    public static class QuestParticleUtils
    {
        // ==================== BOSS DEATH EFFECTS ====================

        /// <summary>Boss death: sparks + fire (mecha).</summary>
        public static void SpawnMechaSparkBurst(ICoreServerAPI sapi, Vec3d center, float radius, int intensity = 1)
        {
            // Like every spawn method here, this returns silently when sapi is null.
            if (sapi == null) return;
            // Counts scale with radius times intensity but have floors. With radius 2 and
            // intensity 1, min = max(20, 36) = 36 and max = max(48, 60) = 60. With radius 0.5 the
            // floors win, giving 20 and 32. max is always at least min + 12, so the range never
            // collapses.
            int min = Math.Max(20, (int)(radius * 18 * intensity));
            int max = Math.Max(min + 12, (int)(radius * 30 * intensity));

            // Spark spray, the largest layer: a box reaching 30% of radius sideways and up to 40%
            // of radius above center, thrown outward and upward. It uses positive gravity, while
            // the later layers use small negative values.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(min, max)
                .Color(ParticleUtils.Colors.MechaSpark)
                .Position(center.AddCopy(-radius * 0.3, 0, -radius * 0.3), center.AddCopy(radius * 0.3, radius * 0.4, radius * 0.3))
                .Velocity(new Vec3f(-0.8f, 0.2f, -0.8f), new Vec3f(0.8f, 1.2f, 0.8f))
                .Life(0.4f)
                .Gravity(0.6f)
                .Size(0.08f, 0.18f)
                .Quad()
                .Build());

            // Orange core at a third of the counts (12 to 20 in the radius 2 example). Its box is
            // fixed at ±0.4 around center and does not scale with radius, so the core stays the
            // same size for large bosses.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(min / 3, max / 3)
                .Color(ParticleUtils.Colors.MechaOrange)
                .Position(center.AddCopy(-0.4, -0.1, -0.4), center.AddCopy(0.4, 0.6, 0.4))
                .Velocity(new Vec3f(-0.2f, 0.4f, -0.2f), new Vec3f(0.2f, 0.9f, 0.2f))
                .Life(0.3f)
                .Gravity(-0.02f)
                .Size(0.25f, 0.15f)
                .Quad()
                .Build());

            // Smoke at a quarter of the counts, in a wider box (half the radius). It has the
            // longest life of the three layers, 1.8, so it outlasts the sparks and the core.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(min / 4, max / 4)
                .Color(ParticleUtils.Colors.MechaSmoke)
                .Position(center.AddCopy(-radius * 0.5, 0.2, -radius * 0.5), center.AddCopy(radius * 0.5, radius * 0.6, radius * 0.5))
                .Velocity(new Vec3f(-0.15f, 0.1f, -0.15f), new Vec3f(0.15f, 0.4f, 0.15f))
                .Life(1.8f)
                .Gravity(-0.03f)
                .Size(0.5f, 0.7f)
                .Quad()
                .Build());
        }

        /// <summary>Boss death: grinding metal trail (mecha).</summary>
        public static void SpawnMechaGrindTrail(ICoreServerAPI sapi, Vec3d center, float radius, int count = 12)
        {
            // count is the number of separate SpawnParticles calls, each of 1 to 3 particles, so
            // the default 12 gives 12 to 36 particles. Zero or a negative count spawns nothing.
            if (sapi == null) return;
            var rand = sapi.World.Rand;

            for (int i = 0; i < count; i++)
            {
                // Only X and Z of the helper's point are used. The height is rebuilt from center.Y
                // below, so each trail point sits between 0.5 and 2.5 above center.Y whatever Y
                // the helper returns.
                Vec3d pos = PositionUtils.GetRandomHorizontalOffset(center, 0, radius, rand);

                // Color is a coin flip between spark and orange for each point. Each position and
                // velocity bound draws its own random numbers, so the sideways drift differs per
                // point while vertical speed stays near zero.
                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 3)
                    .Color(rand.NextDouble() > 0.5 ? ParticleUtils.Colors.MechaSpark : ParticleUtils.Colors.MechaOrange)
                    .Position(new Vec3d(pos.X, center.Y + 0.5 + rand.NextDouble() * 1.5, pos.Z),
                              new Vec3d(pos.X + 0.1, center.Y + 1.0 + rand.NextDouble() * 1.5, pos.Z + 0.1))
                    .Velocity(new Vec3f((float)(rand.NextDouble() - 0.5) * 0.3f, -0.1f, (float)(rand.NextDouble() - 0.5) * 0.3f),
                              new Vec3f((float)(rand.NextDouble() - 0.5) * 0.5f, 0.05f, (float)(rand.NextDouble() - 0.5) * 0.5f))
                    .Life(0.3f)
                    .Gravity(0.8f)
                    .Size(0.05f, 0.12f)
                    .Quad()
                    .Build());
            }
        }

        /// <summary>Boss death: bone shatter (calavera).</summary>
        public static void SpawnBoneShatter(ICoreServerAPI sapi, Vec3d center, float radius, int intensity = 1)
        {
            if (sapi == null) return;
            // Same count scheme as the mecha burst with lower floors: radius 2 and intensity 1
            // give min = max(15, 24) = 24 and max = max(34, 44) = 44.
            int min = Math.Max(15, (int)(radius * 12 * intensity));
            int max = Math.Max(min + 10, (int)(radius * 22 * intensity));

            // Bone fragments use cube particles, unlike the flat quads in the other two layers,
            // and positive gravity with a short 0.5 life.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(min, max)
                .Color(ParticleUtils.Colors.BoneWhite)
                .Position(center.AddCopy(-radius * 0.4, 0, -radius * 0.4), center.AddCopy(radius * 0.4, radius * 0.3, radius * 0.4))
                .Velocity(new Vec3f(-0.7f, 0.3f, -0.7f), new Vec3f(0.7f, 1.0f, 0.7f))
                .Life(0.5f)
                .Gravity(0.7f)
                .Size(0.12f, 0.25f)
                .Cube()
                .Build());

            // Marrow mist: half the counts, a wider box (60% of radius) capped at 0.8 above
            // center, and a slow upward drift.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(min / 2, max / 2)
                .Color(ParticleUtils.Colors.BoneMarrow)
                .Position(center.AddCopy(-radius * 0.6, -0.1, -radius * 0.6), center.AddCopy(radius * 0.6, 0.8, radius * 0.6))
                .Velocity(new Vec3f(-0.1f, 0.05f, -0.1f), new Vec3f(0.1f, 0.25f, 0.1f))
                .Life(1.2f)
                .Gravity(-0.01f)
                .Size(0.4f, 0.6f)
                .Quad()
                .Build());

            // Dust: a third of the counts, the widest footprint of this routine (70% of radius)
            // and life 2.0. Its velocity is mostly sideways with little lift.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(min / 3, max / 3)
                .Color(ParticleUtils.Colors.BoneDust)
                .Position(center.AddCopy(-radius * 0.7, 0, -radius * 0.7), center.AddCopy(radius * 0.7, 0.5, radius * 0.7))
                .Velocity(new Vec3f(-0.3f, 0.02f, -0.3f), new Vec3f(0.3f, 0.15f, 0.3f))
                .Life(2.0f)
                .Gravity(-0.02f)
                .Size(0.5f, 0.8f)
                .Quad()
                .Build());
        }

        /// <summary>Boss death: primal howl / churn (calavera).</summary>
        public static void SpawnPrimalHowl(ICoreServerAPI sapi, Vec3d center, float radius, int count = 20)
        {
            // Each iteration spawns 1 or 2 particles from a small fixed box at center, each with
            // its own random outward direction, so the default count of 20 gives 20 to 40
            // particles spreading radially.
            if (sapi == null) return;
            var rand = sapi.World.Rand;

            for (int i = 0; i < count; i++)
            {
                double angle = rand.NextDouble() * Math.PI * 2;
                // dist lies in [0.4, 1.0). The velocity bounds scale it by 0.8 and 1.3, so
                // horizontal speed along the chosen angle falls between about 0.32 and 1.3. For
                // example, angle 0 with dist 1 gives X velocity 0.8 to 1.3 and Z velocity 0.
                float dist = 0.4f + (float)rand.NextDouble() * 0.6f;
                float dx = (float)Math.Cos(angle) * dist;
                float dz = (float)Math.Sin(angle) * dist;
                // Draws above 0.6, about 40%, use the rage color; the rest are bone white.
                int color = rand.NextDouble() > 0.6 ? ParticleUtils.Colors.BoneRage : ParticleUtils.Colors.BoneWhite;

                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 2)
                    .Color(color)
                    .Position(center.AddCopy(-0.3, 0.2, -0.3), center.AddCopy(0.3, 0.8, 0.3))
                    .Velocity(new Vec3f(dx * 0.8f, 0.1f, dz * 0.8f), new Vec3f(dx * 1.3f, 0.3f, dz * 1.3f))
                    .Life(0.7f)
                    .Gravity(0.1f)
                    .Size(0.2f, 0.4f)
                    .Quad()
                    .Build());
            }
        }

        /// <summary>Boss death: stone crumble & dust (crypt).</summary>
        public static void SpawnStoneCrumble(ICoreServerAPI sapi, Vec3d center, float radius, int intensity = 1)
        {
            if (sapi == null) return;
            // Radius 2 and intensity 1 give min = max(20, 30) = 30 and max = max(40, 56) = 56. The
            // falling stone layer halves these to 15 and 28, while the dust layer uses them in
            // full.
            int min = Math.Max(20, (int)(radius * 15 * intensity));
            int max = Math.Max(min + 10, (int)(radius * 28 * intensity));

            // Falling stone: cube particles with the strongest gravity in this class, 1.2,
            // starting 0.5 above center.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(min / 2, max / 2)
                .Color(ParticleUtils.Colors.StoneGrey)
                .Position(center.AddCopy(-radius * 0.5, 0.5, -radius * 0.5), center.AddCopy(radius * 0.5, radius * 0.8, radius * 0.5))
                .Velocity(new Vec3f(-0.5f, 0.4f, -0.5f), new Vec3f(0.5f, 0.9f, 0.5f))
                .Life(0.6f)
                .Gravity(1.2f)
                .Size(0.15f, 0.3f)
                .Cube()
                .Build());

            // Purple wisps: a narrow box (30% of radius) rising up to 1.5 above center, with
            // slight negative gravity.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(min / 3, max / 3)
                .Color(ParticleUtils.Colors.CryptPurple)
                .Position(center.AddCopy(-radius * 0.3, 0, -radius * 0.3), center.AddCopy(radius * 0.3, 1.5, radius * 0.3))
                .Velocity(new Vec3f(-0.1f, 0.2f, -0.1f), new Vec3f(0.1f, 0.6f, 0.1f))
                .Life(1.5f)
                .Gravity(-0.03f)
                .Size(0.2f, 0.35f)
                .Quad()
                .Build());

            // Ancient dust: the full count range in the widest box (80% of radius), kept low at
            // 0.4 high. It has life 2.5 and almost no vertical speed.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(min, max)
                .Color(ParticleUtils.Colors.AncientDust)
                .Position(center.AddCopy(-radius * 0.8, 0, -radius * 0.8), center.AddCopy(radius * 0.8, 0.4, radius * 0.8))
                .Velocity(new Vec3f(-0.2f, 0.01f, -0.2f), new Vec3f(0.2f, 0.08f, 0.2f))
                .Life(2.5f)
                .Gravity(0.02f)
                .Size(0.4f, 0.7f)
                .Quad()
                .Build());
        }

        /// <summary>Boss death: crypt chain pulse (crypt).</summary>
        public static void SpawnCryptChainPulse(ICoreServerAPI sapi, Vec3d center, float radius, int count = 16)
        {
            // Points sit at even angles on a circle rather than random ones: with count 16 the
            // step is 2π/16 = 22.5 degrees. The division runs only inside the loop, so count 0
            // spawns nothing without dividing by zero.
            if (sapi == null) return;
            for (int i = 0; i < count; i++)
            {
                double angle = (Math.PI * 2 / count) * i;
                double x = center.X + Math.Cos(angle) * radius;
                double z = center.Z + Math.Sin(angle) * radius;
                Vec3d pos = new Vec3d(x, center.Y + 0.5, z);
                // Every third point (i = 0, 3, 6, ...) uses the deep color. For count 16 that is 6
                // of the 16 points.
                int color = i % 3 == 0 ? ParticleUtils.Colors.CryptDeep : ParticleUtils.Colors.CryptPurple;

                // Velocity is straight up only (0.15 to 0.4), so each point makes a small rising
                // column on the ring, 0.5 above center.Y.
                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 2)
                    .Color(color)
                    .Position(pos.AddCopy(-0.1, -0.1, -0.1), pos.AddCopy(0.1, 0.4, 0.1))
                    .Velocity(new Vec3f(0f, 0.15f, 0f), new Vec3f(0f, 0.4f, 0f))
                    .Life(1.0f)
                    .Gravity(-0.01f)
                    .Size(0.2f, 0.35f)
                    .Quad()
                    .Build());
            }
        }

        /// <summary>Boss death: toxic miasma burst (toxic).</summary>
        public static void SpawnToxicMiasma(ICoreServerAPI sapi, Vec3d center, float radius, int intensity = 1)
        {
            if (sapi == null) return;
            // Radius 2 and intensity 1 give min = max(25, 40) = 40 and max = max(55, 70) = 70. The
            // two later layers use a third and a fifth of these.
            int min = Math.Max(25, (int)(radius * 20 * intensity));
            int max = Math.Max(min + 15, (int)(radius * 35 * intensity));

            // The base cloud fills the full ±radius box horizontally, up to 0.8 high. It drifts
            // very slowly and has life 2.5.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(min, max)
                .Color(ParticleUtils.Colors.ToxicGreen)
                .Position(center.AddCopy(-radius, 0, -radius), center.AddCopy(radius, 0.8, radius))
                .Velocity(new Vec3f(-0.08f, 0.01f, -0.08f), new Vec3f(0.08f, 0.06f, 0.08f))
                .Life(2.5f)
                .Gravity(-0.01f)
                .Size(0.5f, 0.8f)
                .Quad()
                .Build());

            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(min / 3, max / 3)
                .Color(ParticleUtils.Colors.Miasma)
                .Position(center.AddCopy(-radius * 0.5, 0.3, -radius * 0.5), center.AddCopy(radius * 0.5, 1.5, radius * 0.5))
                .Velocity(new Vec3f(-0.05f, 0.1f, -0.05f), new Vec3f(0.05f, 0.35f, 0.05f))
                .Life(1.8f)
                .Gravity(-0.02f)
                .Size(0.3f, 0.5f)
                .Quad()
                .Build());

            // Bright flecks: a fifth of the counts, reaching up to 2.0 above center, with a short
            // 0.2 life and zero gravity.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(min / 5, max / 5)
                .Color(ParticleUtils.Colors.MiasmaBright)
                .Position(center.AddCopy(-radius * 0.7, 0.5, -radius * 0.7), center.AddCopy(radius * 0.7, 2.0, radius * 0.7))
                .Velocity(new Vec3f(-0.3f, 0.2f, -0.3f), new Vec3f(0.3f, 0.5f, 0.3f))
                .Life(0.2f)
                .Gravity(0f)
                .Size(0.1f, 0.2f)
                .Quad()
                .Build());
        }

        /// <summary>Boss death: distortion shimmer (toxic).</summary>
        public static void SpawnDistortionShimmer(ICoreServerAPI sapi, Vec3d center, float radius, int count = 14)
        {
            // Each iteration spawns exactly one particle, so count is the particle total (default
            // 14).
            if (sapi == null) return;
            var rand = sapi.World.Rand;

            for (int i = 0; i < count; i++)
            {
                Vec3d pos = PositionUtils.GetRandomHorizontalOffset(center, 0, radius, rand);
                // Height is random within 2.5 above center.Y. The spawn box is tiny (0.05 by 0.1),
                // so each shimmer appears at a single point.
                double y = center.Y + rand.NextDouble() * 2.5;
                // Draws above 0.4, about 60%, pick corruption; the rest get the bright miasma
                // color. Life is randomized to 0.15–0.45 and start size to 0.15–0.35 for each
                // particle.
                int color = rand.NextDouble() > 0.4 ? ParticleUtils.Colors.Corruption : ParticleUtils.Colors.MiasmaBright;

                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(color)
                    .Position(new Vec3d(pos.X, y, pos.Z), new Vec3d(pos.X + 0.05, y + 0.1, pos.Z + 0.05))
                    .Velocity(new Vec3f(0f, 0.05f, 0f), new Vec3f(0f, 0.15f, 0f))
                    .Life(0.15f + (float)rand.NextDouble() * 0.3f)
                    .Gravity(0f)
                    .Size(0.15f + (float)rand.NextDouble() * 0.2f, 0.05f)
                    .Quad()
                    .Build());
            }
        }

        // ==================== BOSS DEATH EFFECTS ====================

        /// <summary>
        /// Dispatches a themed death explosion based on the implied effect type and entity.
        /// </summary>
        public static void SpawnDeathEffect(ICoreServerAPI sapi, Entity entity, Vec3d center, float radius, int intensity, string effectType)
        {
            // Unlike the other entry points, this one also returns on a null center. effectType is
            // lowercased, and a null, empty or whitespace value is treated as "themed".
            if (sapi == null || center == null) return;
            string type = string.IsNullOrWhiteSpace(effectType) ? "themed" : effectType.ToLowerInvariant();
            switch (type)
            {
                // Only "void" and "shadow" pick fixed effects. "themed" and any unrecognized
                // string fall through to the entity-based theme. Note that the rift collapse is
                // reached only here: an entity whose theme is void gets the plain void-colored
                // explosion from SpawnThemedExplosion instead.
                case "void":
                    SpawnVoidRiftCollapse(sapi, center, radius, intensity);
                    break;
                case "shadow":
                    ParticleUtils.SpawnShadowExplosion(sapi, center, radius, intensity);
                    break;
                case "themed":
                default:
                    SpawnThemedExplosion(sapi, entity, center, radius, intensity);
                    break;
            }
        }

        /// <summary>
        /// Void rift collapse: dark vortex, spiral, pulse (for void bosses).
        /// </summary>
        public static void SpawnVoidRiftCollapse(ICoreServerAPI sapi, Vec3d center, float radius, int intensity = 2)
        {
            if (sapi == null) return;
            // intensity defaults to 2 here, not 1. Radius 2 then gives min = max(30, 88) = 88 and
            // max = max(103, 152) = 152. The floors of 30 and min + 15 keep small rifts visible.
            int minCount = Math.Max(30, (int)(radius * 22 * intensity));
            int maxCount = Math.Max(minCount + 15, (int)(radius * 38 * intensity));

            // The vortex body spans ±radius sideways and from 0.2 below center up to 60% of radius
            // above it.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(minCount, maxCount)
                .Color(ParticleUtils.Colors.Void)
                .Position(center.AddCopy(-radius, -0.2, -radius), center.AddCopy(radius, radius * 0.6, radius))
                .Velocity(new Vec3f(0.5f, 0.3f, 0.5f), new Vec3f(-0.5f, -0.1f, -0.5f))
                .Life(1.2f)
                .Gravity(-0.01f)
                .Size(0.5f, 0.35f)
                .Quad()
                .Build());

            // Inner core: a third of the counts in a fixed 0.8-wide box with zero gravity.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(minCount / 3, maxCount / 3)
                .Color(ParticleUtils.Colors.ShadowDeep)
                .Position(center.AddCopy(-0.4, 0, -0.4), center.AddCopy(0.4, 0.8, 0.4))
                .Velocity(new Vec3f(-0.2f, 0.15f, -0.2f), new Vec3f(0.2f, 0.5f, 0.2f))
                .Life(0.9f)
                .Gravity(0f)
                .Size(0.3f, 0.2f)
                .Quad()
                .Build());

            // After the two bursts, ArcanumLib's spiral (sized from 0.8 and 1.5 times radius) and
            // aura ring (0.6 times radius) complete the spiral and pulse named in the summary.
            ParticleUtils.SpawnSpiral(sapi, center, radius * 0.8f, radius * 1.5f, ParticleUtils.Colors.Void, 20, 0.15f);
            ParticleUtils.SpawnAuraRing(sapi, center, radius * 0.6f, ParticleUtils.Colors.ShadowDeep, 16, 0.3f);
        }

        /// <summary>What an ability effect shows: a debuff pulse is light, an area-denial zone heavier.</summary>
        public enum EffectStyle { Debuff = 1, AreaDenial = 2 }

        /// <summary>
        /// The enum value is passed straight through as intensity: Debuff gives 1 and AreaDenial
        /// gives 2. AreaDenial therefore doubles the radius-scaled counts; for the mecha burst at
        /// radius 2, min becomes max(20, 72) = 72 and max becomes max(84, 120) = 120.
        /// </summary>
        public static void SpawnThemedExplosion(ICoreServerAPI sapi, Entity entity, Vec3d center, float radius, EffectStyle style)
            => SpawnThemedExplosion(sapi, entity, center, radius, (int)style);

        /// <summary>
        /// Dispatches themed death particles based on boss entity type.
        /// </summary>
        public static void SpawnThemedExplosion(ICoreServerAPI sapi, Entity entity, Vec3d center, float radius, int intensity = 1)
        {
            if (sapi == null) return;
            // A null entity skips the theme lookup and gets the shadow explosion, the same result
            // as an unknown theme.
            if (entity == null)
            {
                ParticleUtils.SpawnShadowExplosion(sapi, center, radius, intensity);
                return;
            }

            // Theme strings are matched exactly as stored, case included; nothing lowercases them
            // here. A null theme from the lookup falls to the default case of the switch.
            string theme = GetBossColorTheme(entity);

            switch (theme)
            {
                // The four custom themes use the multi-layer routines above. The color-only themes
                // share ParticleUtils.SpawnExplosion with their theme color.
                case "mecha":
                    SpawnMechaSparkBurst(sapi, center, radius, intensity);
                    break;
                case "bone":
                    SpawnBoneShatter(sapi, center, radius, intensity);
                    break;
                case "crypt":
                    SpawnStoneCrumble(sapi, center, radius, intensity);
                    break;
                case "toxic":
                    SpawnToxicMiasma(sapi, center, radius, intensity);
                    break;
                case "fire":
                    ParticleUtils.SpawnExplosion(sapi, center, radius, ParticleUtils.Colors.Fire, intensity);
                    break;
                case "ice":
                    ParticleUtils.SpawnExplosion(sapi, center, radius, ParticleUtils.Colors.Ice, intensity);
                    break;
                case "blood":
                    ParticleUtils.SpawnExplosion(sapi, center, radius, ParticleUtils.Colors.Blood, intensity);
                    break;
                case "holy":
                    ParticleUtils.SpawnExplosion(sapi, center, radius, ParticleUtils.Colors.Holy, intensity);
                    break;
                case "arcane":
                    ParticleUtils.SpawnExplosion(sapi, center, radius, ParticleUtils.Colors.Arcane, intensity);
                    break;
                case "nature":
                    ParticleUtils.SpawnExplosion(sapi, center, radius, ParticleUtils.Colors.Nature, intensity);
                    break;
                case "lightning":
                    ParticleUtils.SpawnExplosion(sapi, center, radius, ParticleUtils.Colors.Lightning, intensity);
                    break;
                case "void":
                    ParticleUtils.SpawnExplosion(sapi, center, radius, ParticleUtils.Colors.Void, intensity);
                    break;
                case "shadow":
                    ParticleUtils.SpawnShadowExplosion(sapi, center, radius, intensity);
                    break;
                default:
                    ParticleUtils.SpawnShadowExplosion(sapi, center, radius, intensity);
                    break;
            }
        }

        /// <summary>
        /// Spawns a themed shockwave used during boss death and other dramatic events.
        /// </summary>
        public static void SpawnThemedShockwave(ICoreServerAPI sapi, Entity entity, Vec3d center, float radius, int count = 24, float size = 0.4f)
        {
            if (sapi == null) return;
            // A null entity gets a plain smoke shockwave.
            if (entity == null)
            {
                ParticleUtils.SpawnShockwave(sapi, center, radius, ParticleUtils.Colors.Smoke, count, size);
                return;
            }

            // This color is used only by the default case below. That case covers the color-only
            // themes (fire, ice, void and so on), unknown themes and a missing theme, which
            // resolves to shadow.
            int secondaryColor = GetThemedColor(entity);
            string bossColorTheme = GetBossColorTheme(entity);

            switch (bossColorTheme)
            {
                // Mecha adds a grind trail at 70% of radius with a third of count, so the default
                // 24 gives 8 trail iterations.
                case "mecha":
                    ParticleUtils.SpawnShockwave(sapi, center, radius, ParticleUtils.Colors.MechaSpark, count, size);
                    SpawnMechaGrindTrail(sapi, center, radius * 0.7f, count / 3);
                    break;
                case "bone":
                    // Bone replaces the shockwave entirely with the howl. It uses count as the
                    // number of iterations, and size plays no part.
                    SpawnPrimalHowl(sapi, center, radius, count);
                    break;
                case "crypt":
                    // Crypt adds a chain ring at 80% of radius with half of count: the default 24
                    // gives 12 points, 30 degrees apart.
                    ParticleUtils.SpawnShockwave(sapi, center, radius, ParticleUtils.Colors.StoneGrey, count, size);
                    SpawnCryptChainPulse(sapi, center, radius * 0.8f, count / 2);
                    break;
                case "toxic":
                    // Toxic adds a shimmer with half of count over the full radius.
                    ParticleUtils.SpawnShockwave(sapi, center, radius, ParticleUtils.Colors.ToxicGreen, count, size);
                    SpawnDistortionShimmer(sapi, center, radius, count / 2);
                    break;
                default:
                    ParticleUtils.SpawnShockwave(sapi, center, radius, secondaryColor, count, size);
                    break;
            }
        }

        /// <summary>
        /// Themed ground aura ring for bosses.
        /// </summary>
        public static void SpawnThemedAuraRing(ICoreServerAPI sapi, Entity entity, Vec3d center, float radius, int count = 12, float size = 0.3f)
        {
            if (sapi == null) return;
            // A null entity gets a shadow-colored ring.
            if (entity == null)
            {
                ParticleUtils.SpawnAuraRing(sapi, center, radius, ParticleUtils.Colors.Shadow, count, size);
                return;
            }

            int primaryColor;
            string bossColorTheme = GetBossColorTheme(entity);
            // This color table belongs to the aura ring alone. It differs from
            // GetThemedColorSecondary for bone, crypt, toxic, void and unknown themes, so editing
            // one table does not change the other.
            switch (bossColorTheme)
            {
                case "mecha": primaryColor = ParticleUtils.Colors.MechaOrange; break;
                case "bone": primaryColor = ParticleUtils.Colors.BoneMarrow; break;
                case "crypt": primaryColor = ParticleUtils.Colors.CryptPurple; break;
                case "toxic": primaryColor = ParticleUtils.Colors.Miasma; break;
                case "fire": primaryColor = ParticleUtils.Colors.FireDark; break;
                case "ice": primaryColor = ParticleUtils.Colors.IceBright; break;
                case "blood": primaryColor = ParticleUtils.Colors.BloodDark; break;
                case "holy": primaryColor = ParticleUtils.Colors.HolyGold; break;
                case "arcane": primaryColor = ParticleUtils.Colors.ArcaneBright; break;
                case "nature": primaryColor = ParticleUtils.Colors.NatureBright; break;
                case "lightning": primaryColor = ParticleUtils.Colors.LightningBlue; break;
                case "void": primaryColor = ParticleUtils.Colors.Void; break;
                case "shadow": primaryColor = ParticleUtils.Colors.ShadowDeep; break;
                default: primaryColor = ParticleUtils.Colors.Shadow; break;
            }
            ParticleUtils.SpawnAuraRing(sapi, center, radius, primaryColor, count, size);
        }

        /// <summary>
        /// Gets the themed color based on boss entity type.
        /// </summary>
        public static int GetThemedColor(Entity entity)
        {
            // A null entity or a missing theme reaches the default case and returns the shadow
            // color.
            string bossColorTheme = GetBossColorTheme(entity);
            switch (bossColorTheme)
            {
                case "mecha": return ParticleUtils.Colors.MechaSpark;
                case "bone": return ParticleUtils.Colors.BoneWhite;
                case "crypt": return ParticleUtils.Colors.CryptPurple;
                case "toxic": return ParticleUtils.Colors.ToxicGreen;
                case "fire": return ParticleUtils.Colors.Fire;
                case "ice": return ParticleUtils.Colors.Ice;
                case "blood": return ParticleUtils.Colors.Blood;
                case "holy": return ParticleUtils.Colors.Holy;
                case "arcane": return ParticleUtils.Colors.Arcane;
                case "nature": return ParticleUtils.Colors.Nature;
                case "lightning": return ParticleUtils.Colors.Lightning;
                case "void": return ParticleUtils.Colors.Void;
                case "shadow": return ParticleUtils.Colors.Shadow;
                default: return ParticleUtils.Colors.Shadow;
            }
        }

        /// <summary>
        /// Gets the secondary/darker themed color for shockwave cores.
        /// </summary>
        public static int GetThemedColorSecondary(Entity entity)
        {
            // Unlike GetThemedColor, this defaults to the void color, and the void and shadow
            // themes both map to the deep shadow color.
            string bossColorTheme = GetBossColorTheme(entity);
            switch (bossColorTheme)
            {
                case "mecha": return ParticleUtils.Colors.MechaOrange;
                case "bone": return ParticleUtils.Colors.BoneRage;
                case "crypt": return ParticleUtils.Colors.CryptDeep;
                case "toxic": return ParticleUtils.Colors.Corruption;
                case "fire": return ParticleUtils.Colors.FireDark;
                case "ice": return ParticleUtils.Colors.IceBright;
                case "blood": return ParticleUtils.Colors.BloodDark;
                case "holy": return ParticleUtils.Colors.HolyGold;
                case "arcane": return ParticleUtils.Colors.ArcaneBright;
                case "nature": return ParticleUtils.Colors.NatureBright;
                case "lightning": return ParticleUtils.Colors.LightningBlue;
                case "void": return ParticleUtils.Colors.ShadowDeep;
                case "shadow": return ParticleUtils.Colors.ShadowDeep;
                default: return ParticleUtils.Colors.Void;
            }
        }

        /// <summary>
        /// Gets the themed blind fog color for bosses that have blind abilities.
        /// </summary>
        public static int GetBlindFogColor(Entity entity)
        {
            // Crypt maps to plain black here rather than a crypt color. Unknown or missing themes
            // give shadow.
            string bossColorTheme = GetBossColorTheme(entity);
            switch (bossColorTheme)
            {
                case "mecha": return ParticleUtils.Colors.MechaSmoke;
                case "bone": return ParticleUtils.Colors.BoneMarrow;
                case "crypt": return ParticleUtils.Colors.Black;
                case "toxic": return ParticleUtils.Colors.ToxicGreen;
                case "fire": return ParticleUtils.Colors.FireDark;
                case "ice": return ParticleUtils.Colors.Ice;
                case "blood": return ParticleUtils.Colors.BloodDark;
                case "holy": return ParticleUtils.Colors.HolyGold;
                case "arcane": return ParticleUtils.Colors.ArcaneBright;
                case "nature": return ParticleUtils.Colors.Nature;
                case "lightning": return ParticleUtils.Colors.LightningBlue;
                case "void": return ParticleUtils.Colors.Void;
                case "shadow": return ParticleUtils.Colors.ShadowDeep;
                default: return ParticleUtils.Colors.Shadow;
            }
        }

        /// <summary>
        /// Returns the bossColorTheme attribute from an entity, or null if not set.
        /// </summary>
        public static string GetBossColorTheme(Entity entity)
        {
            // Returns null for a null entity, for missing Properties or Attributes, and for an
            // empty value, so every caller's switch lands in its default case.
            if (entity == null) return null;
            try
            {
                // The null-conditional chain covers missing Properties and Attributes. Any
                // exception from the lookup is logged under system/errors and treated as no theme,
                // so a bad attribute cannot break a spawn call.
                string theme = entity.Properties?.Attributes?["bossColorTheme"].AsString();
                if (!string.IsNullOrEmpty(theme)) return theme;
            }
            catch (Exception ex)
            {
                QuestLog.Error("system/errors", "[ParticleUtils] Failed to read bossColorTheme: {0}", ex);
            }
            return null;
        }

        // ==================== RECURRING PARTICLE EFFECTS ====================

        /// <summary>
        /// Reusable recurring effect that registers a game tick listener and ensures
        /// the listener is unregistered exactly once —
        /// even across additional Start/Stop cycles. Dispose() guarantees no leak.
        /// </summary>
        public sealed class RecurringEffect : IDisposable
        {
            /// <summary>
            /// Id returned by RegisterGameTickListener. 0 means no listener is active, which lets
            /// Stop unregister at most once.
            /// </summary>
            private long listenerId;
            /// <summary>
            /// Server API the listener was registered with, held only so Stop can unregister; Stop
            /// clears it.
            /// </summary>
            private ICoreServerAPI sapi;
            /// <summary>
            /// Set by the first Dispose so that later Dispose calls do nothing.
            /// </summary>
            private bool disposed;

            /// <summary>
            /// Start a recurring server tick effect that calls spawnAction every intervalMs.
            /// Automatically cleans up any previously active listener.
            /// </summary>
            public void Start(ICoreServerAPI sapi, int intervalMs, Action spawnAction)
            {
                // Stop comes first, so restarting replaces the old listener instead of leaving two
                // running. It also clears sapi, so on null arguments the object is left idle.
                Stop();
                if (sapi == null || spawnAction == null) return;
                this.sapi = sapi;
                // Intervals under 100 ms are raised to 100: an intervalMs of 50 ticks every 100
                // ms, while 250 stays 250.
                int clampedInterval = Math.Max(100, intervalMs);

                listenerId = sapi.Event.RegisterGameTickListener((_) =>
                {
                    // Exceptions from the action are logged and swallowed, so the listener keeps
                    // firing on later ticks.
                    try { spawnAction(); }
                    catch (Exception ex) { QuestLog.Swallow(ex, "bosses/boss-combat", "[RecurringEffect]"); }
                }, clampedInterval);
            }

            /// <summary>
            /// Start a recurring aura that checks entity validity and calls spawnAction each tick.
            /// Automatically cleans up any previously active listener.
            /// </summary>
            public void Start(ICoreServerAPI sapi, Entity entity, int intervalMs, Action<Entity> spawnAction)
            {
                // Same replace-then-register order as the other Start. It returns idle when the
                // entity is null as well.
                Stop();
                if (sapi == null || entity == null || spawnAction == null) return;
                this.sapi = sapi;
                int clampedInterval = Math.Max(100, intervalMs);

                listenerId = sapi.Event.RegisterGameTickListener((_) =>
                {
                    try
                    {
                        // The check runs before the action, so the listener unregisters itself on
                        // the first tick after the entity stops being alive. The action is never
                        // called with a dead entity, and a boss aura ends with its boss without
                        // the caller calling Stop.
                        if (entity == null || !entity.Alive) { Stop(); return; }
                        spawnAction(entity);
                    }
                    catch (Exception ex) { QuestLog.Swallow(ex, "bosses/boss-combat", "[RecurringEffect]"); }
                }, clampedInterval);
            }

            /// <summary>
            /// Stop the recurring effect and unregister the game tick listener.
            /// Safe to call multiple times.
            /// </summary>
            public void Stop()
            {
                // The guard keeps repeated Stop calls from unregistering twice. listenerId is
                // reset even when unregistering throws.
                if (listenerId != 0)
                {
                    try { sapi?.Event?.UnregisterGameTickListener(listenerId); }
                    catch (Exception ex) { QuestLog.Swallow(ex, "bosses/boss-combat", "[RecurringEffect]"); }
                    listenerId = 0;
                }
                // sapi is cleared on every call, so an idle object holds no API reference.
                sapi = null;
            }

            /// <summary>
            /// Stop already tolerates repeated calls; the disposed flag further limits Dispose to
            /// calling Stop only the first time.
            /// </summary>
            public void Dispose()
            {
                if (!disposed)
                {
                    Stop();
                    disposed = true;
                }
            }
        }
    }
}
