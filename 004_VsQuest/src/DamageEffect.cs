/*
 * Deals health damage to the context's targets through each target's health behavior.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using ArcanumLib.Common;
using Vintagestory.GameContent;

namespace VsQuest
{
    public class DamageEffect : IAbilityEffect
    {
        public string Type => "Damage";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            float amount = effect.GetArg("amount", "damage", 0f);
            // The amount comes from the amount or damage argument. Zero or negative amounts do
            // nothing.
            if (amount <= 0f) return;
            string damageType = effect.GetArg<string>("damageType", "BluntAttack");

            if (effect.GetArg("scaleBySource", false) && ctx.Source != null)
            {
                amount = CalculateScaledDamage(ctx.Source, amount);
            }

            // The Targets array takes precedence. PrimaryTarget is hit only when the array is null
            // or empty.
            var targets = ctx.Targets?.Targets;
            if (targets == null || targets.Length == 0)
            {
                if (ctx.Targets?.PrimaryTarget != null)
                    ApplyDamage(ctx, ctx.Targets.PrimaryTarget, amount, damageType);
            }
            else
            {
                foreach (var entity in targets)
                {
                    if (entity == null) continue;
                    ApplyDamage(ctx, entity, amount, damageType);
                }
            }
        }

        private static float CalculateScaledDamage(Entity source, float baseAmount)
        {
            return baseAmount;
        }

        private static void ApplyDamage(AbilityContext ctx, Entity target, float amount, string damageType)
        {
            // Tamed entities and entities without a health behavior take no damage.
            if (AbilityDamage.IsTamed(target)) return;

            var behavior = target.GetBehavior<EntityBehaviorHealth>();
            if (behavior == null) return;

            // The name is parsed ignoring case, and an unknown name falls back to BluntAttack.
            if (!Enum.TryParse(damageType, true, out EnumDamageType dmgType))
                dmgType = EnumDamageType.BluntAttack;

            // Player sources get a player-specific damage source, while all others go through the
            // generic factory.
            var dmgSource = ctx.Source is EntityPlayer ? DamageHelper.CreatePlayer(ctx.Source, dmgType, true) :
                                                         DamageHelper.Create(ctx.Source, dmgType, true);
            // amount is passed by ref and may be changed by the health behavior. Because it is
            // this method's own copy, the change does not carry over to the next target.
            behavior.OnEntityReceiveDamage(dmgSource, ref amount);
        }
    }
}
