using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Head controller that smoothly rotates an agent's head toward a target using Head/Neck
    /// bone offsets. The animation manager calls it every frame, so the rotation is
    /// recomputed per frame (instead of being snapped to a one-tick delta).
    /// </summary>
    public class LookAtPlayerHeadController : IHeadController
    {
        // Configuration
        private readonly IAnimationManager animationManager;
        /// <summary>
        /// Also used per frame, so the head eases toward the tick-smoothed angles a second time.
        /// </summary>
        private readonly float smoothSpeed;

        // Target (set from OnGameTick on the client thread)
        private float targetYawOffset = 0f;
        private float targetPitchOffset = 0f;

        /// <summary>
        /// Current smoothed yaw (degrees).
        /// </summary>
        public float YawOffset { get; set; }

        /// <summary>
        /// Current smoothed pitch (degrees).
        /// </summary>
        public float PitchOffset { get; set; }

        // Reusable pose handles, resolved lazily from the animator
        private IAnimator? lastAnimator = null;
        private ElementPose? headPose = null;
        private ElementPose? neckPose = null;

        /// <summary>
        /// Distribution factors for spreading the rotation over head and neck.
        /// </summary>
        private const float HeadYOffsetFactor = 0.45f;
        private const float HeadZOffsetFactor = 0.35f;
        private const float NeckYOffsetFactor = 0.35f;
        private const float NeckZOffsetFactor = 0.4f;

        public LookAtPlayerHeadController(IAnimationManager animationManager, float smoothSpeed)
        {
            this.animationManager = animationManager;
            this.smoothSpeed = smoothSpeed;
        }

        /// <summary>
        /// Sets the target View angles. Must be called from the client thread that owns the
        /// entity (i.e. OnGameTick); the smoothing loop will read it on the next OnFrame.
        /// </summary>
        public void SetTarget(float yawDeg, float pitchDeg)
        {
            this.targetYawOffset = yawDeg;
            this.targetPitchOffset = pitchDeg;
        }

        public void OnFrame(float dt)
        {
            IAnimator? animator = this.animationManager?.Animator;

            // Refresh cached bone handles if the animator instance changed
            if (animator != lastAnimator)
            {
                headPose = null;
                neckPose = null;
                lastAnimator = animator;
            }

            if (headPose == null || neckPose == null)
            {
                // Without a head bone nothing is applied this frame; the lookup is retried on
                // later frames.
                if (!EnsurePoses()) {
                    return;
                }
            }

            if (smoothSpeed > 0f && dt > 0f)
            {
                // Per-frame easing capped at 1; a zero speed or zero frame time snaps straight to
                // the target.
                float smooth = (float)Math.Min(1f, dt * smoothSpeed);
                YawOffset += (targetYawOffset - YawOffset) * smooth;
                PitchOffset += (targetPitchOffset - PitchOffset) * smooth;
            }
            else
            {
                YawOffset = targetYawOffset;
                PitchOffset = targetPitchOffset;
            }

            // Reset bones first — lets idle/walk animations play normally when not facing the
            // player, and idle back here every frame to avoid one-tick snap-back.
            headPose.degOffY = 0f;
            headPose.degOffZ = 0f;
            if (neckPose != null)
            {
                neckPose.degOffY = 0f;
                neckPose.degOffZ = 0f;
            }

            // Apply only when there is meaningful offset
            if (Math.Abs(YawOffset) < 0.001f && Math.Abs(PitchOffset) < 0.001f)
            {
                return;
            }

            // Distribute yaw across neck and head. In Vintagestory, degOffY (around Y-up) rotates
            // the head left/right (yaw); degOffZ rotates it up/down (pitch).
            headPose.degOffY = YawOffset * HeadYOffsetFactor;
            headPose.degOffZ = PitchOffset * HeadZOffsetFactor;
            if (neckPose != null)
            {
                neckPose.degOffY = YawOffset * NeckYOffsetFactor;
                neckPose.degOffZ = PitchOffset * NeckZOffsetFactor;
            }
        }

        private bool EnsurePoses()
        {
            IAnimator? animator = this.animationManager?.Animator;
            if (animator == null) return false;

            // Lookup is case-insensitive; the lowercase retry only matters if the first call
            // threw.
            headPose = FindPose(animator, "Head") ?? FindPose(animator, "head");
            neckPose = FindPose(animator, "Neck") ?? FindPose(animator, "neck");
            // The neck is optional; only a missing head counts as failure.
            return headPose != null;
        }

        private static ElementPose? FindPose(IAnimator animator, string name)
        {
            try
            {
                // Any exception is treated as the bone being absent.
                return animator.GetPosebyName(name, StringComparison.InvariantCultureIgnoreCase);
            }
            catch
            {
                return null;
            }
        }
    }
}
