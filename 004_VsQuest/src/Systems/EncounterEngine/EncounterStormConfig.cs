using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Configuration for encounter storm visuals and difficulty ramping.
    /// </summary>
    public class EncounterStormConfig
    {
        /// <summary>
        /// Storm particle color.
        /// </summary>
        public int particleColor = -3634102;

        /// <summary>
        /// Number of storm particles spawned per second at base level.
        /// </summary>
        public int baseParticleCount = 5;

        /// <summary>
        /// Maximum number of storm particles at peak intensity.
        /// </summary>
        public int maxParticleCount = 30;

        /// <summary>
        /// Horizontal radius around the anchor for storm particle spawn.
        /// </summary>
        public float stormRadius = 30f;

        /// <summary>
        /// Vertical height above the anchor for storm particle spawn.
        /// </summary>
        public float stormHeight = 20f;

        /// <summary>
        /// Sound asset path for the storm.
        /// </summary>
        public string ambientSound = "game:sounds/environment/wind";

        /// <summary>
        /// Maximum sound volume at peak intensity (0.0–1.0).
        /// </summary>
        public float maxSoundVolume = 0.6f;

        /// <summary>
        /// Sound propagation range in blocks.
        /// </summary>
        public float soundRange = 48f;

        /// <summary>
        /// Maximum fog density at peak intensity (0.0 = no fog, 1.0 = fully opaque).
        /// </summary>
        public float maxFogDensity = 0.8f;

        /// <summary>
        /// Storm intensity when the encounter first starts (0.0–1.0).
        /// </summary>
        public float baseStormIntensity = 0.2f;

        /// <summary>
        /// Number of waves over which the storm ramps from base to max intensity.
        /// </summary>
        public int endlessRampWaves = 10;

        /// <summary>
        /// Maximum darkness at peak intensity (affects DarkLevel, 0.0 = no darkness).
        /// </summary>
        public float maxDarkness = 0.5f;

        /// <summary>
        /// Storm fog color tint (R, G, B in 0–1 range).
        /// </summary>
        public float[] fogColor = new float[] { 0.7882353f, 0.6666667f, 0.2901961f };

        /// <summary>
        /// Maximum screen shake intensity at peak storm level.
        /// </summary>
        public float maxScreenShake = 2f;

        /// <summary>
        /// Duration of each individual screen shake pulse.
        /// </summary>
        public float screenShakeDurationSeconds = 1f;

        /// <summary>
        /// Whether this storm should forcibly override all weather effects and apply 
        /// the configured weather pattern codes.
        /// </summary>
        public bool overrideWeather = true;

        /// <summary>
        /// Specific weather pattern code to apply locally during the storm (e.g. "overcast").
        /// If empty or null, local weather isn't changed.
        /// </summary>
        public string weatherPatternCode = null;

        /// <summary>
        /// Specific wind pattern code to apply locally during the storm (e.g. "strongwind").
        /// If empty or null, local wind isn't changed.
        /// </summary>
        public string windPatternCode = null;

        /// <summary>
        /// Whether to restore the original weather pattern when the encounter finishes or times out.
        /// </summary>
        public bool restoreWeatherOnEnd = true;
    }
}
