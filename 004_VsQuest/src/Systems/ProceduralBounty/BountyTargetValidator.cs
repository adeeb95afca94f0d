using System;
using System.Linq;
using VsQuest.Systems.EncounterEngine;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace VsQuest.Systems.ProceduralBounty
{
    /// <summary>
    /// Validates that a player-supplied bounty target code resolves to something
    /// the game can actually track. gather_item also accepts blocks whose drops
    /// match the code.
    /// </summary>
    public class BountyTargetValidator
    {
        private readonly ICoreServerAPI sapi;

        public BountyTargetValidator(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        /// <summary>
        /// Turns an ore code into a family wildcard by replacing its last segment with *.
        /// Example: game:ore-poor-nativecopper-granite -> game:ore-poor-nativecopper-*.
        /// Returns null for empty codes, codes that already contain *, non-ore codes,
        /// and codes with fewer than three dashes.
        /// </summary>
        public static string GetOreFamilyPattern(string targetCode)
        {
            if (string.IsNullOrWhiteSpace(targetCode) || targetCode.Contains("*"))
                return null;
            if (!targetCode.StartsWith("game:ore-", StringComparison.OrdinalIgnoreCase))
                return null;
            // Three dashes are required so the family keeps at least ore, grade and mineral before
            // the last segment is dropped.
            if (targetCode.Count(c => c == '-') < 3)
                return null;
            int lastDash = targetCode.LastIndexOf('-');
            // After the prefix and dash checks a dash always exists past index 0; this guard only
            // protects Substring.
            if (lastDash <= 0)
                return null;
            return $"{targetCode.Substring(0, lastDash)}-*";
        }

        /// <param name="kind">Contract kind such as gather_item, break_block, kill_entity, or complete_encounter.</param>
        /// <param name="targetCode">Item, block, entity, or encounter code. May include * where supported by the kind.</param>
        public bool CanTrackTarget(string kind, string targetCode)
        {
            if (string.IsNullOrWhiteSpace(targetCode)) return false;

            switch (kind)
            {
                case "gather_item":     return CanTrackGatherItem(targetCode);
                case "break_block":     return CanTrackBreakBlock(targetCode);
                case "kill_entity":     return CanTrackKillEntity(targetCode);
                case "complete_encounter": return CanTrackCompleteEncounter(targetCode);
                default:                return false;
            }
        }

        // Gather semantics: a real item (one that is not also a block), or a block whose
        // drops match the code. Wildcards are checked against items and against the drops
        // of matching blocks; plain codes also accept item/block families (code + "-").
        private bool CanTrackGatherItem(string code)
        {
            // Tag selectors are refused for gathering; only kill_entity accepts them.
            if (code.StartsWith("tag:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A wildcard passes if it matches an item that is not also a block, or a matching
            // block whose drops match it.
            if (code.Contains("*"))
            {
                return AnyRealItemMatchesWildcard(code) || AnyBlockDropsMatchingItem(code);
            }

            var location = AssetLocation.CreateOrNull(code);
            if (location == null) return false;

            var item = sapi.World.GetItem(location);
            // An item code that is also a block code falls through, so the block path below
            // decides it via its drops.
            if (item != null && sapi.World.GetBlock(item.Code) == null) return true;

            var block = sapi.World.GetBlock(location);
            // A null block returns false here, and a block with no drop list counts as dropping
            // itself.
            if (BlockDropsMatchingCode(block, code)) return true;

            // Family: code "game:ore-gold" matches "game:ore-gold-<id>"
            return AnyItemStartsWith(code + "-") || AnyBlockStartsWith(code + "-");
        }

        // Break semantics: a target must be an actual block (or family of blocks via wildcard).
        // We never accept "an item with prefix" here — it's the whole point of break_block.
        private bool CanTrackBreakBlock(string code)
        {
            if (code.StartsWith("tag:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (code.Contains("*"))
            {
                return AnyBlockMatchesWildcard(code);
            }

            var location = AssetLocation.CreateOrNull(code);
            if (location != null && sapi.World.GetBlock(location) != null) return true;
            // A bare prefix also counts, so any code that begins some block code passes, even
            // without a dash boundary.
            if (AnyBlockStartsWith(code)) return true;
            return AnyBlockStartsWith(code + "-");
        }

        // Kill semantics: exact entity type, entity code prefix ending in *, any non-empty
        // tag selector, or an entity family (code + "-").
        private bool CanTrackKillEntity(string code)
        {
            if (code.StartsWith("tag:", StringComparison.OrdinalIgnoreCase))
            {
                // Everything after "tag:" is trimmed; "tag:" or "tag:   " fails, and the tag name
                // itself is not checked against any entity.
                string tag = code.Substring(4).Trim();
                return !string.IsNullOrWhiteSpace(tag);
            }

            // Only a trailing * is handled as a prefix; a * elsewhere falls to the exact and
            // family lookups below.
            if (code.EndsWith("*"))
            {
                var wildcardPrefix = code.Substring(0, code.Length - 1);
                return AnyEntityStartsWith(wildcardPrefix);
            }

            var location = AssetLocation.CreateOrNull(code);
            if (location != null && sapi.World.GetEntityType(location) != null) return true;
            return AnyEntityStartsWith(code + "-");
        }

        // complete_encounter semantics: the code must resolve to a registered
        // encounter definition. Accepts both the bare encounter id and the
        // "id|difficulty" form.
        private bool CanTrackCompleteEncounter(string targetCode)
        {
            if (string.IsNullOrWhiteSpace(targetCode)) return false;

            string raw = targetCode;
            string difficulty = null;
            int bar = targetCode.IndexOf('|');
            // A bar at index 0 is not split, so "|x" is looked up whole as the encounter id.
            if (bar > 0)
            {
                raw = targetCode.Substring(0, bar).Trim();
                difficulty = targetCode.Substring(bar + 1).Trim();
            }

            // If the encounter system is not loaded, no encounter target is trackable.
            var runner = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>();
            var def = runner?.GetDefinition(raw);
            if (def == null) return false;

            // If a difficulty was supplied, it must exist in the encounter's
            // difficulties or tier names.
            if (string.IsNullOrWhiteSpace(difficulty)) return true;
            // The difficulty matches a difficulties key or a tierNameKeys key; both comparisons
            // use the dictionaries' own key rules.
            if (def.difficulties != null && def.difficulties.ContainsKey(difficulty)) return true;
            if (def.tierNameKeys != null && def.tierNameKeys.ContainsKey(difficulty)) return true;
            return false;
        }

        private bool AnyItemStartsWith(string prefix)
        {
            if (string.IsNullOrWhiteSpace(prefix)) return false;
            foreach (var item in sapi.World.Items)
            {
                string code = item.Code?.ToString();
                if (code != null && code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private bool AnyBlockStartsWith(string prefix)
        {
            if (string.IsNullOrWhiteSpace(prefix)) return false;
            foreach (var block in sapi.World.Blocks)
            {
                string code = block.Code?.ToString();
                if (code != null && code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private bool AnyRealItemMatchesWildcard(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern)) return false;
            foreach (var item in sapi.World.Items)
            {
                string code = item.Code?.ToString();
                if (code == null) continue;
                // Items that share a code with a block are skipped, so placeable items are judged
                // only by block drops.
                if (sapi.World.GetBlock(item.Code) != null) continue;
                if (WildcardMatch(code, pattern)) return true;
            }
            return false;
        }

        private bool AnyBlockDropsMatchingItem(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern)) return false;

            foreach (var block in sapi.World.Blocks)
            {
                string blockCode = block.Code?.ToString();
                // The block code itself must match the pattern before its drops are checked.
                if (blockCode == null || !WildcardMatch(blockCode, pattern)) continue;
                if (BlockDropsMatchingCode(block, pattern)) return true;
            }
            return false;
        }

        private static bool BlockDropsMatchingCode(Block block, string pattern)
        {
            if (block == null) return false;
            // No drop list is read as the block dropping itself, so it counts as a match without
            // comparing codes.
            if (block.Drops == null || block.Drops.Length == 0) return true;

            foreach (var drop in block.Drops)
            {
                string dropCode = drop?.Code?.ToString();
                // Drops with no resolved code are skipped rather than failing the block.
                if (string.IsNullOrWhiteSpace(dropCode)) continue;

                if (WildcardMatch(dropCode, pattern)) return true;
            }

            return false;
        }

        private bool AnyBlockMatchesWildcard(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern)) return false;
            foreach (var block in sapi.World.Blocks)
            {
                string code = block.Code?.ToString();
                if (code != null && WildcardMatch(code, pattern)) return true;
            }
            return false;
        }

        /// <summary>
        /// Shared wildcard matcher used across the bounty systems. Delegates to
        /// ArcanumLib's Wildcard.Match.
        /// </summary>
        public static bool WildcardMatch(string input, string pattern)
        {
            return ArcanumLib.Text.Wildcard.Match(input, pattern);
        }

        private bool AnyEntityStartsWith(string prefix)
        {
            if (string.IsNullOrWhiteSpace(prefix)) return false;
            foreach (var entityType in sapi.World.EntityTypes)
            {
                string code = entityType.Code?.ToString();
                if (code != null && code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
