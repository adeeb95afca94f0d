/*
 * Boss entity behavior that decides, from JSON attributes, whether a given block should be treated
 * as ignored. Initialize reads three on/off flags, a line-of-sight switch and three
 * case-insensitive name lists. IsIgnored then tests a block against exact codes, its first code
 * part and substrings of its path, returning true at the first match. ShouldIgnoreLineOfSight
 * applies the same test only when the line-of-sight switch is on. Until Initialize runs, the lists
 * are empty and only the field defaults apply.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    public class EntityBehaviorBossIgnoreBlocks : EntityBehaviorBossBase
    {
        private bool ignoreClutter;
        private bool ignoreCobweb;
        private bool ignoreSpiderweb;
        /// <summary>
        /// Starts true and is overwritten in Initialize, where a missing attribute also yields
        /// true.
        /// </summary>
        private bool ignoreForLineOfSight = true;
        private System.Collections.Generic.HashSet<string> ignoredFirstCodeParts =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private System.Collections.Generic.HashSet<string> ignoredPathSubstrings =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private System.Collections.Generic.HashSet<string> ignoredBlockCodes =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public EntityBehaviorBossIgnoreBlocks(Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => "bossignoreblocks";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            // Each flag falls back to the default passed to AsBool when its attribute is absent.
            ignoreForLineOfSight = attributes["ignoreForLineOfSight"].AsBool(true);
            ignoreClutter = attributes["ignoreClutter"].AsBool(false);
            ignoreCobweb = attributes["ignoreCobweb"].AsBool(false);
            ignoreSpiderweb = attributes["ignoreSpiderweb"].AsBool(false);

            // Each set is rebuilt rather than added to, so a missing array leaves it empty and
            // duplicate entries collapse into one.
            ignoredFirstCodeParts =
                new System.Collections.Generic.HashSet<string>(
                    attributes["ignoredFirstCodeParts"].AsArray<string>() ?? Array.Empty<string>(),
                    StringComparer.OrdinalIgnoreCase);

            ignoredPathSubstrings =
                new System.Collections.Generic.HashSet<string>(
                    attributes["ignoredPathSubstrings"].AsArray<string>() ?? Array.Empty<string>(),
                    StringComparer.OrdinalIgnoreCase);

            ignoredBlockCodes =
                new System.Collections.Generic.HashSet<string>(
                    attributes["ignoredBlockCodes"].AsArray<string>() ?? Array.Empty<string>(),
                    StringComparer.OrdinalIgnoreCase);
        }

        public bool IsIgnored(Block block)
        {
            // A null block or block id 0 is never ignored.
            if (block == null || block.BlockId == 0)
                return false;

            AssetLocation code = block.Code;
            if (code == null)
                return false;

            string codeString = code.ToString();
            // Either the full "domain:path" string or the bare path counts as a match, so config
            // entries may leave out the domain.
            if (ignoredBlockCodes.Contains(codeString) || ignoredBlockCodes.Contains(code.Path))
                return true;

            string firstCodePart = block.FirstCodePart(0);
            if (!string.IsNullOrWhiteSpace(firstCodePart))
            {
                // The built-in checks compare against lowercase names, while ignoredFirstCodeParts
                // already matches without regard to case through its comparer.
                string firstLower = firstCodePart.ToLowerInvariant();

                if (ignoreClutter && firstLower == "clutter")
                    return true;

                if (ignoreCobweb && firstLower == "cobweb")
                    return true;

                if (ignoreSpiderweb && firstLower == "spiderweb")
                    return true;

                if (ignoredFirstCodeParts.Contains(firstCodePart))
                    return true;
            }

            // This second pass catches blocks whose path contains the word anywhere, not only as
            // the first code part; a null path becomes empty.
            string path = code.Path?.ToLowerInvariant() ?? "";

            if (ignoreCobweb && path.Contains("cobweb"))
                return true;

            if (ignoreSpiderweb && path.Contains("spiderweb"))
                return true;

            // Any single matching substring is enough, so the iteration order of the set does not
            // affect the result.
            foreach (string substring in ignoredPathSubstrings)
            {
                if (path.Contains(substring))
                    return true;
            }

            return false;
        }

        public bool ShouldIgnoreLineOfSight(Block block)
        {
            // When the switch is off, this returns false even for blocks that IsIgnored would
            // accept.
            return ignoreForLineOfSight && IsIgnored(block);
        }
    }
}
