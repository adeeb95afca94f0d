/*
 * Spawns the particle effects for rune casting in five styles: a charge effect, which takes a
 * progress value on each call, and a one-shot burst. Each of the three public entry points handles
 * its inputs the same way. A color of -1 becomes Colors.DefaultCast, and the style is lowercased;
 * a null, empty or unrecognised style falls to the sphere branch. The call then goes to a private
 * per-style method. Charge effects come in server and client pairs built from the same count,
 * radius and size formulas, and only the server versions pass the caster to SpawnParticles. Every
 * charge method sizes its particle count through ChargeCount, and vortex and ring charges take
 * their base angle from world elapsed time, so successive calls rotate.
 */
using System;
using ArcanumLib.Particles;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Constants;

namespace VsQuest{
    /// <summary>
    /// Casting and magic effect style helpers.
    /// Contains visual style constants and particle effect rendering logic.
    ///
    /// Styles:
    /// - "sphere" (default): particles on a sphere around the center
    /// - "vortex": particles orbiting and drawn toward the center
    /// - "ring": ring of rising particles below the center
    /// - "pillar": pillar of light rising from below
    /// - "aura": cloud of rising particles around the center
    /// </summary>
    public static class RuneCastStyles {
        /// <summary>
        /// Style used when the requested style is null or empty; unrecognised names also reach the
        /// sphere branch through each switch's default case.
        /// </summary>
        public const string Default = "sphere";
        public const int ChargeIntervalMs = 100;
        /// <summary>
        /// Particle count of each burst style except ring, whose three rings add up to 5 + 7 + 9 =
        /// 21 particles.
        /// </summary>
        public const int BurstCount = 20;

        /// <summary>
        /// Linear in progress and truncated toward zero: progress 0 gives 4, 0.5 gives 9, 1 gives
        /// 14. Progress is not clamped here, so values past 1 keep raising the count.
        /// </summary>
        public static int ChargeCount(float progress) => (int)(4f + progress * 10f);

        #region Charge Effects
        /// <summary>
        /// Returns without spawning when the API or center is null. The caster, which may be null,
        /// is passed through to each server-side SpawnParticles call made by the chosen style.
        /// </summary>
        public static void SpawnChargeServer(ICoreServerAPI sapi, Vec3d center, string style, int color, float progress, IPlayer caster = null) {
            if (sapi == null || center == null) return;
            int chargeColor = color == -1 ? Colors.DefaultCast : color;
            // Lowercased with the invariant culture, so "Vortex" and "VORTEX" pick the same branch
            // whatever the current locale.
            var effectStyle = string.IsNullOrEmpty(style) ? Default : style.ToLowerInvariant();
            switch (effectStyle) {
                case "vortex":
                    SpawnVortexChargeServer(sapi, center, chargeColor, progress, caster);
                    break;
                case "ring":
                    SpawnRingChargeServer(sapi, center, chargeColor, progress, caster);
                    break;
                case "pillar":
                    SpawnPillarChargeServer(sapi, center, chargeColor, progress, caster);
                    break;
                case "aura":
                    SpawnAuraChargeServer(sapi, center, chargeColor, progress, caster);
                    break;
                default:
                    SpawnSphereChargeServer(sapi, center, chargeColor, progress, caster);
                    break;
            }
        }

        /// <summary>
        /// Burst counterpart: it takes no progress, uses fixed sizes and BurstCount-based counts,
        /// and exists only on the client.
        /// </summary>
        public static void SpawnBurstClient(ICoreClientAPI capi, Vec3d center, string style, int color) {
            if (capi == null || center == null) return;
            int burstColor = color == -1 ? Colors.DefaultCast : color;
            var effectStyle = string.IsNullOrEmpty(style) ? Default : style.ToLowerInvariant();
            switch (effectStyle) {
                case "vortex":
                    SpawnVortexBurstClient(capi, center, burstColor);
                    break;
                case "ring":
                    SpawnRingBurstClient(capi, center, burstColor);
                    break;
                case "pillar":
                    SpawnPillarBurstClient(capi, center, burstColor);
                    break;
                case "aura":
                    SpawnAuraBurstClient(capi, center, burstColor);
                    break;
                default:
                    SpawnSphereBurstClient(capi, center, burstColor);
                    break;
            }
        }

