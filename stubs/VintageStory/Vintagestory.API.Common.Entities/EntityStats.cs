// Stand-in of the game's type Vintagestory.API.Common.Entities.EntityStats: an entity's stats (walkspeed, healingeffectivness...): per stat a set of coded modifiers, blended by adding them to the base.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.API.Common.Entities
{
    public class EntityStats : IEnumerable<KeyValuePair<string, EntityFloatStats>>
    {
        /// <summary>Each registered or modified stat with a snapshot of its modifiers.</summary>
        public IEnumerator<KeyValuePair<string, EntityFloatStats>> GetEnumerator()
        {
            foreach (var name in bases.Keys.Union(stats.Keys).ToList())
            {
                var fs = new EntityFloatStats { BaseValue = bases.TryGetValue(name, out var b) ? b : 1f };
                if (stats.TryGetValue(name, out var mods)) foreach (var kv in mods) fs.ValuesByKey[kv.Key] = new EntityStat<float> { Value = kv.Value };
                yield return new KeyValuePair<string, EntityFloatStats>(name, fs);
            }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        private readonly Dictionary<string, Dictionary<string, float>> stats = new Dictionary<string, Dictionary<string, float>>();
        private readonly Dictionary<string, float> bases = new Dictionary<string, float>();

        public EntityStats Register(string stat, float baseValue = 1f) { bases[stat] = baseValue; return this; }

        /// <summary>
        /// The persistent argument is ignored, and modifiers live only in this object. The game
        /// keeps them in the entity's watched attributes and saves the persistent ones.
        /// </summary>
        public EntityStats Set(string stat, string code, float value, bool persistent = false)
        {
            if (stat == null || code == null) return this;
            if (!stats.TryGetValue(stat, out var mods)) stats[stat] = mods = new Dictionary<string, float>();
            mods[code] = value;
            return this;
        }

        public EntityStats Remove(string stat, string code)
        {
            if (stat != null && code != null && stats.TryGetValue(stat, out var mods)) mods.Remove(code);
            return this;
        }

        /// <summary>A snapshot of one stat: its base and its modifiers by code.</summary>
        public EntityFloatStats this[string stat]
        {
            get
            {
                var fs = new EntityFloatStats { BaseValue = stat != null && bases.TryGetValue(stat, out var b) ? b : 1f };
                if (stat != null && stats.TryGetValue(stat, out var mods)) foreach (var kv in mods) fs.ValuesByKey[kv.Key] = new EntityStat<float> { Value = kv.Value };
                return fs;
            }
        }
        /// <summary>The base (1 unless registered) plus every modifier of the stat.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public float GetBlended(string category)
        {
            // Every modifier is simply added here, whatever the stat's blend type: base 1 with 0.2
            // and -0.1 gives 1.1. The game blends by each stat's type.
            float value = category != null && bases.TryGetValue(category, out var b) ? b : 1f;
            if (category != null && stats.TryGetValue(category, out var mods)) foreach (var v in mods.Values) value += v;
            return value;
        }
    }
}
