using System;
using System.Collections.Generic;
using ArcanumLib.PlayerTransfer;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Progression
{
    /// <summary>
    /// Definition for a single purchase-roll type that deepens with repeated purchases.
    /// Each definition has a step threshold — the player gains increasingly powerful bonuses
    /// every <see cref="stepSize"/> purchases, up to <see cref="maxSteps"/>.
    /// </summary>
    [Serializable]
    public class ProgressiveDefinition
    {
        /// <summary>
        /// Registry key; definitions without one are rejected at registration.
        /// </summary>
        public string definitionId;

        /// <summary>Number of purchases between each step unlock (e.g. 5 = every 5th buy gets a bump).</summary>
        public int stepSize = 5;

        /// <summary>Maximum number of steps before bonuses stop increasing.</summary>
        public int maxSteps = 10;

        /// <summary>Bonus applied to each bonus category per step. Keys are bonus names, values are percentage points per step.</summary>
        public Dictionary<string, float> bonusesPerStep = new Dictionary<string, float>();

        /// <summary>Scaling curve: "linear" (default), "exponential", or "logarithmic".</summary>
        public string formula = "linear";

        /// <summary>
        /// Repairs bad values in place instead of throwing; note a non-positive maxSteps resets to
        /// 10, not 1.
        /// </summary>
        public void Validate()
        {
            if (stepSize < 1) stepSize = 1;
            if (maxSteps < 1) maxSteps = 10;
            if (bonusesPerStep == null) bonusesPerStep = new Dictionary<string, float>();
        }

        /// <summary>
        /// Computes the bonus dictionary for the given number of total purchases.
        /// Returns a dictionary of bonusName → percentage bonus applied so far.
        /// </summary>
        public Dictionary<string, float> ComputeBonuses(int attemptCount)
        {
            var result = new Dictionary<string, float>();
            if (attemptCount <= 0 || bonusesPerStep == null)
                return result;

            // Integer division: with stepSize 5, purchases 0 to 4 give step 0 and 12 purchases
            // give 2 steps, capped at maxSteps.
            int steps = Math.Min(attemptCount / stepSize, maxSteps);
            if (steps <= 0)
                return result;

            // Unknown or null formulas fall back to linear.
            double scale = formula?.ToLowerInvariant() switch
            {
                "exponential" => Math.Pow(1.2, steps - 1),
                "logarithmic" => Math.Log(steps + 1, 2),
                _ => 1.0 // linear
            };

            foreach (var kvp in bonusesPerStep)
            {
                // Scale multiplies the linear total: 3 steps at 2 points gives 6 linear, 6 × 1.44
                // = 8.64 exponential, 6 × 2 = 12 logarithmic.
                result[kvp.Key] = kvp.Value * steps * (float)scale;
            }
            return result;
        }

        /// <summary>
        /// Builds a human-readable progressive bonus line for the UI.
        /// </summary>
        public string BuildBuffText(int attemptCount)
        {
            var bonuses = ComputeBonuses(attemptCount);
            // Empty text means no bonus is active yet.
            if (bonuses.Count == 0) return "";

            var parts = new List<string>();
            foreach (var kvp in bonuses)
            {
                string prefix = kvp.Value >= 0 ? "+" : "";
                // Values are rounded to whole percent, so bonuses under 0.5 show as "+0%".
                parts.Add($"{prefix}{kvp.Value:0}% {kvp.Key}");
            }

            return string.Join("  |  ", parts);
        }
    }

    /// <summary>
    /// Tracks per-player attempt counts for progressive-difficulty roll types, where
    /// repeated purchases raise the bonuses each time.
    /// Counts are stored in the world save.
    /// </summary>
    public class ProgressiveDifficultySystem : ModSystem
    {
        /// <summary>
        /// The attempt-count save key must stay stable for existing worlds to load.
        /// </summary>
        private const string SaveKeyPrefix = "brinevan:progressive:";

        private readonly Dictionary<string, ProgressiveDefinition> definitions =
            new Dictionary<string, ProgressiveDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by uid and definition id joined with "::", compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, int> attemptCounts =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private ICoreServerAPI sapi;
        private bool dirty;

        public ProgressiveDifficultySystem() {}

        public ProgressiveDifficultySystem(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            LoadAll();
        }

        public override double ExecuteOrder() => 0.45;

        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            this.sapi = api;
            LoadAll();
            api.Event.GameWorldSave += Save;

            PlayerDataTransfer.Register("progressive", ctx =>
            {
                // Only the source player's keys match this prefix; the counts are added to any the
                // target already has.
                string fromPrefix = ctx.FromUid + "::";
                int moved = 0;
                // Iterates a copy of the keys because the loop adds and removes entries.
                foreach (var key in new List<string>(attemptCounts.Keys))
                {
                    if (!key.StartsWith(fromPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    string id = key.Substring(fromPrefix.Length);
                    string toKey = MakeKey(ctx.ToUid, id);
                    attemptCounts[toKey] = attemptCounts.GetValueOrDefault(toKey, 0) + attemptCounts[key];
                    attemptCounts.Remove(key);
                    moved++;
                }
                if (moved > 0)
                {
                    dirty = true;
                    ctx.Note("progressive", $"{moved} attempt counters");
                }
            });
        }

        public override void Dispose()
        {
            if (sapi != null)
            {
                sapi.Event.GameWorldSave -= Save;
                Save();
            }
            base.Dispose();
        }

        // ── Definition registry ─────────────────────────────────────────────

        /// <summary>Register a progressive definition by ID.</summary>
        public void RegisterDefinition(ProgressiveDefinition def)
        {
            if (def == null || string.IsNullOrWhiteSpace(def.definitionId)) return;
            def.Validate();
            // A later registration with the same id, in any case, replaces the earlier one.
            definitions[def.definitionId] = def;
        }

        /// <summary>Try to get a progressive definition by ID.</summary>
        public bool TryGetDefinition(string definitionId, out ProgressiveDefinition def)
        {
            return definitions.TryGetValue(definitionId, out def);
        }

        // ── Attempt tracking ─────────────────────────────────────────────────

        public void RecordAttempt(string playerUid, string definitionId)
        {
            // Blank ids are ignored so no empty-prefixed keys are stored.
            if (string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(definitionId)) return;
            string key = MakeKey(playerUid, definitionId);
            attemptCounts[key] = attemptCounts.GetValueOrDefault(key, 0) + 1;
            dirty = true;
        }

        public int GetAttemptCount(string playerUid, string definitionId)
        {
            string key = MakeKey(playerUid, definitionId);
            return attemptCounts.GetValueOrDefault(key, 0);
        }

        /// <summary>
        /// Returns the computed bonus dictionary for the player's current attempt count.
        /// </summary>
        public Dictionary<string, float> GetBonuses(string playerUid, string definitionId)
        {
            // Unknown definitions yield an empty result even when attempts have been recorded.
            if (!definitions.TryGetValue(definitionId, out var def))
                return new Dictionary<string, float>();

            return def.ComputeBonuses(GetAttemptCount(playerUid, definitionId));
        }

        /// <summary>
        /// Returns a formatted progressive buff line for the UI.
        /// </summary>
        public string GetBuffText(string playerUid, string definitionId)
        {
            if (!definitions.TryGetValue(definitionId, out var def))
                return "";

            return def.BuildBuffText(GetAttemptCount(playerUid, definitionId));
        }

        // ── Save / load ──────────────────────────────────────────────────────
        public void Save()
        {
            if (!dirty || sapi == null) return;
            try
            {
                sapi.WorldManager.SaveGame.StoreData(SaveKeyPrefix + "counts", attemptCounts);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[ProgressiveDifficultySystem] Failed to save: {0}", ex);
            }
            // Cleared even after a failed save, so those changes are not retried until something
            // else changes.
            dirty = false;
        }

        private void LoadAll()
        {
            try
            {
                var loaded = sapi.WorldManager.SaveGame.GetData<Dictionary<string, int>>(SaveKeyPrefix + "counts", null);
                if (loaded != null)
                {
                    foreach (var kv in loaded) attemptCounts[kv.Key] = kv.Value;
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[ProgressiveDifficultySystem] Failed to load: {0}", ex);
            }
        }

        /// <summary>
        /// A uid containing "::" would be split wrongly during a player transfer.
        /// </summary>
        private static string MakeKey(string playerUid, string definitionId)
            => playerUid + "::" + definitionId;
    }
}
