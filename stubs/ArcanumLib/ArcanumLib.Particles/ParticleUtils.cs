// Stand-in of the maker's type ArcanumLib.Particles.ParticleUtils: shaped particle bursts (rings, lines, pillars, spheres...)
// spawned through the world's SpawnParticles; the stand-in world draws none.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace ArcanumLib.Particles
{
    public static class ParticleUtils
    {
        /// <summary>Colours of the themed effects, as RGBA ints.</summary>
        public static class Colors
        {
        public static readonly int AncientDust = ColorUtil.ToRgba(255, 190, 165, 120);
        public static readonly int Arcane = ColorUtil.ToRgba(255, 150, 80, 255);
        public static readonly int ArcaneBright = ColorUtil.ToRgba(255, 200, 150, 255);
        public static readonly int Black = ColorUtil.ToRgba(255, 0, 0, 0);
        public static readonly int Blood = ColorUtil.ToRgba(255, 170, 10, 20);
        public static readonly int BloodDark = ColorUtil.ToRgba(255, 90, 0, 10);
        public static readonly int BoneDust = ColorUtil.ToRgba(255, 200, 190, 165);
        public static readonly int BoneMarrow = ColorUtil.ToRgba(255, 220, 200, 170);
        public static readonly int BoneRage = ColorUtil.ToRgba(255, 230, 80, 50);
        public static readonly int BoneWhite = ColorUtil.ToRgba(255, 235, 225, 200);
        public static readonly int Corruption = ColorUtil.ToRgba(255, 100, 30, 80);
        public static readonly int CryptDeep = ColorUtil.ToRgba(255, 50, 20, 70);
        public static readonly int CryptPurple = ColorUtil.ToRgba(255, 110, 50, 140);
        public static readonly int Fire = ColorUtil.ToRgba(255, 255, 120, 30);
        public static readonly int FireDark = ColorUtil.ToRgba(255, 170, 50, 10);
        public static readonly int Holy = ColorUtil.ToRgba(255, 255, 240, 180);
        public static readonly int HolyGold = ColorUtil.ToRgba(255, 255, 200, 60);
        public static readonly int Ice = ColorUtil.ToRgba(255, 150, 210, 255);
        public static readonly int IceBright = ColorUtil.ToRgba(255, 210, 240, 255);
        public static readonly int Lightning = ColorUtil.ToRgba(255, 200, 220, 255);
        public static readonly int LightningBlue = ColorUtil.ToRgba(255, 90, 150, 255);
        public static readonly int MechaOrange = ColorUtil.ToRgba(255, 255, 140, 40);
        public static readonly int MechaCore = ColorUtil.ToRgba(255, 255, 90, 20);
        public static readonly int MechaSmoke = ColorUtil.ToRgba(255, 70, 65, 60);
        public static readonly int MechaSpark = ColorUtil.ToRgba(255, 255, 220, 120);
        public static readonly int Miasma = ColorUtil.ToRgba(255, 110, 120, 60);
        public static readonly int MiasmaBright = ColorUtil.ToRgba(255, 160, 180, 80);
        public static readonly int Nature = ColorUtil.ToRgba(255, 60, 170, 60);
        public static readonly int NatureBright = ColorUtil.ToRgba(255, 130, 230, 100);
        public static readonly int Nile = ColorUtil.ToRgba(255, 40, 110, 160);
        public static readonly int NileBright = ColorUtil.ToRgba(255, 80, 170, 220);
        public static readonly int NileFoam = ColorUtil.ToRgba(255, 210, 235, 240);
        public static readonly int Poison = ColorUtil.ToRgba(255, 110, 170, 40);
        public static readonly int PoisonBright = ColorUtil.ToRgba(255, 170, 255, 80);
        public static readonly int PoisonGreen = ColorUtil.ToRgba(255, 80, 200, 40);
        public static readonly int Shadow = ColorUtil.ToRgba(255, 40, 20, 50);
        public static readonly int ShadowDeep = ColorUtil.ToRgba(255, 15, 5, 25);
        public static readonly int Smoke = ColorUtil.ToRgba(255, 90, 90, 90);
        public static readonly int StoneGrey = ColorUtil.ToRgba(255, 130, 130, 125);
        public static readonly int ToxicGreen = ColorUtil.ToRgba(255, 120, 255, 60);
        public static readonly int Void = ColorUtil.ToRgba(255, 60, 0, 90);
        public static readonly int White = ColorUtil.ToRgba(255, 255, 255, 255);
        }

        private static void Burst(ICoreAPI api, Vec3d min, Vec3d max, int color, int count, float size, float upMin = 0f, float upMax = 0.2f, float gravity = 0f, float life = 0.8f)
        {
            if (api?.World == null || min == null || max == null || count <= 0) return;
            api.World.SpawnParticles(count, color, min, max, new Vec3f(-0.1f, upMin, -0.1f), new Vec3f(0.1f, upMax, 0.1f), life, gravity, Math.Max(0.05f, size));
        }

        private static Vec3d Lo(Vec3d c, double r, double y0 = 0) => new Vec3d(c.X - r, c.Y + y0, c.Z - r);
        private static Vec3d Hi(Vec3d c, double r, double y1) => new Vec3d(c.X + r, c.Y + y1, c.Z + r);

        public static void SpawnAuraRing(ICoreAPI api, Vec3d center, float radius, int color, int count = 12, float spread = 0.3f)
        {
            if (center == null) return;
            for (int i = 0; i < count; i++)
            {
                double a = 2 * Math.PI * i / Math.Max(1, count);
                var p = new Vec3d(center.X + Math.Cos(a) * radius, center.Y, center.Z + Math.Sin(a) * radius);
                Burst(api, p, p, color, 1, spread);
            }
        }

        public static void SpawnAuraSphere(ICoreAPI api, Vec3d center, float radius, int color, int count = 16, float size = 0.3f)
        {
            if (center == null) return;
            Burst(api, Lo(center, radius, -radius), Hi(center, radius, radius), color, count, size);
        }

        public static void SpawnAuraSphereClient(ICoreAPI api, Vec3d center, float radius, int color, float count = 16, float size = 0.3f)
            => SpawnAuraSphere(api, center, radius, color, (int)count, size);

        public static void SpawnLine(ICoreAPI api, Vec3d start, Vec3d end, int color, int count = 4, float spread = 0.15f)
        {
            if (start == null || end == null) return;
            double len = start.DistanceTo(end);
            int steps = Math.Max(1, (int)(len * count));
            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps;
                var p = new Vec3d(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t, start.Z + (end.Z - start.Z) * t);
                Burst(api, p, p, color, 1, spread);
            }
        }

        public static void SpawnPillar(ICoreAPI api, Vec3d basePos, float height, float radius, int color, int count = 16)
        {
            if (basePos == null) return;
            Burst(api, Lo(basePos, radius), Hi(basePos, radius, height), color, count, 0.3f, 0.1f, 0.4f);
        }

        public static void SpawnShockwave(ICoreAPI api, Vec3d center, float radius, int color, int count = 24, float spread = 0.4f)
            => SpawnAuraRing(api, center, radius, color, count, spread);

        public static void SpawnSpiral(ICoreAPI api, Vec3d center, float radius, float height, int color, int count = 16, float spread = 0.2f)
        {
            if (center == null) return;
            for (int i = 0; i < count; i++)
            {
                double t = (double)i / Math.Max(1, count);
                double a = t * 4 * Math.PI;
                var p = new Vec3d(center.X + Math.Cos(a) * radius, center.Y + t * height, center.Z + Math.Sin(a) * radius);
                Burst(api, p, p, color, 1, spread);
            }
        }

        public static void SpawnRising(ICoreAPI api, Vec3d center, float radius, float height, int color, int count = 12, float size = 0.3f, float speed = 0.1f)
        {
            if (center == null) return;
            Burst(api, Lo(center, radius), Hi(center, radius, height * 0.25), color, count, size, speed, speed * 2);
        }

        public static void SpawnFalling(ICoreAPI api, Vec3d center, float radius, float height, int color, int count = 12, float size = 0.2f)
        {
            if (center == null) return;
            Burst(api, Lo(center, radius, height), Hi(center, radius, height), color, count, size, -0.3f, -0.1f, 0.5f);
        }

        public static void SpawnImpact(ICoreAPI api, Vec3d pos, int color, int count = 10, float size = 0.3f)
        {
            if (pos == null) return;
            Burst(api, Lo(pos, 0.2, 0.2), Hi(pos, 0.2, 0.8), color, count, size, 0.1f, 0.4f, 0.3f);
        }

        public static void SpawnImpact(ICoreAPI api, Entity entity, int color, int count = 10, float size = 0.3f)
        {
            if (entity?.Pos == null) return;
            SpawnImpact(api, entity.Pos.XYZ, color, count, size);
        }

        public static void SpawnEntityAura(ICoreAPI api, Entity entity, int color, int count = 6, float size = 0.3f, float radius = 0.5f)
        {
            if (entity?.Pos == null) return;
            var p = entity.Pos.XYZ;
            Burst(api, Lo(p, radius), Hi(p, radius, entity.CollisionBox?.Y2 ?? 1.8f), color, count, size);
        }

        public static void SpawnEmbers(ICoreAPI api, Vec3d center, float radius, int count = 8, float size = 0.15f)
        {
            if (center == null) return;
            Burst(api, Lo(center, radius), Hi(center, radius, 0.5), Colors.Fire, count, size, 0.05f, 0.3f, -0.02f);
        }

        public static void SpawnExplosion(ICoreAPI api, Vec3d center, float radius, int color, int count = 24)
        {
            if (center == null) return;
            Burst(api, Lo(center, radius * 0.3), Hi(center, radius * 0.3, radius * 0.6), color, count, 0.4f, 0.2f, 0.8f, 0.3f);
        }

        public static void SpawnFireExplosion(ICoreAPI api, Vec3d center, float radius, int intensity = 1)
        {
            SpawnExplosion(api, center, radius, Colors.Fire, 16 * Math.Max(1, intensity));
            SpawnExplosion(api, center, radius * 0.7f, Colors.Smoke, 8 * Math.Max(1, intensity));
        }

        public static void SpawnShadowExplosion(ICoreAPI api, Vec3d center, float radius, int intensity = 1, int color = 0)
            => SpawnExplosion(api, center, radius, color != 0 ? color : Colors.Shadow, 16 * Math.Max(1, intensity));

        public static void SpawnPoisonExplosion(ICoreAPI api, Vec3d center, float radius, int count = 20)
            => SpawnExplosion(api, center, radius, Colors.Poison, count);
    }
}
