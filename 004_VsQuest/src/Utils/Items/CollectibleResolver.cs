using System;
using Vintagestory.API.Common;

namespace VsQuest.Utils.Items
{
    /// <summary>
    /// Canonical code resolution + matching for VS collectibles (items or blocks).
    ///
    /// Expected codes support three shapes:
    ///   "game:item"           exact
    ///   "game:ore-*"          wildcard prefix  ➜  also matches game:ore-iron, game:ore-copper, ...
    ///   "game:ore-copper"     also matches  game:ore-copper-rich, game:ore-copper-poor, ...
    /// </summary>
    public static class CollectibleResolver
    {
        /// <summary>
        /// Resolves <paramref name="code"/> to an Item or a Block, preferring items
        /// when both exist.
        /// Returns null when nothing matches — never a placeholder.
        /// </summary>
        public static CollectibleObject Resolve(IWorldAccessor world, string code)
        {
            if (world == null || string.IsNullOrWhiteSpace(code)) return null;
            AssetLocation loc = AssetLocation.CreateOrNull(code);
            if (loc == null) return null;

            // Items are tried before blocks, so a code that names both resolves to the item.
            CollectibleObject result = world.GetItem(loc) as CollectibleObject ?? world.GetBlock(loc);
            if (result != null) return result;

            // Fallback: look for a variant whose path starts with the given prefix
            return ResolveVariant(world, loc);
        }

        private static CollectibleObject ResolveVariant(IWorldAccessor world, AssetLocation baseLoc)
        {
            // The dash keeps "ore" from matching "orework"; only variants such as "ore-iron"
            // qualify.
            string prefix = baseLoc.Path + '-';

            // Blocks are scanned before items here, the reverse of the exact lookup; the first
            // match in registry order wins, not the best one.
            if (world.Blocks != null)
            {
                foreach (Block block in world.Blocks)
                {
                    AssetLocation code = block?.Code;
                    if (code == null) continue;
                    if (!string.Equals(code.Domain, baseLoc.Domain, StringComparison.OrdinalIgnoreCase)) continue;
                    if (code.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return block;
                }
            }

            if (world.Items != null)
            {
                foreach (Item item in world.Items)
                {
                    AssetLocation code = item?.Code;
                    if (code == null) continue;
                    if (!string.Equals(code.Domain, baseLoc.Domain, StringComparison.OrdinalIgnoreCase)) continue;
                    if (code.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Wildcard-aware match between an expected code and an actualCode. Handles:
        ///   - expected "foo:bar*"   -> any path starting with "bar" in domain "foo"
        ///   - expected "foo:bar-*"  -> any variant of "bar"
        ///   - expected "foo:bar"    -> also matches "foo:bar-something" variants
        ///   - exact equality case-insensitive
        /// </summary>
        public static bool CodeMatches(string expected, string actual)
        {
            if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrWhiteSpace(actual)) return false;
            expected = expected.Trim();
            actual = actual.Trim();

            // Trailing asterisk = any extension (including none)
            if (expected.EndsWith("*") &&
                actual.StartsWith(expected.Substring(0, expected.Length - 1), StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase)) return true;

            // Trailing-dash variant match:
            // expected "game:ore" also matches "game:ore-rich" etc.
            return actual.StartsWith(expected + '-', StringComparison.OrdinalIgnoreCase);
        }
    }
}
