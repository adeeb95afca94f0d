using System;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Defines a mob type and count within a wave.
    /// </summary>
    public class WaveMobEntry
    {
        /// <summary>
        /// Presets only replace fields still equal to these defaults, so these values double as
        /// "not set" markers.
        /// </summary>
        public const string DefaultSpawnPattern = "surround";
        public const float DefaultMinDistance = 5f;
        public const float DefaultMaxDistance = 20f;

        public string entityCode;
        public int count = 1;

        /// <summary>
        /// Spawn pattern for this mob type; "surround" by default.
        /// </summary>
        public string spawnPattern = DefaultSpawnPattern;

        /// <summary>
        /// When true, this mob does not count toward wave-clear requirements.
        /// </summary>
        public bool ignoreForWaveClear = false;

        /// <summary>
        /// When true, this mob is despawned when the wave clears.
        /// </summary>
        public bool despawnOnWaveClear = false;

        /// <summary>
        /// Kept equal to DefaultMinDistance and DefaultMaxDistance so that ResolvePreset can tell
        /// an untouched field from an inline value.
        /// </summary>
        public float minDistance = 5;
        public float maxDistance = 20;

        /// <summary>
        /// Optional spawn preset name, resolved from the encounter's spawnPresets registry.
        /// Inline fields take precedence over the preset.
        /// </summary>
        public string spawnPreset;

        /// <summary>
        /// Resolves spawnPreset into this entry's spawn fields, then sets defaults for anything unset.
        /// </summary>
        public void Resolve(EncounterDefinition def)
            => ResolvePreset(ref spawnPattern, ref minDistance, ref maxDistance, spawnPreset, def);

        /// <summary>
        /// Shared spawn-preset resolution.
        /// An inline value wins over the preset; unset inline values fall back to the preset, then defaults.
        /// </summary>
        public static void ResolvePreset(ref string spawnPattern, ref float minDistance, ref float maxDistance, string spawnPreset, EncounterDefinition def)
        {
            if (def?.spawnPresets != null && !string.IsNullOrWhiteSpace(spawnPreset) &&
                def.spawnPresets.TryGetValue(spawnPreset, out var preset) && preset != null)
            {
                // An inline value equal to the default cannot be told apart from an unset one, so
                // the preset wins over it.
                if (spawnPattern == DefaultSpawnPattern && !string.IsNullOrWhiteSpace(preset.spawnPattern))
                    spawnPattern = preset.spawnPattern;
                // Float compare with a tolerance; a preset distance of 0 or less is ignored.
                if (Math.Abs(minDistance - DefaultMinDistance) < 0.001f && preset.minDistance > 0f)
                    minDistance = preset.minDistance;
                if (Math.Abs(maxDistance - DefaultMaxDistance) < 0.001f && preset.maxDistance > 0f)
                    maxDistance = preset.maxDistance;
            }

            if (string.IsNullOrWhiteSpace(spawnPattern)) spawnPattern = DefaultSpawnPattern;
            // Defaults are applied after the preset, so a preset can never leave a non-positive
            // distance.
            if (minDistance <= 0f) minDistance = DefaultMinDistance;
            if (maxDistance <= 0f) maxDistance = DefaultMaxDistance;
            // Example: min 25 with the default max 20 gives max 25, so IsValid's max >= min check
            // holds after resolving.
            if (maxDistance < minDistance) maxDistance = minDistance;
        }

        public bool IsValid()
        {
            if (string.IsNullOrWhiteSpace(entityCode)) return false;
            // A count of 0 is valid; the entry then adds nothing toward killCount.
            if (count < 0) return false;
            if (string.IsNullOrWhiteSpace(spawnPattern)) return false;
            if (minDistance <= 0) return false;
            if (maxDistance <= 0) return false;
            if (maxDistance < minDistance) return false;
            return true;
        }
    }
}