        /// <summary>
        /// Client counterpart of SpawnChargeServer with the same color and style handling, but with
        /// no caster argument.
        /// </summary>
        public static void SpawnChargeClient(ICoreClientAPI capi, Vec3d center, string style, int color, float progress) {
            if (capi == null || center == null) return;
            int chargeColor = color == -1 ? Colors.DefaultCast : color;
            var effectStyle = string.IsNullOrEmpty(style) ? Default : style.ToLowerInvariant();
            switch (effectStyle) {
                case "vortex":
                    SpawnVortexChargeClient(capi, center, chargeColor, progress);
                    break;
                case "ring":
                    SpawnRingChargeClient(capi, center, chargeColor, progress);
                    break;
                case "pillar":
                    SpawnPillarChargeClient(capi, center, chargeColor, progress);
                    break;
                case "aura":
                    SpawnAuraChargeClient(capi, center, chargeColor, progress);
                    break;
                default:
                    SpawnSphereChargeClient(capi, center, chargeColor, progress);
                    break;
            }
        }
        #endregion

        #region Sphere Effects
        /// <summary>
        /// Places count particles on a sphere shell that tightens as the charge builds: radius 1.5
        /// at progress 0 and 1.0 at progress 1, while size grows from 0.2 to 0.35.
        /// </summary>
        private static void SpawnSphereChargeServer(ICoreServerAPI sapi, Vec3d center, int color, float progress, IPlayer caster) {
            int count = ChargeCount(progress);
            float radius = 1.5f - progress * 0.5f;
            float size = 0.2f + progress * 0.15f;
            var rand = sapi.World.Rand;
            for (int i = 0; i < count; i++) {
                // Spherical coordinates: theta is the angle around the vertical axis and phi the
                // angle down from the top, so cos(phi) sets the height and sin(phi) the horizontal
                // distance from the axis.
                double theta = rand.NextDouble() * Math.PI * 2;
                double phi = rand.NextDouble() * Math.PI;
                var pos = new Vec3d(
                    center.X + Math.Sin(phi) * Math.Cos(theta) * radius,
                    center.Y + Math.Cos(phi) * radius,
                    center.Z + Math.Sin(phi) * Math.Sin(theta) * radius);
                // Each particle is its own single-particle effect, so every one gets its own
                // random point; the second position lies 0.05 above the first, with a slow upward
                // drift and zero gravity.
                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(color)
                    .Position(pos, pos.AddCopy(0, 0.05, 0))
                    .Velocity(new Vec3f(0, 0.02f, 0), new Vec3f(0, 0.08f, 0))
                    .Life(0.6f)
                    .Gravity(0f)
                    .Size(size, size * 0.6f)
                    .Quad()
                    .Build(), caster);
            }
        }

        /// <summary>
        /// Same count, radius and size formulas as the server sphere, but placement is handed to
        /// ParticleUtils.SpawnAuraSphereClient.
        /// </summary>
        private static void SpawnSphereChargeClient(ICoreClientAPI capi, Vec3d center, int color, float progress) {
            int count = ChargeCount(progress);
            float radius = 1.5f - progress * 0.5f;
            float size = 0.2f + progress * 0.15f;
            ParticleUtils.SpawnAuraSphereClient(capi, center, radius, color, count, size);
        }

        /// <summary>
        /// Fixed larger sphere: radius 2.5, BurstCount particles, size 0.4.
        /// </summary>
        private static void SpawnSphereBurstClient(ICoreClientAPI capi, Vec3d center, int color) {
            ParticleUtils.SpawnAuraSphereClient(capi, center, 2.5f, color, BurstCount, 0.4f);
        }
        #endregion

