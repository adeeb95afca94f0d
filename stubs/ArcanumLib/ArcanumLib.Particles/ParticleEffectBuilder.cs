// Stand-in of the maker's type ArcanumLib.Particles.ParticleEffectBuilder: a fluent builder of one particle burst
// (count, colour, box, velocity, life, gravity, size, model); Build gives the properties the world spawns.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ArcanumLib.Particles
{
    public class ParticleEffectBuilder
    {
        /// <summary>The built burst, handed to IWorldAccessor.SpawnParticles.</summary>
        public class ParticleEffect : IParticlePropertiesProvider
        {
            public int MinCount, MaxCount, Color;
            public Vec3d MinPos, MaxPos;
            public Vec3f MinVelocity, MaxVelocity;
            public float Outward, LifeLength, GravityEffect, MinSize, MaxSize;
            public EnumParticleModel Model;
            public EvolvingNatFloat OpacityEvolve;
            public bool SelfPropelled;
        }

        private int minCount = 1, maxCount = 1, color = ColorUtil.WhiteArgb;
        private Vec3d minPos = new Vec3d(), maxPos = new Vec3d();
        private Vec3f minVel = new Vec3f(), maxVel = new Vec3f();
        private float outward, life = 1f, gravity, minSize = 0.2f, maxSize = 0.2f;
        private EnumParticleModel model = EnumParticleModel.Quad;

        public ParticleEffectBuilder Count(int min, int max) { minCount = min; maxCount = Math.Max(min, max); return this; }
        public ParticleEffectBuilder Color(int rgba) { color = rgba; return this; }
        public ParticleEffectBuilder Position(Vec3d min, Vec3d max) { minPos = min?.Clone() ?? new Vec3d(); maxPos = max?.Clone() ?? minPos.Clone(); return this; }
        public ParticleEffectBuilder Position(Vec3d center, float spread)
        {
            var c = center ?? new Vec3d();
            minPos = new Vec3d(c.X - spread, c.Y - spread, c.Z - spread);
            maxPos = new Vec3d(c.X + spread, c.Y + spread, c.Z + spread);
            return this;
        }
        public ParticleEffectBuilder Velocity(Vec3f min, Vec3f max) { minVel = min?.Clone() ?? new Vec3f(); maxVel = max?.Clone() ?? minVel.Clone(); return this; }
        public ParticleEffectBuilder VelocityUp(float min, float max) { minVel = new Vec3f(0, min, 0); maxVel = new Vec3f(0, max, 0); return this; }
        public ParticleEffectBuilder VelocityOutward(float speed) { outward = speed; minVel = new Vec3f(-speed, 0, -speed); maxVel = new Vec3f(speed, speed * 0.5f, speed); return this; }
        public ParticleEffectBuilder Life(float seconds) { life = seconds; return this; }
        public ParticleEffectBuilder Gravity(float effect) { gravity = effect; return this; }
        public ParticleEffectBuilder Size(float min, float max) { minSize = min; maxSize = max; return this; }
        public ParticleEffectBuilder Delay(float seconds) { delay = seconds; return this; }
        float delay;
        public ParticleEffectBuilder Quad() { model = EnumParticleModel.Quad; return this; }
        public ParticleEffectBuilder Cube() { model = EnumParticleModel.Cube; return this; }

        public ParticleEffect Build() => new ParticleEffect
        {
            MinCount = minCount, MaxCount = maxCount, Color = color,
            MinPos = minPos.Clone(), MaxPos = maxPos.Clone(), MinVelocity = minVel.Clone(), MaxVelocity = maxVel.Clone(),
            Outward = outward, LifeLength = life, GravityEffect = gravity, MinSize = minSize, MaxSize = maxSize, Model = model
        };

        public void Spawn(ICoreAPI api) => api?.World?.SpawnParticles(Build());
    }
}
