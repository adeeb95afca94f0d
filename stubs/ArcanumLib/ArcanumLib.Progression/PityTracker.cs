// Stand-in of the maker's type ArcanumLib.Progression.PityTracker: per player and definition, counts opens since each quality tier and guarantees a tier once its rule's count is reached; saved with the world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Server;

namespace ArcanumLib.Progression
{
    public class PityTracker : IPityTracker
    {
        public const string DefaultSaveKey = "arcanumlib:pity";

        /// <summary>The tracker created last (the live one).</summary>
        public static PityTracker Current { get; private set; }

        private readonly ICoreServerAPI sapi;
        private readonly string saveKey;
        private readonly List<string> fallbackKeys = new List<string>();
        private readonly Dictionary<string, PityDefinition> definitions = new Dictionary<string, PityDefinition>(StringComparer.OrdinalIgnoreCase);
        // player uid → definition id → counters
        private Dictionary<string, Dictionary<string, PityCounters>> data = new Dictionary<string, Dictionary<string, PityCounters>>(StringComparer.OrdinalIgnoreCase);
        private bool initialized;

        public PityTracker(ICoreServerAPI sapi, string saveKey = null)
        {
            this.sapi = sapi;
            this.saveKey = saveKey ?? DefaultSaveKey;
            Current = this;
        }

        public void AddLegacyFallbackKey(string key)
        {
            if (!string.IsNullOrEmpty(key) && !fallbackKeys.Contains(key)) fallbackKeys.Add(key);
        }

        public void Initialize()
        {
            if (initialized) return;
            initialized = true;
            if (sapi != null) sapi.Event.GameWorldSave += Save;
            var save = sapi?.WorldManager?.SaveGame;
            if (save == null) return;
            foreach (var key in new[] { saveKey }.Concat(fallbackKeys))
            {
                byte[] bytes = save.GetData(key);
                if (bytes == null) continue;
                try
                {
                    data = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, PityCounters>>>(Encoding.UTF8.GetString(bytes))
                           ?? data;
                    data = new Dictionary<string, Dictionary<string, PityCounters>>(data, StringComparer.OrdinalIgnoreCase);
                    return;
                }
                catch (Exception ex)
                {
                    sapi.Logger.Warning("[PityTracker] Could not read {0}: {1}", key, ex.Message);
                }
            }
        }

        public void Save()
        {
            sapi?.WorldManager?.SaveGame?.StoreData(saveKey, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data)));
        }

        public void RegisterDefinition(PityDefinition def)
        {
            if (def?.definitionId == null) return;
            definitions[def.definitionId] = def;
        }

        public void RegisterPityDefinitions(string prefix, int radiantCap, int abyssalCap, string radiantNameKey = null, string abyssalNameKey = null)
        {
            var def = new PityDefinition { definitionId = prefix };
            if (radiantCap > 0) def.rules.Add(new PityTierRule { qualityTierIndex = 3, opensUntilGuarantee = radiantCap, displayNameKey = radiantNameKey });
            if (abyssalCap > 0) def.rules.Add(new PityTierRule { qualityTierIndex = 4, opensUntilGuarantee = abyssalCap, displayNameKey = abyssalNameKey });
            RegisterDefinition(def);
        }

        public bool TryGetDefinition(string definitionId, out PityDefinition definition)
        {
            definition = null;
            return definitionId != null && definitions.TryGetValue(definitionId, out definition);
        }

        public PityCounters GetCounters(string playerUid, string definitionId)
        {
            if (playerUid == null || definitionId == null) return new PityCounters();
            if (!data.TryGetValue(playerUid, out var byDef))
                data[playerUid] = byDef = new Dictionary<string, PityCounters>(StringComparer.OrdinalIgnoreCase);
            if (!byDef.TryGetValue(definitionId, out var counters))
                byDef[definitionId] = counters = new PityCounters();
            return counters;
        }

        /// <summary>An open of the given quality resets the counters of that tier and every lower one; the others go up by one.</summary>
        public void RecordOpen(string playerUid, string definitionId, int qualityTier)
        {
            if (!TryGetDefinition(definitionId, out var def)) return;
            var counters = GetCounters(playerUid, definitionId);
            foreach (var rule in def.rules)
            {
                if (qualityTier >= rule.qualityTierIndex) counters.opensSinceQuality[rule.qualityTierIndex] = 0;
                else counters.opensSinceQuality[rule.qualityTierIndex] = counters.opensSinceQuality.GetValueOrDefault(rule.qualityTierIndex) + 1;
            }
        }

        /// <summary>The highest tier whose rule is due on this open (opens so far + 1 reaches the rule's count), else 0.</summary>
        public int GetGuaranteedQuality(string playerUid, string definitionId)
        {
            if (!TryGetDefinition(definitionId, out var def)) return 0;
            var counters = GetCounters(playerUid, definitionId);
            int best = 0;
            foreach (var rule in def.rules)
            {
                if (rule.opensUntilGuarantee <= 0) continue;
                if (counters.opensSinceQuality.GetValueOrDefault(rule.qualityTierIndex) + 1 >= rule.opensUntilGuarantee)
                    best = Math.Max(best, rule.qualityTierIndex);
            }
            return best;
        }

        public void ResetPlayerData(string playerUid)
        {
            if (playerUid != null) data.Remove(playerUid);
        }
    }
}
