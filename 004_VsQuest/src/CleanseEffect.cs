/*
 * Removes entries from the entity's brinevan:status watched tree, either the whole tree or
 * selected ids.
 */
using System.Linq;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    /// <summary>
    /// Removes status effect ids from the target's status tree. With
    /// "all": true the whole brinevan:status tree is removed.
    /// Default target is targets.PrimaryTarget, falling back to the source.
    /// </summary>
    public class CleanseEffect : IAbilityEffect
    {
        public string Type => "Cleanse";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            // Falls back to the source, so an activation without targets cleanses the caster.
            var entity = ctx.Targets?.PrimaryTarget ?? ctx.Source;
            if (entity?.WatchedAttributes == null) return;

            bool all = effect.GetArg("all", false);
            if (all)
            {
                entity.WatchedAttributes.RemoveAttribute("brinevan:status");
                // Marking the path dirty flags the changed watched attribute for synchronization.
                entity.WatchedAttributes.MarkPathDirty("brinevan:status");
                return;
            }

            // Reads "keys" and falls back to "key". The ids are split on commas or semicolons,
            // trimmed and deduplicated ignoring case, so "burn; poison,Burn" gives burn and
            // poison.
            string keys = effect.GetArg("keys", effect.GetArg("key", ""));
            if (string.IsNullOrWhiteSpace(keys)) return;

            var ids = keys.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                          .Select(k => k.Trim())
                          .Where(k => !string.IsNullOrWhiteSpace(k))
                          .Distinct(System.StringComparer.OrdinalIgnoreCase)
                          .ToList();
            if (ids.Count == 0) return;

            var tree = entity.WatchedAttributes.GetTreeAttribute("brinevan:status");
            // Without a status tree there is nothing to remove.
            if (tree == null) return;

            foreach (var id in ids)
            {
                if (tree.HasAttribute(id))
                {
                    tree.RemoveAttribute(id);
                }
            }
            // The path is marked dirty even when none of the listed ids were present.
            entity.WatchedAttributes.MarkPathDirty("brinevan:status");
        }
    }
}
