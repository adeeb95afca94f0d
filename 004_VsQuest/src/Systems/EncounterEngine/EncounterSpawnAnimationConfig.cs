using System;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Configuration for the boss spawn animation.
    /// </summary>
    public class EncounterSpawnAnimationConfig
    {
        /// <summary>
        /// Duration of the animation in seconds.
        /// </summary>
        public double durationSeconds = 12.0;

        /// <summary>
        /// Range at which the animation triggers near the player.
        /// </summary>
        public float triggerRange = 8f;

        /// <summary>
        /// Sound volume (0-100).
        /// </summary>
        public float soundVolume = 32f;

        /// <summary>
        /// Sound pitch (0.5-2.0).
        /// </summary>
        public float soundPitch = 0.8f;

        /// <summary>
        /// Particle spawn radius.
        /// </summary>
        public float particleRadius = 3f;

        /// <summary>
        /// Particle spawn height.
        /// </summary>
        public float particleHeight = 5f;

        /// <summary>
        /// Particle intensity level (1-3).
        /// </summary>
        public int particleIntensity = 1;

        /// <summary>
        /// Screen shake intensity.
        /// </summary>
        public float screenShake = 0.6f;

        /// <summary>
        /// Optional sound effect asset path.
        /// </summary>
        public string sound;

        /// <summary>
        /// Optional particle effect type name.
        /// </summary>
        public string particleType;

        /// <summary>
        /// Particle RGBA color.
        /// </summary>
        public int particleColor;

        /// <summary>
        /// Chat message key displayed at animation start.
        /// </summary>
        public string chatMessageKey;

        /// <summary>
        /// Only duration and trigger range are checked; sound, particle and message fields may be
        /// left unset.
        /// </summary>
        public bool IsValid()
        {
            return durationSeconds > 0 && triggerRange > 0;
        }
    }
}
