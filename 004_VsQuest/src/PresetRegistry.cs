/*
 * Collects particle and sound presets from per-domain preset definitions into two case-insensitive
 * lookup tables. Register merges a definition's entries under domain-qualified keys, GetParticle
 * and GetSound read them back by full key, and Clear empties both tables so a fresh set of
 * definitions can be loaded. Registering an entry under a key that is already present replaces the
 * earlier preset.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace VsQuest
{
    /// <summary>
    /// Registry of named particle/sound presets, keyed by domain-qualified name
    /// (case-insensitive). Keys without a domain get the registering domain prefixed.
    /// </summary>
    public class PresetRegistry
    {
        /// <summary>
        /// Case-insensitive comparer, so "VsQuest:Fire" and "vsquest:fire" name the same entry.
        /// </summary>
        private readonly Dictionary<string, ParticlePreset> particles = new Dictionary<string, ParticlePreset>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, SoundPreset> sounds = new Dictionary<string, SoundPreset>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Read-only views over the live tables, so they reflect later Register and Clear calls.
        /// </summary>
        public IReadOnlyDictionary<string, ParticlePreset> Particles => particles;
        public IReadOnlyDictionary<string, SoundPreset> Sounds => sounds;

        public void Register(string domain, PresetDefinition definition)
        {
            // A blank domain or a null definition registers nothing, so no key can end up with an
            // empty prefix.
            if (string.IsNullOrWhiteSpace(domain) || definition == null) return;
            if (definition.Particles != null)
            {
                foreach (var kvp in definition.Particles)
                {
                    if (string.IsNullOrWhiteSpace(kvp.Key)) continue;
                    // Any key containing a colon is taken as already qualified: with domain
                    // "vsquest", "fire" becomes "vsquest:fire" while "game:smoke" stays as
                    // written.
                    var key = kvp.Key.Contains(":") ? kvp.Key : domain + ":" + kvp.Key;
                    // A null preset value is stored as a default-valued preset, and an existing
                    // entry under the same key is overwritten.
                    particles[key] = kvp.Value ?? new ParticlePreset();
                }
            }
            if (definition.Sounds != null)
            {
                foreach (var kvp in definition.Sounds)
                {
                    if (string.IsNullOrWhiteSpace(kvp.Key)) continue;
                    var key = kvp.Key.Contains(":") ? kvp.Key : domain + ":" + kvp.Key;
                    sounds[key] = kvp.Value ?? new SoundPreset();
                }
            }
        }

        public ParticlePreset GetParticle(string key)
        {
            // Lookup does no domain prefixing, so callers must pass the full qualified key; a
            // missing key yields null.
            if (string.IsNullOrWhiteSpace(key)) return null;
            particles.TryGetValue(key, out var p);
            return p;
        }

        public SoundPreset GetSound(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            sounds.TryGetValue(key, out var s);
            return s;
        }

        public void Clear()
        {
            particles.Clear();
            sounds.Clear();
        }
    }

    /// <summary>Shape of a presets file.</summary>
    public class PresetDefinition
    {
        [JsonProperty("Particles")]
        public Dictionary<string, ParticlePreset> Particles { get; set; } = new Dictionary<string, ParticlePreset>(StringComparer.OrdinalIgnoreCase);

        [JsonProperty("Sounds")]
        public Dictionary<string, SoundPreset> Sounds { get; set; } = new Dictionary<string, SoundPreset>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Named particle visual (color, kind, radius, count, intensity, offsetY).
    /// kind defaults to aurasphere.
    /// </summary>
    public class ParticlePreset
    {
        public string Color { get; set; }
        public string Kind { get; set; } = "aurasphere";
        public float Radius { get; set; } = 1f;
        public int Count { get; set; } = 8;
        public float Intensity { get; set; } = 0.3f;
        public float OffsetY { get; set; } = 0f;
    }

    /// <summary>
    /// Named sound: asset path, volume (1), range (32) and dual playback (false).
    /// </summary>
    public class SoundPreset
    {
        public string Path { get; set; }
        public float Volume { get; set; } = 1f;
        public float Range { get; set; } = 32f;
        public bool Dual { get; set; } = false;
    }
}