        #region Vortex Effects
        /// <summary>
        /// Spreads particles evenly around a circle that shrinks from radius 2.5 at progress 0 to
        /// 1.0 at progress 1, and gives each one a velocity pointing back toward the vertical axis
        /// through the center.
        /// </summary>
        private static void SpawnVortexChargeServer(ICoreServerAPI sapi, Vec3d center, int color, float progress, IPlayer caster) {
            var rand = sapi.World.Rand;
            float orbitRadius = 2.5f - progress * 1.5f;
            int count = ChargeCount(progress);

            // Elapsed milliseconds times 0.003 gives a base angle in radians that advances about 3
            // radians per second, so repeated calls show the circle turning.
            double time = sapi.World.ElapsedMilliseconds * 0.003;
            for (int i = 0; i < count; i++) {
                // Even spacing on top of the time offset: with count 9 the step is 2π/9, or 40
                // degrees.
                double angle = time + i * (Math.PI * 2 / count);
                // Radius varies between 40% and 100% of orbitRadius, so the particles fill a band
                // instead of a single line.
                double r = orbitRadius * (0.4 + rand.NextDouble() * 0.6);
                double x = center.X + Math.Cos(angle) * r;
                double z = center.Z + Math.Sin(angle) * r;
                // Height varies by up to 0.75 above or below the center.
                double y = center.Y + (rand.NextDouble() - 0.5) * 1.5;
                var pos = new Vec3d(x, y, z);

                double deltaAngle = 0.1 + progress * 0.2;
                // The negated cosine and sine point from the particle back toward the axis; inward
                // speed scales from 0.1 at progress 0 to 0.3 at progress 1, and the second
                // velocity vector doubles it.
                double deltaX = -Math.Cos(angle) * deltaAngle;
                double deltaZ = -Math.Sin(angle) * deltaAngle;

                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(color)
                    .Position(pos, pos)
                    .Velocity(new Vec3f((float)deltaX, 0.02f, (float)deltaZ), new Vec3f((float)deltaX * 2, 0.1f, (float)deltaZ * 2))
                    .Life(0.5f)
                    .Gravity(0f)
                    .Size(0.2f + progress * 0.1f, 0.15f)
                    .Quad()
                    .Build(), caster);
            }
        }

        /// <summary>
        /// Mirrors SpawnVortexChargeServer step for step, minus the caster argument; a change to
        /// one has to be copied to the other for both sides to match.
        /// </summary>
        private static void SpawnVortexChargeClient(ICoreClientAPI capi, Vec3d center, int color, float progress) {
            var rand = capi.World.Rand;
            float orbitRadius = 2.5f - progress * 1.5f;
            int count = ChargeCount(progress);

            double time = capi.World.ElapsedMilliseconds * 0.003;
            for (int i = 0; i < count; i++) {
                double angle = time + i * (Math.PI * 2 / count);
                double r = orbitRadius * (0.4 + rand.NextDouble() * 0.6);
                double x = center.X + Math.Cos(angle) * r;
                double z = center.Z + Math.Sin(angle) * r;
                double y = center.Y + (rand.NextDouble() - 0.5) * 1.5;
                var pos = new Vec3d(x, y, z);

                double deltaAngle = 0.1 + progress * 0.2;
                double deltaX = -Math.Cos(angle) * deltaAngle;
                double deltaZ = -Math.Sin(angle) * deltaAngle;

                capi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(color)
                    .Position(pos, pos)
                    .Velocity(new Vec3f((float)deltaX, 0.02f, (float)deltaZ), new Vec3f((float)deltaX * 2, 0.1f, (float)deltaZ * 2))
                    .Life(0.5f)
                    .Gravity(0f)
                    .Size(0.2f + progress * 0.1f, 0.15f)
                    .Quad()
                    .Build());
            }
        }

        /// <summary>
        /// BurstCount particles start on a circle of radius 0.3 at random angles and move outward
        /// along that same angle at 0.3 to 0.8 horizontal speed, doubled in the second vector, with
        /// upward components of 0.1 and 0.3.
        /// </summary>
        private static void SpawnVortexBurstClient(ICoreClientAPI capi, Vec3d center, int color) {
            var rand = capi.World.Rand;
            for (int i = 0; i < BurstCount; i++) {
                double angle = rand.NextDouble() * Math.PI * 2;
                double velocity = 0.3 + rand.NextDouble() * 0.5;
                double x = center.X + Math.Cos(angle) * 0.3;
                double z = center.Z + Math.Sin(angle) * 0.3;
                var pos = new Vec3d(x, center.Y, z);
                capi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(color)
                    .Position(pos, pos)
                    .Velocity(
                        new Vec3f((float)(Math.Cos(angle) * velocity), 0.1f, (float)(Math.Sin(angle) * velocity)),
                        new Vec3f((float)(Math.Cos(angle) * velocity * 2), 0.3f, (float)(Math.Sin(angle) * velocity * 2)))
                    .Life(0.6f)
                    .Gravity(0f)
                    .Size(0.35f, 0.2f)
                    .Quad()
                    .Build());
            }
        }
        #endregion

        #region Ring Effects
        /// <summary>
        /// Ring of evenly spaced particles 0.8 below the center that widens from radius 0.8 at
        /// progress 0 to 2.0 at progress 1, each rising straight up.
        /// </summary>
        private static void SpawnRingChargeServer(ICoreServerAPI sapi, Vec3d center, int color, float progress, IPlayer caster) {
            var rand = sapi.World.Rand;
            float ringSize = 0.8f + progress * 1.2f;
            int count = ChargeCount(progress);

            // 0.002 radians per millisecond, about 2 radians per second, so the ring turns more
            // slowly than the vortex.
            double time = sapi.World.ElapsedMilliseconds * 0.002;
            for (int i = 0; i < count; i++) {
                double angle = time + i * (Math.PI * 2 / count);
                double x = center.X + Math.Cos(angle) * ringSize;
                double z = center.Z + Math.Sin(angle) * ringSize;
                // Vertical jitter of up to ±0.15 around the ring's level.
                double y = center.Y - 0.8 + (rand.NextDouble() - 0.5) * 0.3;
                var pos = new Vec3d(x, y, z);

                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(color)
                    .Position(pos, pos)
                    .Velocity(new Vec3f(0, 0.05f, 0), new Vec3f(0, 0.15f, 0))
                    .Life(0.4f)
                    .Gravity(0f)
                    .Size(0.25f, 0.15f)
                    .Quad()
                    .Build(), caster);
            }
        }

        /// <summary>
        /// Client copy of SpawnRingChargeServer without the caster.
        /// </summary>
        private static void SpawnRingChargeClient(ICoreClientAPI capi, Vec3d center, int color, float progress) {
            var rand = capi.World.Rand;
            float ringSize = 0.8f + progress * 1.2f;
            int count = ChargeCount(progress);

            double time = capi.World.ElapsedMilliseconds * 0.002;
            for (int i = 0; i < count; i++) {
                double angle = time + i * (Math.PI * 2 / count);
                double x = center.X + Math.Cos(angle) * ringSize;
                double z = center.Z + Math.Sin(angle) * ringSize;
                double y = center.Y - 0.8 + (rand.NextDouble() - 0.5) * 0.3;
                var pos = new Vec3d(x, y, z);

                capi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(color)
                    .Position(pos, pos)
                    .Velocity(new Vec3f(0, 0.05f, 0), new Vec3f(0, 0.15f, 0))
                    .Life(0.4f)
                    .Gravity(0f)
                    .Size(0.25f, 0.15f)
                    .Quad()
                    .Build());
            }
        }

        /// <summary>
        /// Three concentric rings at the ring charge's height, with evenly spaced particles and no
        /// time offset, so every burst has the same angular layout and only the height jitter
        /// changes.
        /// </summary>
        private static void SpawnRingBurstClient(ICoreClientAPI capi, Vec3d center, int color) {
            var rand = capi.World.Rand;
            for (int ring = 0; ring < 3; ring++) {
                // Rings 0, 1 and 2 get radii 1.0, 1.8 and 2.6 with 5, 7 and 9 particles, 21 in
                // all.
                float ringSize = 1f + ring * 0.8f;
                int ringParticles = 5 + ring * 2;
                for (int i = 0; i < ringParticles; i++) {
                    // Outward velocity follows each particle's angle: 0.2 horizontal in the first
                    // vector and 0.4 in the second.
                    double angle = i * (Math.PI * 2 / ringParticles);
                    double x = center.X + Math.Cos(angle) * ringSize;
                    double z = center.Z + Math.Sin(angle) * ringSize;
                    double y = center.Y - 0.8 + (rand.NextDouble() - 0.5) * 0.2;
                    var pos = new Vec3d(x, y, z);
                    capi.World.SpawnParticles(new ParticleEffectBuilder()
                        .Count(1, 1)
                        .Color(color)
                        .Position(pos, pos)
                        .Velocity(
                            new Vec3f((float)Math.Cos(angle) * 0.2f, 0.05f, (float)Math.Sin(angle) * 0.2f),
                            new Vec3f((float)Math.Cos(angle) * 0.4f, 0.1f, (float)Math.Sin(angle) * 0.4f))
                        .Life(0.5f)
                        .Gravity(0f)
                        .Size(0.3f, 0.15f)
                        .Quad()
                        .Build());
                }
            }
        }
        #endregion

        #region Pillar Effects
        /// <summary>
        /// Scatters particles over a square footprint just under the center and gives them a
        /// vertical span and upward speed that grow with progress.
        /// </summary>
        private static void SpawnPillarChargeServer(ICoreServerAPI sapi, Vec3d center, int color, float progress, IPlayer caster) {
            var rand = sapi.World.Rand;
            // Height runs from 1 to 3 and footprint width from 0.6 to 0.9 as progress goes from 0
            // to 1.
            float pillarHeight = 1f + progress * 2f;
            float pillarWidth = 0.6f + progress * 0.3f;
            int count = ChargeCount(progress);

            for (int i = 0; i < count; i++) {
                // Offsets fall within ±width/2; for example, width 0.6 gives up to ±0.3 on each
                // axis.
                double offsetX = (rand.NextDouble() - 0.5) * pillarWidth;
                double offsetZ = (rand.NextDouble() - 0.5) * pillarWidth;
                double startY = center.Y - 0.8 + rand.NextDouble() * 0.3;
                // Start lies 0.8 to 0.5 below the center, and the top of the span is a random
                // fraction of the full pillar height above it, so particles from one call reach
                // different heights.
                double endY = startY + pillarHeight * rand.NextDouble();
                var pos = new Vec3d(center.X + offsetX, startY, center.Z + offsetZ);

                // The second position keeps X and Z and raises only Y, making the span vertical;
                // upward speed is 0.3–0.6 at progress 0 and 0.6–1.0 at progress 1.
                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(color)
                    .Position(pos, new Vec3d(pos.X, endY, pos.Z))
                    .Velocity(new Vec3f(0, 0.3f + (float)progress * 0.3f, 0), new Vec3f(0, 0.6f + (float)progress * 0.4f, 0))
                    .Life(0.6f)
                    .Gravity(-0.02f)
                    .Size(0.2f + progress * 0.1f, 0.15f)
                    .Quad()
                    .Build(), caster);
            }
        }

        /// <summary>
        /// Client copy of SpawnPillarChargeServer without the caster.
        /// </summary>
        private static void SpawnPillarChargeClient(ICoreClientAPI capi, Vec3d center, int color, float progress) {
            var rand = capi.World.Rand;
            float pillarHeight = 1f + progress * 2f;
            float pillarWidth = 0.6f + progress * 0.3f;
            int count = ChargeCount(progress);

            for (int i = 0; i < count; i++) {
                double offsetX = (rand.NextDouble() - 0.5) * pillarWidth;
                double offsetZ = (rand.NextDouble() - 0.5) * pillarWidth;
                double startY = center.Y - 0.8 + rand.NextDouble() * 0.3;
                double endY = startY + pillarHeight * rand.NextDouble();
                var pos = new Vec3d(center.X + offsetX, startY, center.Z + offsetZ);

                capi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(color)
                    .Position(pos, new Vec3d(pos.X, endY, pos.Z))
                    .Velocity(new Vec3f(0, 0.3f + (float)progress * 0.3f, 0), new Vec3f(0, 0.6f + (float)progress * 0.4f, 0))
                    .Life(0.6f)
                    .Gravity(-0.02f)
                    .Size(0.2f + progress * 0.1f, 0.15f)
                    .Quad()
                    .Build());
            }
        }

        /// <summary>
        /// Bursts from a square 0.8 wide, 0.5 below the center. Horizontal velocity is half of,
        /// then all of, each particle's offset, so particles farther from the axis spread faster;
        /// vertical speed is 0.5 in the first vector and 1.2 in the second.
        /// </summary>
        private static void SpawnPillarBurstClient(ICoreClientAPI capi, Vec3d center, int color) {
            var rand = capi.World.Rand;
            for (int i = 0; i < BurstCount; i++) {
                double offsetX = (rand.NextDouble() - 0.5) * 0.8;
                double offsetZ = (rand.NextDouble() - 0.5) * 0.8;
                var pos = new Vec3d(center.X + offsetX, center.Y - 0.5, center.Z + offsetZ);
                capi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(color)
                    .Position(pos, pos)
                    .Velocity(
                        new Vec3f((float)offsetX * 0.5f, 0.5f, (float)offsetZ * 0.5f),
                        new Vec3f((float)offsetX * 1f, 1.2f, (float)offsetZ * 1f))
                    .Life(0.8f)
                    .Gravity(-0.05f)
                    .Size(0.35f, 0.2f)
                    .Quad()
                    .Build());
            }
        }
        #endregion

        #region Aura Effects
        /// <summary>
        /// A cloud of particles in a cylindrical band around the center that drifts upward faster
        /// as progress grows.
        /// </summary>
        private static void SpawnAuraChargeServer(ICoreServerAPI sapi, Vec3d center, int color, float progress, IPlayer caster) {
            var rand = sapi.World.Rand;
            int count = ChargeCount(progress);
            float cloudSize = 0.8f + progress * 0.4f;

            for (int i = 0; i < count; i++) {
                double theta = rand.NextDouble() * Math.PI * 2;
                double y = center.Y - 0.5 + rand.NextDouble() * 1.8;
                // Radius starts at 0.4, so no particle spawns on the axis; cloudSize widens the
                // band from 0.4–1.2 at progress 0 to 0.4–1.6 at progress 1. Heights cover 0.5
                // below to 1.3 above the center.
                double r = 0.4 + rand.NextDouble() * cloudSize;
                double x = center.X + Math.Cos(theta) * r;
                double z = center.Z + Math.Sin(theta) * r;
                var pos = new Vec3d(x, y, z);

                // Upward speed is 0.03–0.08 at progress 0 and 0.08–0.18 at progress 1.
                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(color)
                    .Position(pos, pos)
                    .Velocity(new Vec3f(0, 0.03f + (float)progress * 0.05f, 0), new Vec3f(0, 0.08f + (float)progress * 0.1f, 0))
                    .Life(0.5f)
                    .Gravity(0f)
                    .Size(0.2f + progress * 0.12f, 0.15f)
                    .Quad()
                    .Build(), caster);
            }
        }

        /// <summary>
        /// Client copy of SpawnAuraChargeServer without the caster.
        /// </summary>
        private static void SpawnAuraChargeClient(ICoreClientAPI capi, Vec3d center, int color, float progress) {
            var rand = capi.World.Rand;
            int count = ChargeCount(progress);
            float cloudSize = 0.8f + progress * 0.4f;

            for (int i = 0; i < count; i++) {
                double theta = rand.NextDouble() * Math.PI * 2;
                double y = center.Y - 0.5 + rand.NextDouble() * 1.8;
                double r = 0.4 + rand.NextDouble() * cloudSize;
                double x = center.X + Math.Cos(theta) * r;
                double z = center.Z + Math.Sin(theta) * r;
                var pos = new Vec3d(x, y, z);

                capi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(color)
                    .Position(pos, pos)
                    .Velocity(new Vec3f(0, 0.03f + (float)progress * 0.05f, 0), new Vec3f(0, 0.08f + (float)progress * 0.1f, 0))
                    .Life(0.5f)
                    .Gravity(0f)
                    .Size(0.2f + progress * 0.12f, 0.15f)
                    .Quad()
                    .Build());
            }
        }

        /// <summary>
        /// Burst in a band 0.3 to 0.8 from the axis and from 0.5 below to 1.0 above the center,
        /// each particle pushed outward along its own angle.
        /// </summary>
        private static void SpawnAuraBurstClient(ICoreClientAPI capi, Vec3d center, int color) {
            var rand = capi.World.Rand;
            for (int i = 0; i < BurstCount; i++) {
                double angle = rand.NextDouble() * Math.PI * 2;
                double y = center.Y - 0.5 + rand.NextDouble() * 1.5;
                double r = 0.3 + rand.NextDouble() * 0.5;
                double x = center.X + Math.Cos(angle) * r;
                double z = center.Z + Math.Sin(angle) * r;
                var pos = new Vec3d(x, y, z);

                // A random factor of 0.3–0.6 that sets the outward speed; the first velocity
                // vector uses half of it.
                float ringSize = 0.3f + (float)rand.NextDouble() * 0.3f;
                capi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(color)
                    .Position(pos, pos)
                    .Velocity(
                        new Vec3f((float)Math.Cos(angle) * ringSize * 0.5f, 0.05f, (float)Math.Sin(angle) * ringSize * 0.5f),
                        new Vec3f((float)Math.Cos(angle) * ringSize, 0.2f, (float)Math.Sin(angle) * ringSize))
                    .Life(0.6f)
                    .Gravity(0f)
                    .Size(0.3f, 0.15f)
                    .Quad()
                    .Build());
            }
        }
        #endregion
    }
}
