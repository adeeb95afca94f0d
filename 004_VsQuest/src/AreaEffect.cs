/*
 * Applies a nested effect list to each qualifying entity around a chosen point. ResolveCenter
 * picks the point, and the world is queried for entities within the radius. Each entity that
 * passes the liveness, self and filter checks gets the sub-effects, with ctx.Targets temporarily
 * replaced by that single entity. The caller's targets are put back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Selects live entities within a radius and runs a sub-effect list for
    /// each one, with ctx.Targets set to that entity so the sub-effects land on it.
    /// </summary>
    public class AreaEffect : IAbilityEffect
    {
        public string Type => "Area";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            float radius = effect.GetArg("radius", 0f);
            // A zero or negative radius, or no server API, disables the effect.
            if (radius <= 0f || ctx?.Sapi == null) return;

            Vec3d center = ResolveCenter(ctx, effect);
            if (center == null) return;

            var registry = ctx.EffectRegistry;
            if (registry == null || effect.Then == null || effect.Then.Count == 0) return;

            bool includeSelf = effect.GetArg("includeSelf", false);
            // Read as a float and truncated. A value of 0 or less means no limit.
            int maxTargets = (int)effect.GetArg("maxTargets", 0f);
            var filter = ParseFilter(effect.GetArg("targetFilter", ""));

            // The same radius serves as both the horizontal and the vertical range.
            Entity[] nearby = ctx.Sapi.World.GetEntitiesAround(center, radius, radius, null);
            if (nearby == null) return;

            var originalTargets = ctx.Targets;
            int applied = 0;
            try
            {
                foreach (var entity in nearby)
                {
                    // Entities that are not agents have no Alive flag, so they are never skipped
                    // as dead.
                    if (entity == null) continue;
                    if (entity is EntityAgent living && !living.Alive) continue;
                    // The source is excluded before filtering, so a "self" filter token only
                    // matters when includeSelf is true.
                    if (!includeSelf && entity == ctx.Source) continue;
                    if (filter != null && filter.Count > 0 && !MatchesFilter(entity, filter, ctx.Source)) continue;
                    // The limit is checked after the other filters, so only qualifying entities
                    // count. For example, maxTargets 3 stops at the fourth qualifying entity.
                    if (maxTargets > 0 && applied >= maxTargets) break;

                    applied++;
                    ctx.Targets = new AbilityTarget
                    {
                        PrimaryTarget = entity,
                        Targets = new[] { entity },
                        Position = entity.Pos?.XYZ
                    };
                    foreach (var sub in effect.Then)
                    {
                        if (sub == null) continue;
                        registry.TryApply(ctx, state, sub);
                    }
                }
            }
            finally
            {
                // Restored in finally, so later effects of the same activation see the original
                // targets even if a sub-effect throws.
                ctx.Targets = originalTargets;
            }
        }

        private static Vec3d ResolveCenter(AbilityContext ctx, AbilityEffect effect)
        {
            // "ground" prefers the target position and then the context position. Any unrecognized
            // origin value falls back to the source position.
            string origin = effect.GetArg("origin", "source").ToLowerInvariant();
            return origin switch
            {
                "target" => ctx.Targets?.PrimaryTarget?.Pos?.XYZ,
                "ground" => ctx.Targets?.Position ?? ctx.Position,
                _ => ctx.Source?.Pos?.XYZ
            };
        }

        /// <summary>
        /// Produces comma-separated, trimmed tokens, so "player, boss" becomes {player, boss}.
        /// Blank input gives null, which disables filtering.
        /// </summary>
        private static HashSet<string> ParseFilter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return null;
            return new HashSet<string>(
                filter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                      .Select(s => s.ToLowerInvariant()),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tokens combine with OR, so any matching token admits the entity, and unknown tokens
        /// match nothing. "creature" means any agent that is not a player.
        /// </summary>
        private static bool MatchesFilter(Entity e, HashSet<string> filter, Entity source)
        {
            if (e == null) return false;
            if (filter.Contains("any")) return true;
            if (filter.Contains("self") && e == source) return true;
            if (filter.Contains("player") && e is EntityPlayer) return true;
            if (filter.Contains("creature") && e is EntityAgent && !(e is EntityPlayer)) return true;
            if (filter.Contains("boss") && e.GetBehavior<EntityBehaviorBoss>() != null) return true;
            return false;
        }
    }
}
