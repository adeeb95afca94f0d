/*
 * Drives a server-side two-phase motion loop from OnGameTick, using a countdown timer. Initialize
 * reads every range from the behavior attributes and starts with a random pause. Each time the
 * timer expires, the phase flips. A dart picks a random direction and speed and may start a burst
 * of follow-up darts; a pause waits a full pause, or only a short gap while darts remain in the
 * burst. During a dart, motion and yaw are overwritten every tick, with a ground check that turns
 * downward darts upward.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    // Flitting motion: hold still for a random pause, then dart at a random
    // vector for a moment — bursts with short gaps when chaining. Server
    // velocity is driven straight into the entity's motion, so no navigation
    // or pathfinding is involved.
    public class EntityBehaviorErraticDart : EntityBehavior
    {
        public EntityBehaviorErraticDart(Entity entity) : base(entity) { }
        public override string PropertyName() => "erraticdart";

        float pauseMin, pauseMax, dartMin, dartMax;
        float speedMin, speedMax, maxVertical, minGroundGap;
        float burstChance, burstGapMin, burstGapMax;
        int burstMin, burstMax;
        /// <summary>
        /// Counts the follow-up darts still owed in the current burst; it is 0 outside a burst.
        /// </summary>
        int burstLeft;
        float timer;
        bool darting;
        double speed;
        /// <summary>
        /// Reused unit direction for the current dart, combined with speed when the motion is set.
        /// </summary>
        readonly Vec3d dir = new Vec3d();

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            pauseMin = attributes["pauseMinSec"].AsFloat(3f);
            pauseMax = attributes["pauseMaxSec"].AsFloat(8f);
            dartMin = attributes["dartMinSec"].AsFloat(0.5f);
            dartMax = attributes["dartMaxSec"].AsFloat(1.8f);
            speedMin = attributes["speedMin"].AsFloat(0.03f);
            speedMax = attributes["speedMax"].AsFloat(0.12f);
            maxVertical = attributes["maxVertical"].AsFloat(0.35f);
            minGroundGap = attributes["minGroundGap"].AsFloat(0.6f);
            burstChance = attributes["burstChance"].AsFloat(0f);
            burstMin = attributes["burstMin"].AsInt(2);
            burstMax = attributes["burstMax"].AsInt(3);
            burstGapMin = attributes["burstGapMinSec"].AsFloat(0.1f);
            burstGapMax = attributes["burstGapMaxSec"].AsFloat(0.35f);
            timer = Rand(pauseMin, pauseMax);
        }

        /// <summary>
        /// Returns a uniform value in [a, b). If b is below a, the span is clamped to 0 and a is
        /// returned.
        /// </summary>
        float Rand(float a, float b) => a + (float)entity.World.Rand.NextDouble() * System.Math.Max(0f, b - a);

        public override void OnGameTick(float deltaTime)
        {
            // Client copies never move the entity themselves; only the live server entity is
            // driven.
            if (entity.Api.Side != EnumAppSide.Server || !entity.Alive) return;

            timer -= deltaTime;
            if (timer <= 0)
            {
                darting = !darting;
                if (darting)
                {
                    // A pending burst is consumed first, so a new burst can start only after the
                    // previous one ends.
                    if (burstLeft > 0) burstLeft--;
                    else if (burstChance > 0 && entity.World.Rand.NextDouble() < burstChance)
                        burstLeft = entity.World.Rand.Next(burstMin, burstMax + 1) - 1;

                    double yaw = entity.World.Rand.NextDouble() * GameMath.TWOPI;
                    double vy = (entity.World.Rand.NextDouble() * 2 - 1) * maxVertical;
                    // The vertical part is drawn before normalizing, so the climb angle stays
                    // shallow. A vy of 0.35 becomes about 0.33 after normalizing.
                    dir.Set(System.Math.Cos(yaw), vy, System.Math.Sin(yaw));
                    dir.Normalize();
                    speed = Rand(speedMin, speedMax);
                    timer = Rand(dartMin, dartMax);
                }
                else timer = burstLeft > 0 ? Rand(burstGapMin, burstGapMax) : Rand(pauseMin, pauseMax);
            }

            // While paused, motion is not touched, so other systems control the entity's movement.
            if (!darting) return;

            // Flip downward darts back up over solid ground.
            Vintagestory.API.Common.Entities.EntityPos pos = entity.Pos;
            // The ground check looks at the block minGroundGap below the entity's position.
            var block = entity.World.BlockAccessor.GetBlock(new BlockPos((int)System.Math.Floor(pos.X), (int)System.Math.Floor(pos.Y - minGroundGap), (int)System.Math.Floor(pos.Z), pos.Dimension));
            // Any solid face on that block counts as ground and reflects a downward dart upward;
            // upward and level darts are left as they are.
            if (dir.Y < 0 && block != null && block.SideSolid.Any) dir.Y = -dir.Y;

            pos.Motion.Set(dir.X * speed, dir.Y * speed, dir.Z * speed);
            // Yaw uses Atan2 of X over Z so the entity faces along its dart direction.
            pos.Yaw = (float)System.Math.Atan2(dir.X, dir.Z);
        }
    }
}
