using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Makes an entity exist only inside a daily hour window (default 8 pm to 6 am) and
    /// vanish with a faint dark puff and a breakdimension sound when the window closes.
    ///
    /// If the watched attribute <see cref="DespawnAtKey"/> is set (total game hours), it
    /// replaces the hour window: the entity stays until that time has passed.
    /// Entities in the aggressive emotion state or mounted are never removed.
    ///
    /// JSON:
    /// <code>{"code":"nightonly","fromHour":20,"toHour":6}</code>
    /// </summary>
    public class EntityBehaviorNightOnly : EntityBehavior
    {
        /// <summary>
        /// Stored in watched attributes so the value persists with the entity and reaches clients.
        /// </summary>
        public const string DespawnAtKey = "brinevan:despawnAtHours";

        private float fromHour;
        private float toHour;
        private float sinceCheck;

        public EntityBehaviorNightOnly(Entity entity) : base(entity) { }

        public override string PropertyName() => "nightonly";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            fromHour = attributes["fromHour"].AsFloat(20f);
            toHour = attributes["toHour"].AsFloat(6f);
        }

        /// <summary>Window can wrap past midnight (from &gt; to), which is the default.</summary>
        public static bool InHours(float hour, float from, float to) =>
            from <= to ? hour >= from && hour < to : hour >= from || hour < to;

        public override void OnGameTick(float deltaTime)
        {
            if (entity.Api.Side != EnumAppSide.Server || !entity.Alive) return;

            // Checked every 5 seconds of accumulated tick time, not every tick.
            sinceCheck += deltaTime;
            const float interval = 5f;
            if (sinceCheck < interval) return;
            sinceCheck = 0f;

            double day = entity.WatchedAttributes.GetDouble(DespawnAtKey, 0);
            // A positive despawn time overrides the hour window; zero or absent means use the
            // hours.
            bool inDay = day > 0
                ? entity.World.Calendar.TotalHours < day
                : InHours(entity.World.Calendar.HourOfDay, fromHour, toHour);
            if (inDay) return;

            // Keep entities that are fighting or mounted.
            if (entity.GetBehavior<EntityBehaviorEmotionStates>()?.IsInEmotionState("aggressiveondamage") == true)
            {
                return;
            }
            if (entity.GetBehavior<EntityBehaviorRidesEntity>()?.IsMounted == true) return;

            // Faint dark puff and the travel sound, then despawn.
            Vec3d p = entity.Pos.XYZ.Add(0, entity.SelectionBox.Y2 / 2f, 0);
            var part = new SimpleParticleProperties(
                30, 40,
                ColorUtil.ToRgba(120, 40, 36, 40),
                p.AddCopy(-0.6, -0.8, -0.6), p.AddCopy(0.6, 0.8, 0.6),
                new Vec3f(-0.2f, 0.1f, -0.2f), new Vec3f(0.2f, 0.6f, 0.2f),
                2.5f, -0.02f, 0.6f, 1.4f, EnumParticleModel.Quad)
            {
                SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, 1.2f),
                OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -40),
            };
            entity.World.SpawnParticles(part);
            entity.World.PlaySoundAt(new AssetLocation("game:sounds/effect/translocate-breakdimension"), p.X, p.Y, p.Z, null, true, 24f, 0.5f);
            // Removed as a despawn, not a kill, so death rewards such as kill currency tied to a
            // killer do not apply.
            entity.Die(EnumDespawnReason.Removed, null);
        }
    }
}
