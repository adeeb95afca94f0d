/*
 * Runs another ability definition, named by the defId argument, as a nested execution with a clone
 * of the current context. The effect registry and presets are carried onto the clone. An empty id,
 * or a missing server API, ability system or definition, makes it do nothing.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest;

namespace VsQuest
{
    public class DefEffect : IAbilityEffect
    {
        public string Type => "Def";
        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            var defId = effect.GetArg<string>("defId", "");
            if (string.IsNullOrWhiteSpace(defId) || ctx?.Sapi == null) return;
            var system = ctx.Sapi.ModLoader.GetModSystem<AbilitySystem>();
            if (system == null) return;
            var target = system.GetDef(defId);
            if (target == null) return;

            // Preserve effect registry reference and nested ability context
            var nested = ctx.Clone();
            nested.EffectRegistry = ctx.EffectRegistry;
            nested.Presets = ctx.Presets;
            system.Execute(target, nested);
        }
    }
}
