/*
 * Loads boss pool definitions from mod assets into a case-insensitive map keyed by pool code. It
 * then flattens each pool into a cached entry list, with its sub-pools' entries underneath and its
 * own entries on top. Load clears the map and registers pools from multi-pool wrapper files and
 * single-pool files. It drops invalid pools and keeps the first pool for any code, then resolves
 * every pool. Resolution recurses through sub-pools and keys entries by entity code or tag. An
 * in-progress flag and a visited set break cycles.
 */
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Assets;
using Vintagestory.API.Server;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Data model for a boss pool. Identity is the pool code; entries and
    /// sub-pool references make up its contents.
    /// </summary>
    public class EncounterBossPool
    {
        /// <summary>
        /// A blank code makes the pool invalid. The registry compares codes case-insensitively.
        /// </summary>
        public string code;
        public List<WaveBossEntry> entries = new List<WaveBossEntry>();
        /// <summary>
        /// Codes of other pools whose resolved entries form the base layer under this pool's own
        /// entries. An unknown code is logged and skipped during resolution.
        /// </summary>
        public List<string> subPools = new List<string>();

        /// <summary>
        /// The merged entry list that Resolve fills in. Once set, it is returned as-is on every
        /// later lookup.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public List<WaveBossEntry> resolvedEntries;

        /// <summary>
        /// True only while Resolve is working on this pool, so re-entering it through a sub-pool
        /// reference is caught as a cycle.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool isResolving;

        /// <summary>
        /// A null entries or subPools list counts as valid. A single null or invalid entry, or a
        /// single blank sub-pool code, fails the whole pool.
        /// </summary>
        public bool IsValid()
        {
            if (string.IsNullOrWhiteSpace(code)) return false;
            if (entries != null)
            {
                foreach (var e in entries)
                {
                    if (e == null || !e.IsValid()) return false;
                }
            }
            if (subPools != null)
            {
                foreach (var sp in subPools)
                {
                    if (string.IsNullOrWhiteSpace(sp)) return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Loads boss pool definitions from <c>config/encounterbosspools/</c> and resolves
    /// merged pools with sub-pool references.
    /// </summary>
    public class EncounterBossPoolRegistry
    {
        private readonly ICoreServerAPI sapi;
        private readonly Dictionary<string, EncounterBossPool> pools = new Dictionary<string, EncounterBossPool>(System.StringComparer.OrdinalIgnoreCase);

        public EncounterBossPoolRegistry(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        /// <summary>
        /// Clears the map first, so each call rebuilds it from the current assets. With no server
        /// API, the registry stays empty.
        /// </summary>
        public void Load()
        {
            pools.Clear();
            if (sapi == null) return;

            // Root wrapper file (pools array).
            var roots = ModAssetLoader.LoadAll<EncounterBossPoolsRoot>(sapi, "config/encounterbosspools");
            // The same folder is read twice, first as wrapper files and then as single-pool files.
            // Because wrappers register first, a wrapper pool wins a code clash with a single-pool
            // file.
            foreach (var asset in roots)
            {
                if (asset.Value?.pools == null) continue;
                foreach (var pool in asset.Value.pools)
                {
                    if (pool == null) continue;
                    RegisterPool(pool, asset.SourceModId);
                }
            }

            // Standalone files (single pool per file).
            var singles = ModAssetLoader.LoadAll<EncounterBossPool>(sapi, "config/encounterbosspools");
            foreach (var asset in singles)
            {
                if (asset.Value == null) continue;
                RegisterPool(asset.Value, asset.SourceModId);
            }

            // Resolve all pools so sub-pool references are available at query time.
            foreach (var pool in pools.Values.ToList())
            {
                // Each pool is resolved on its own, so an exception in one is logged and the rest
                // still resolve. A failed pool keeps a null cache, so GetResolvedEntries will try
                // it again.
                try { Resolve(pool, null); }
                catch (System.Exception ex)
                {
                    QuestLog.Warning("encounter/combat",
                        "[EncounterBossPoolRegistry] Failed to resolve boss pool '{0}': {1}", pool.code, ex);
                }
            }
        }

        private void RegisterPool(EncounterBossPool pool, string modId)
        {
            if (!pool.IsValid())
            {
                QuestLog.Warning("encounter/combat",
                    "[EncounterBossPoolRegistry] Invalid boss pool '{0}' from mod '{1}'.", pool.code, modId);
                return;
            }

            // The first registration wins. A later pool with the same code, in any letter case, is
            // logged and ignored.
            if (pools.TryGetValue(pool.code, out var existing))
            {
                QuestLog.Warning("encounter/combat",
                    "[EncounterBossPoolRegistry] Duplicate boss pool code '{0}' from mod '{1}'. Skipping.",
                    pool.code, modId);
                return;
            }

            pools[pool.code] = pool;
            QuestLog.Important("encounter/combat",
                "[EncounterBossPoolRegistry] Loaded boss pool '{0}' from mod '{1}'.",
                pool.code, modId);
        }

        /// <summary>Get merged & resolved entries for a pool by code.</summary>
        public List<WaveBossEntry> GetResolvedEntries(string code)
        {
            // Returns null for a blank or unknown code. Otherwise it returns the cached list,
            // resolving it first if Load's attempt failed.
            if (string.IsNullOrWhiteSpace(code)) return null;
            if (!pools.TryGetValue(code, out var pool)) return null;
            return Resolve(pool);
        }

        /// <summary>
        /// True for any registered code, even one whose resolution failed.
        /// </summary>
        public bool HasPool(string code)
        {
            return !string.IsNullOrWhiteSpace(code) && pools.ContainsKey(code);
        }

        /// <summary>
        /// Resolve a pool's merged entries with recursive sub-pool resolution.
        /// Cycle-safe via the <paramref name="visited"/> set.
        /// </summary>
        private List<WaveBossEntry> Resolve(EncounterBossPool pool, HashSet<string> visited = null)
        {
            // The cache check runs before the cycle check, so a pool already resolved is reused
            // even when it is reached again through another branch.
            if (pool == null) return null;
            if (pool.resolvedEntries != null) return pool.resolvedEntries;

            if (visited == null) visited = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Re-entry into a pool on the current path counts as a cycle, and the caller skips
            // that sub-pool. For example, with A -> B -> A and A resolved first, B is cached
            // without A's entries, while A still gets B's entries.
            if (pool.isResolving || !visited.Add(pool.code))
            {
                QuestLog.Warning("encounter/combat",
                    "[EncounterBossPoolRegistry] Cyclic sub-pool reference detected at '{0}'. Breaking cycle.", pool.code);
                return null;
            }

            // The flag and the visited entry are undone in finally, so a pool reached by two
            // branches is not taken for a cycle. For example, if A uses B and C and both use D,
            // the second visit to D just returns its cache.
            pool.isResolving = true;
            try
            {
                // Merged dictionary keyed by entityCode, else entityTag.
                var merged = new Dictionary<string, WaveBossEntry>(System.StringComparer.OrdinalIgnoreCase);

                // First, sub-pool entries (base layer).
                if (pool.subPools != null)
                {
                    foreach (var subCode in pool.subPools)
                    {
                        if (string.IsNullOrWhiteSpace(subCode)) continue;
                        if (!pools.TryGetValue(subCode, out var subPool))
                        {
                            QuestLog.Warning("encounter/combat",
                                "[EncounterBossPoolRegistry] Sub-pool reference '{0}' in pool '{1}' not found.",
                                subCode, pool.code);
                            continue;
                        }

                        var subEntries = Resolve(subPool, visited);
                        if (subEntries == null) continue;

                        // Among the sub-pools, the first one listed that supplies a key wins, and
                        // later duplicates are ignored. An entry with neither code nor tag yields
                        // an empty key and is dropped.
                        foreach (var entry in subEntries)
                        {
                            if (entry == null) continue;
                            string key = GetEntryKey(entry);
                            if (string.IsNullOrWhiteSpace(key)) continue;
                            if (!merged.ContainsKey(key))
                            {
                                merged[key] = entry.Clone();
                            }
                        }
                    }
                }

                // Then, parent pool entries (override layer).
                if (pool.entries != null)
                {
                    foreach (var entry in pool.entries)
                    {
                        if (entry == null || !entry.IsValid()) continue;
                        string key = GetEntryKey(entry);
                        if (string.IsNullOrWhiteSpace(key)) continue;

                        // When a sub-pool already supplies the key, the parent entry is applied to
                        // it through WithOverrides. A new key is added as a clone.
                        if (merged.TryGetValue(key, out var existing))
                        {
                            merged[key] = existing.WithOverrides(entry);
                        }
                        else
                        {
                            merged[key] = entry.Clone();
                        }
                    }
                }

                // The merged list is cached on the pool, so later calls return this same list.
                pool.resolvedEntries = merged.Values.ToList();
                return pool.resolvedEntries;
            }
            finally
            {
                pool.isResolving = false;
                visited.Remove(pool.code);
            }
        }

        /// <summary>
        /// The key is case-insensitive: the entity code if set, else the tag, else empty. For
        /// example, code "wolf" with tag "beast" keys as "wolf". A tag-only "beast" entry would
        /// share a key with an entry whose code is "beast".
        /// </summary>
        private static string GetEntryKey(WaveBossEntry e)
        {
            // entityCode first, then entityTag.
            if (!string.IsNullOrWhiteSpace(e.entityCode)) return e.entityCode;
            return e.entityTag ?? "";
        }
    }

    /// <summary>Root wrapper for pool JSON files that define multiple pools.</summary>
    public class EncounterBossPoolsRoot
    {
        /// <summary>
        /// The wrapper shape for files that hold several pools. Load registers each non-null pool
        /// in this list.
        /// </summary>
        public List<EncounterBossPool> pools = new List<EncounterBossPool>();
    }
}
