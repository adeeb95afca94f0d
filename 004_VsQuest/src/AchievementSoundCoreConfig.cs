/*
 * Settings for the achievement sound: an on switch, a volume and a const default asset location.
 */
using VsQuest;

namespace VsQuest
{
    public class AchievementSoundCoreConfig
    {
        /// <summary>
        /// Being a const, this value is fixed at compile time into any code that reads it, and no
        /// settings instance can change it.
        /// </summary>
        public const string DefaultAssetLocation = "brinevan:sounds/achievement";

        public bool Enabled { get; set; } = true;
        public float Volume { get; set; } = 0.8f;
    }
}
