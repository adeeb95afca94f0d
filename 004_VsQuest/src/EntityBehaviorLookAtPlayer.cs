/*
 * Client-only cosmetic behavior that turns an agent's head and neck toward the nearest living
 * player in the same dimension. Each tick it picks a target, rescanning at most every 250 ms or
 * sooner when the cached one dies, changes dimension or leaves range. It then works out a yaw
 * relative to the body's facing and a pitch between eye heights, clamps both, and eases toward
 * them. The eased angles go to a LookAtPlayerHeadController installed on the animation manager,
 * which bends the bones every frame. With no target the head eases back to neutral.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    /// <summary>
    /// A client-side entity behavior that makes an entity's head look at the nearest player.
    /// This behavior is purely cosmetic and runs only on the client.
    /// </summary>
    public class EntityBehaviorLookAtPlayer : EntityBehavior
    {
        // --- ATTRIBUTES ---
        private float range = 10f;
        /// <summary>
        /// Limits in degrees on each side of straight ahead; larger angles are clamped, not
        /// rejected.
        /// </summary>
        private float maxHeadYawDeg = 70f;
        private float maxHeadPitchDeg = 25f;
        /// <summary>
        /// Rate per second for exponential easing: deltaTime times this, capped at 1, is the share
        /// of the remaining gap closed each tick. The same value is also handed to the head
        /// controller.
        /// </summary>
        private float smoothSpeed = 6f;

        // --- INTERNAL STATE ---
        private float currentHeadYawDeg = 0f;
        private float currentHeadPitchDeg = 0f;

        // --- TARGET CACHE ---
        // Searching the surrounding entities every tick per entity is too costly.
        // Cache the nearest player and only re-scan every TargetCacheTtl ticks of 50 ms.
        private EntityPlayer? _cachedTarget;
        private int _targetCacheTick = 0;
        private const int TargetCacheTtl = 5; // ~250ms

        // Reusable head controller that is driven by the animation manager each frame
        private LookAtPlayerHeadController? headController = null;
        private IAnimator? lastAnimator = null;

        public EntityBehaviorLookAtPlayer(Entity entity) : base(entity) { }

        /// <summary>
        /// Returns the property name used to identify this behavior in JSON.
        /// </summary>
        public override string PropertyName() => "lookatplayer";

        public override void OnTesselated()
        {
            base.OnTesselated();

            // Installing here puts the controller in place as soon as the shape is built; the tick
            // repeats the attempt because the animator may not exist yet.
            if (entity is EntityAgent agent && entity.Api?.Side == EnumAppSide.Client)
            {
                EnsureHeadController(agent);
            }
        }

        /// <summary>
        /// Initializes the behavior with parameters from the JSON file.
        /// </summary>
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            this.range = attributes["range"].AsFloat(10.0f);
            this.maxHeadYawDeg = attributes["maxHeadYawDeg"].AsFloat(70.0f);
            this.maxHeadPitchDeg = attributes["maxHeadPitchDeg"].AsFloat(25.0f);
            this.smoothSpeed = attributes["smoothSpeed"].AsFloat(6.0f);
        }

        /// <summary>
        /// Called on every game tick. Drives the smoothed target angles toward the player.
        /// The actual bone bending happens in <see cref="LookAtPlayerHeadController"/>.
        /// </summary>
        public override void OnGameTick(float deltaTime)
        {
            base.OnGameTick(deltaTime);

            if (entity.Api?.Side != EnumAppSide.Client) return;
            if (entity is not EntityAgent agent) return;
            if (entity.Api is not ICoreClientAPI capi) return;

            EnsureHeadController(agent);

            float desiredHeadYawDeg = 0f;
            float desiredHeadPitchDeg = 0f;

            // Find nearest player (cached)
            int tickNow = (int)(capi.World.ElapsedMilliseconds / 50);
            // Example: ElapsedMilliseconds 12,340 gives tick 246, so a target cached at tick 241
            // is rescanned now because 246 - 241 = 5.
            bool needRescan = _cachedTarget == null
                              || (tickNow - _targetCacheTick) >= TargetCacheTtl
                              || !_cachedTarget.Alive
                              || _cachedTarget.Pos.Dimension != entity.Pos.Dimension
                              || (entity.Pos.SquareDistanceTo(_cachedTarget.Pos) > range * range);

            if (needRescan)
            {
                _cachedTarget = FindNearestPlayer(capi, agent);
                _targetCacheTick = tickNow;
            }

            EntityPlayer? target = _cachedTarget;

            if (target != null)
            {
                double entityScaleY = 1.0;
                var clientProps = entity.Properties?.Client;
                if (clientProps != null)
                {
                    entityScaleY = clientProps.Size;
                    // A size under 0.1, including zero or negative, is treated as 1 so the eye
                    // height is not collapsed.
                    if (entityScaleY < 0.1) entityScaleY = 1.0;
                }

                // Only this entity's eye height is scaled by its size; the player's eye height is
                // used as is.
                Vec3d headPos = entity.Pos.XYZ.AddCopy(0, entity.LocalEyePos.Y * entityScaleY, 0);
                Vec3d targetEyePos = target.Pos.XYZ.AddCopy(0, target.LocalEyePos.Y, 0);
                Vec3d direction = targetEyePos - headPos;

                // Atan2(X, Z) gives 0 for a target along +Z and π/2 along +X, and AngleRadDistance
                // turns that into a signed offset from the body yaw. Example: an offset of 1.5 rad
                // is about 86°, which is clamped to 70° with the defaults.
                float desiredYawRad = (float)Math.Atan2(direction.X, direction.Z);
                float yawDeltaRad = GameMath.AngleRadDistance(entity.Pos.Yaw, desiredYawRad);

                desiredHeadYawDeg = yawDeltaRad * GameMath.RAD2DEG;
                desiredHeadYawDeg = GameMath.Clamp(desiredHeadYawDeg, -maxHeadYawDeg, maxHeadYawDeg);

                float horizontalDist = (float)Math.Sqrt(direction.X * direction.X + direction.Z * direction.Z);
                // When the target is almost straight above or below, pitch stays 0 instead of
                // swinging to ±90° and being clamped.
                if (horizontalDist > 0.001f)
                {
                    float pitchRad = (float)Math.Atan2(direction.Y, horizontalDist);
                    desiredHeadPitchDeg = GameMath.Clamp(
                        pitchRad * GameMath.RAD2DEG,
                        -maxHeadPitchDeg,
                        maxHeadPitchDeg);
                }
            }

            // Smooth interpolation
            float smooth = (float)Math.Min(1f, deltaTime * smoothSpeed);
            // Example with deltaTime 0.05 and smoothSpeed 6: smooth is 0.3, so a head at 0° aiming
            // for 40° moves to 12°, then to 20.4°.
            currentHeadYawDeg += (desiredHeadYawDeg - currentHeadYawDeg) * smooth;
            currentHeadPitchDeg += (desiredHeadPitchDeg - currentHeadPitchDeg) * smooth;

            // Push targets to the head controller (applied next render frame)
            headController?.SetTarget(currentHeadYawDeg, currentHeadPitchDeg);
        }

        private void EnsureHeadController(EntityAgent agent)
        {
            IAnimationManager? am = entity.AnimManager;
            if (am == null) return;
            if (am.Animator == null) return; // not yet ready

            // Rebuild when no controller exists, when other code replaced the manager's head
            // controller, or when the animator was swapped; a new controller starts from zero
            // offsets.
            bool needNewController = headController == null
                                     || am.HeadController != headController
                                     || am.Animator != lastAnimator;

            if (!needNewController) return;

            headController = new LookAtPlayerHeadController(am, smoothSpeed);
            am.HeadController = headController;
            lastAnimator = am.Animator;
        }

        private EntityPlayer? FindNearestPlayer(ICoreClientAPI capi, EntityAgent agent)
        {
            EntityPlayer? target = null;
            double rangeSq = range * range;
            // Because the best distance starts at range squared and d must be strictly smaller, a
            // player exactly at the range edge passes the filter but is never chosen.
            double distSq = rangeSq;

            Entity[] nearby = capi.World.GetEntitiesAround(
                agent.Pos.XYZ,
                range,
                range,
                e => e is EntityPlayer
                     && e.Alive
                     && e.Pos.Dimension == agent.Pos.Dimension
                     && agent.Pos.SquareDistanceTo(e.Pos) <= rangeSq);

            if (nearby != null)
            {
                foreach (Entity e in nearby)
                {
                    if (e is not EntityPlayer p) continue;
                    if (p.Pos.Dimension != agent.Pos.Dimension) continue;
                    if (!p.Alive) continue;

                    double d = agent.Pos.SquareDistanceTo(p.Pos);
                    if (d < distSq)
                    {
                        distSq = d;
                        target = p;
                    }
                }
            }

            return target;
        }
    }
}
