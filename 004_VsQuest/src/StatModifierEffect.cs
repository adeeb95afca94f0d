using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace VsQuest
{
    // Generic stat modifier. `stat` is any EntityStat channel the game or a creature
    // already uses (e.g. "damagereduction", "walkspeed", "maxhealthExtraPoints"), `code` is our
    // stable key inside that channel and `op` is add / multiply / override.
    // `valuePerLevel * (level - baseLevel)` lets a progression ability scale while active.
    // With durationMs the value is removed again after that many milliseconds
    public class StatModifierEffect : IAbilityEffect
    {
        /// <summary>
        /// Stat and code are both required; the pair identifies the entry, so reapplying it
        /// overwrites the previous value instead of stacking.
        /// </summary>
        public string Type => "StatModifier";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            string stat = effect.GetArg("stat", "");
            string code = effect.GetArg("code", "");
            if (string.IsNullOrWhiteSpace(stat) || string.IsNullOrWhiteSpace(code)) return;

            var sapi = ctx.Sapi;
            if (sapi == null) return;

            float baseLevel = effect.GetArg("baseLevel", 1f);
            float level = baseLevel;
            // A resolved "level" parameter overrides the base level, which otherwise leaves the
            // per-level term at zero.
            if (ctx?.ResolvedParams != null && ctx.ResolvedParams.TryGetValue("level", out float l)) level = l;
            float value = effect.GetArg("value", 0f);
            float perLevel = effect.GetArg("valuePerLevel", 0f);
            // Example: value 0.1, valuePerLevel 0.05, baseLevel 1 and level 4 give 0.1 + 0.05 * 3
            // = 0.25.
            if (perLevel != 0f) value += perLevel * (level - baseLevel);

            string op = effect.GetArg("op", "add").ToLowerInvariant();
            long durationMs = effect.GetArg("durationMs", 0L);
            // A resolved durationMs parameter wins over the effect argument and is truncated to
            // whole milliseconds.
            if (ctx?.ResolvedParams != null && ctx.ResolvedParams.TryGetValue("durationMs", out float durMsParam)) durationMs = (long)durMsParam;

            if (ctx?.Source == null) return;
            // Primary target, else the source entity.
            EntityAgent target = (ctx.Targets?.PrimaryTarget as EntityAgent) ?? (ctx.Source as EntityAgent);
            if (target?.Stats == null) return;

            bool add = true;
            float stored = value;
            // Unknown ops fall through and are applied as add.
            switch (op)
            {
                case "override": add = false; break;          // replaces the whole channel
                case "multiply": stored = value - 1f; break;  // 1.20 -> +0.20 via the ADD factor
                case "add": break;
            }

            target.Stats.Set(stat, code, stored, add);
            NotifyWearableRecalc(sapi, target);

            if (durationMs > 0)
            {
                        // Id-scoped so re-casting the same stat modifier on the same
                // agent cannot have the previous buff's timer unset the new one.
                QuestDeferred.Schedule(
                    $"statmod-{target.EntityId}-{stat}-{code}",
                    () =>
                    {
                        // Removes by code, so whatever value sits under this code at expiry is
                        // cleared.
                        target.Stats?.Remove(stat, code);
                        NotifyWearableRecalc(sapi, target);
                    },
                    (int)durationMs);
            }
        }

        // Players get their wearable stats recalculated so the change registers.
        private static void NotifyWearableRecalc(ICoreServerAPI sapi, EntityAgent target)
        {
            // Only players need the recalculation; other agents return at once.
            if (!(target is EntityPlayer player)) return;
            if (sapi?.World?.PlayerByUid(player.PlayerUID) is IServerPlayer sp)
                VsQuest.Harmony.Items.WearableStatsPatches.RecalculateWearableStats(sp);
        }
    }
}
