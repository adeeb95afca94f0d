/*
 * Counts how many times each player has opened each case, keyed by shop id and case tier, and
 * turns that count into bonus percentage points that move a roll's odds away from slot 0.
 * RecordOpen increments the counter. GetBonuses (or the three-field GetBonus) scales the count by
 * per-open rates, capped per slot. GetEffectiveChances converts base weights to percentages, adds
 * the bonuses, subtracts their total from slot 0 and renormalizes. All counters sit in one
 * dictionary stored under a single world-save key, and a dirty flag set by each mutation decides
 * whether Save writes it.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.PlayerTransfer;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Progression
{
    /// <summary>
    /// Case opening progression: each opening of a (shop, caseTier) case bumps a per-player counter,
    /// and the case roll's weights get a bonus stolen from the Trash slot, capped per tier.
    /// </summary>
    public class CaseProgressionSystem : ModSystem
    {
        /// <summary>
        /// Joined with the suffix "data" to form the one save-game key that both Save and LoadAll
        /// use.
        /// </summary>
        private const string SaveKeyPrefix = "brinevan:caseprogression:";

        /// <summary>
        /// The outer lookup by player uid ignores case, but each player's counters dictionary uses
        /// the default comparer, so shop ids inside counter keys are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, CaseProgressionPlayerData> playerData = new Dictionary<string, CaseProgressionPlayerData>(StringComparer.OrdinalIgnoreCase);
        private ICoreServerAPI sapi;
        /// <summary>
        /// Save writes only while this is true and then clears it.
        /// </summary>
        private bool dirty;

        public CaseProgressionSystem() {}

        /// <summary>
        /// This path loads state but neither subscribes to GameWorldSave nor registers the transfer
        /// hook, so data persists only through an explicit Save or Dispose.
        /// </summary>
        public CaseProgressionSystem(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            LoadAll();
        }

        public override double ExecuteOrder() => 0.45;

        public override void StartServerSide(ICoreServerAPI api)
        {
            this.sapi = api;
            LoadAll();
            api.Event.GameWorldSave += Save;

            // When MoveEntry reports that it moved the source uid's counters onto the target uid,
            // the flag is set so the next world save persists the merge.
            PlayerDataTransfer.Register("caseprogression", ctx =>
            {
                if (PlayerDataMerge.MoveEntry(playerData, ctx.FromUid, ctx.ToUid))
                {
                    dirty = true;
                    ctx.Note("caseprogression", "case counters merged");
                }
            });
        }

        public override void StartClientSide(Vintagestory.API.Client.ICoreClientAPI api) {}

        public override void Dispose()
        {
            if (sapi != null)
            {
                // Unsubscribe first, then save once more so counters changed since the last world
                // save are written.
                sapi.Event.GameWorldSave -= Save;
                Save();
            }
            base.Dispose();
        }

        // ── Counters ─────────────────────────────────────────────────────────

        public int GetOpenCount(string playerUid, string shopId, int caseTier)
        {
            string key = MakeKey(shopId, caseTier);
            // A player with no record counts as 0 for every shop and tier.
            if (!playerData.TryGetValue(playerUid, out var data)) return 0;
            return data.counters.GetValueOrDefault(key, 0);
        }

        public int RecordOpen(string playerUid, string shopId, int caseTier)
        {
            // A blank uid is ignored: no entry is created and 0 is returned.
            if (string.IsNullOrWhiteSpace(playerUid)) return 0;
            var data = GetOrCreatePlayerData(playerUid);
            string key = MakeKey(shopId, caseTier);
            // The first open of a key stores 1 and the second stores 2, and that new total is
            // returned.
            data.counters[key] = data.counters.GetValueOrDefault(key, 0) + 1;
            dirty = true;
            return data.counters[key];
        }

        /// <summary>Additional per-quality percentage points earned from prior openings.</summary>
        public (float shimmering, float radiant, float abyssal) GetBonus(string playerUid, string shopId, int caseTier, CaseProgressionTierConfig config)
        {
            if (config == null) return (0f, 0f, 0f);
            int count = GetOpenCount(playerUid, shopId, caseTier);
            if (count <= 0) return (0f, 0f, 0f);

            // Each quality grows linearly and then stops at its cap; with 4 opens, 0.5 per open
            // and a cap of 1.5, the result is min(2, 1.5) = 1.5.
            float shimmer = System.Math.Min(count * config.shimmeringPerOpen, config.shimmeringCap);
            float radiant = System.Math.Min(count * config.radiantPerOpen, config.radiantCap);
            float abyssal = System.Math.Min(count * config.abyssalPerOpen, config.abyssalCap);
            return (shimmer, radiant, abyssal);
        }

        /// <summary>Per-slot bonus percentages for an N-quality vendor: index = quality-space slot, 0 = Trash
        /// (always 0 - its bonus is the residual stolen from the others). Uses the multi-quality
        /// <c>perOpen</c>/<c>cap</c> arrays when present, else falls back to the legacy three-field shape.</summary>
        public float[] GetBonuses(string playerUid, string shopId, int caseTier, CaseProgressionTierConfig config, int qualityCount)
        {
            // A negative qualityCount gives an empty array. Slot 0 is never written, so it stays
            // 0.
            var bonuses = new float[System.Math.Max(qualityCount, 0)];
            // With one slot or fewer, no slot sits above slot 0 to receive a bonus.
            if (config == null || qualityCount <= 1) return bonuses;

            int count = GetOpenCount(playerUid, shopId, caseTier);
            if (count <= 0) return bonuses;

            if (config.perOpen != null)
            {
                // Slots past the end of perOpen keep 0 even when qualityCount is larger.
                for (int slot = 1; slot < qualityCount && slot < config.perOpen.Length; slot++)
                {
                    // A missing cap array or entry leaves that slot uncapped; with 3 opens, 2 per
                    // open and a cap of 5, the slot gets 5.
                    float cap = config.cap != null && slot < config.cap.Length ? config.cap[slot] : float.MaxValue;
                    bonuses[slot] = System.Math.Min(count * config.perOpen[slot], cap);
                }
                return bonuses;
            }

            var (sh, ra, ab) = GetBonus(playerUid, shopId, caseTier, config);
            // In the legacy shape, shimmering, radiant and abyssal map to slots 1, 2 and 3, and
            // any slot from 4 upward stays 0.
            float[] legacy = { 0f, sh, ra, ab };
            for (int slot = 1; slot < qualityCount && slot < legacy.Length; slot++) bonuses[slot] = legacy[slot];
            return bonuses;
        }

        /// <summary>Effective roll percentages after applying the player's progression bonus: each above-trash
        /// slot gets its bonus, and the summed bonus is stolen from the Trash slot
        /// (floored at 0); the result is then renormalized to sum to 100.</summary>
        public float[] GetEffectiveChances(string playerUid, string shopId, int caseTier, int[] baseWeights, CaseProgressionTierConfig config)
        {
            // With fewer than two weights, a fixed four-slot distribution is returned and the
            // player's count is ignored.
            if (baseWeights == null || baseWeights.Length < 2)
                return new float[] { 50f, 30f, 15f, 5f };

            int n = baseWeights.Length;
            var result = new float[n];
            float weightSum = 0f;
            for (int i = 0; i < n; i++)
            {
                // Negative weights are clamped to 0 before the sum is taken, so they cannot offset
                // the other weights.
                result[i] = System.Math.Max(baseWeights[i], 0);
                weightSum += result[i];
            }
            // If every weight is zero, all slots start at 0 and only the bonuses can make the
            // result nonzero.
            if (weightSum > 0)
            {
                for (int i = 0; i < n; i++) result[i] = result[i] / weightSum * 100f;
            }

            var bonuses = GetBonuses(playerUid, shopId, caseTier, config, n);
            float totalBonus = 0f;
            for (int i = 1; i < n; i++)
            {
                result[i] += bonuses[i];
                totalBonus += bonuses[i];
            }
            // Weights 50/30/15/5 with bonuses 10/5/2 take 17 from slot 0, giving 33/40/20/7. If
            // the bonus exceeds slot 0's share, slot 0 stops at 0 and the total goes above 100
            // until the step below renormalizes it.
            result[0] = System.Math.Max(result[0] - totalBonus, 0f);

            float sum = 0f;
            for (int i = 0; i < n; i++) sum += result[i];
            // The sum is zero only when all weights and all bonuses are zero, and then all zeros
            // are returned.
            if (sum > 0)
            {
                for (int i = 0; i < n; i++) result[i] = result[i] / sum * 100f;
            }
            return result;
        }

        // ── Save / load ──────────────────────────────────────────────────────
        public void Save()
        {
            // Before a server API is assigned this does nothing.
            if (!dirty || sapi == null) return;
            try
            {
                sapi.WorldManager.SaveGame.StoreData(SaveKeyPrefix + "data", playerData);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[CaseProgressionSystem] Failed to save: {0}", ex);
            }
            // The flag is cleared even when the write threw, so a failed save is not retried until
            // the next mutation.
            dirty = false;
        }

        private void LoadAll()
        {
            try
            {
                var loaded = sapi.WorldManager.SaveGame.GetData<Dictionary<string, CaseProgressionPlayerData>>(SaveKeyPrefix + "data", null);
                if (loaded != null)
                {
                    // Loaded entries are merged into the live dictionary, and a saved entry
                    // replaces any in-memory entry for the same uid.
                    foreach (var kv in loaded) playerData[kv.Key] = kv.Value;
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[CaseProgressionSystem] Failed to load: {0}", ex);
            }
        }

        public void ResetPlayerData(string playerUid)
        {
            if (string.IsNullOrWhiteSpace(playerUid)) return;
            // The player's counters for every shop and tier are removed together, and the state is
            // marked dirty only when an entry existed.
            if (playerData.Remove(playerUid)) dirty = true;
        }

        private CaseProgressionPlayerData GetOrCreatePlayerData(string playerUid)
        {
            if (!playerData.TryGetValue(playerUid, out var data))
            {
                data = new CaseProgressionPlayerData();
                playerData[playerUid] = data;
            }
            return data;
        }

        /// <summary>
        /// Shop "x" with tier 2 gives the key "x::tier2".
        /// </summary>
        private static string MakeKey(string shopId, int caseTier) => $"{shopId}::tier{caseTier}";
    }

    [Serializable]
    public class CaseProgressionTierConfig
    {
        // Per-opening bonuses for above-trash qualities; the Trash component is the residual
        // (stolen) from the others.
        public float shimmeringPerOpen;
        public float shimmeringCap;
        public float radiantPerOpen;
        public float radiantCap;
        public float abyssalPerOpen;
        public float abyssalCap;

        /// <summary>Multi-quality bonuses: index = quality-space slot, 0 = Trash (ignored),
        /// each subsequent slot the per-opening bonus and <see cref="cap"/> the ceiling. When null,
        /// the named fields above are used.</summary>
        public float[] perOpen;
        public float[] cap;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public class CaseProgressionPlayerData
    {
        public Dictionary<string, int> counters = new Dictionary<string, int>();
    }
}
