/*
 * Holds one ability definition and runs its lifecycle against a per-caster AbilityState.
 * CanExecute checks the context, then charges or cooldown, then hunger saturation, then the
 * registered conditions. Execute resolves targets, pays the cost, applies each effect through the
 * effect registry, and starts the cooldown and active duration. While the state is active, OnTick
 * lets tick effects decide whether it stays active, and TryLethalIntercept lets pre-damage effects
 * cancel lethal damage. The registries and resolver are assigned after construction: a missing
 * resolver or condition registry falls back to a default, while a missing effect registry means no
 * effects run.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    public class AbilityBase : IAbility
    {
        public AbilityDef Def { get; protected set; }

        public AbilityEffectRegistry EffectRegistry { get; set; }

        public AbilityConditionRegistry ConditionRegistry { get; set; }

        public ITargetResolver TargetResolver { get; set; }

        public PresetRegistry Presets { get; set; }

        public AbilityBase(AbilityDef def)
        {
            // Def is required, and from here on only a derived class can replace it.
            Def = def ?? throw new ArgumentNullException("def");
        }

        public virtual bool CanExecute(AbilityContext ctx, AbilityState state)
        {
            // The definition is compared by reference, so a context built for an equal but
            // separate AbilityDef is rejected; a null context also fails here.
            if (ctx?.Def != Def)
            {
                return false;
            }

            if (state == null)
            {
                return false;
            }

            // Charged abilities are gated only by their charge count and ignore IsOnCooldown; the
            // cooldown branch applies only when MaxCharges is 0 or less.
            if (Def.MaxCharges > 0)
            {
                if (state.GetCharges() <= 0)
                {
                    return false;
                }
            }
            else if (state.IsOnCooldown)
            {
                // Only an explicit OnUse by a server-side player gets a message, and passive
                // triggers fail silently. For example, 2300 ms remaining gives 2.3, which is shown
                // as 3 seconds.
                if (ctx.Trigger == AbilityTrigger.OnUse &&
                    ctx.Source is EntityPlayer ownerPlayer &&
                    ownerPlayer.Player is IServerPlayer serverPlayerForCooldown)
                {
                    serverPlayerForCooldown.SendIngameError(
                        "brinevan-cooldown",
                        Lang.GetL(serverPlayerForCooldown.LanguageCode, "brinevan:ability-on-cooldown",
                            Math.Ceiling(state.GetCooldownRemainingMs() / 1000.0)));
                }
                return false;
            }

            if (!HasSatietyFor(ctx))
            {
                return false;
            }

            // The conditions are evaluated last, after the cheap state checks, so a failing charge
            // or cooldown check never reaches them.
            var registry = ConditionRegistry ?? AbilityConditionRegistry.Default;
            var combined = AbilityConditionRegistry.GetConditions(Def);
            return registry.Evaluate(ctx, state, combined);
        }

        public virtual void Execute(AbilityContext ctx, AbilityState state)
        {
            // The base ResolveTargets always returns true, so this early exit only matters for
            // overrides.
            if (!ResolveTargets(ctx, state))
            {
                return;
            }

            // Execute does not call CanExecute again, so the caller must have checked it first;
            // the cost is paid before effects run.
            ConsumeCost(ctx, state);
            ApplyEffects(ctx, state);

            if (Def.CooldownSeconds > 0f)
            {
                // Seconds become milliseconds with truncation, so 2.5 s gives 2500 ms; a cooldown
                // of zero or less leaves the state untouched.
                state.SetCooldown((long)(Def.CooldownSeconds * 1000f));
            }

            if (Def.DurationSeconds > 0f)
            {
                state.SetActiveUntil((long)(Def.DurationSeconds * 1000f));
            }
        }

        /// <summary>
        /// Pays no cost and starts no cooldown. It returns true only when an effect both reports an
        /// intercept and brings damage to zero or below. A partial reduction carries the lowered
        /// damage on to the later effects.
        /// </summary>
        public virtual bool TryLethalIntercept(AbilityContext ctx, AbilityState state, EntityBehaviorHealth health, ref float damage)
        {
            if (!CanExecute(ctx, state))
            {
                return false;
            }

            if (EffectRegistry == null || Def.Effects == null)
            {
                return false;
            }

            // Effects get the registry through the context so that they can look up other effect
            // types.
            ctx.EffectRegistry = EffectRegistry;
            for (var i = 0; i < Def.Effects.Count; i++)
            {
                var effectDef = Def.Effects[i];
                if (effectDef == null)
                {
                    continue;
                }

                if (!EffectRegistry.TryGet(effectDef.Type, out var effect))
                {
                    continue;
                }

                if (effect is IAbilityPreDamageEffect preDamage &&
                    preDamage.InterceptLethal(ctx, state, health, ref damage) &&
                    damage <= 0f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every tick effect runs each tick, with no early break; one false result makes the whole
        /// tick return false. With no registry or no effects, the ability stays active for as long
        /// as the state does.
        /// </summary>
        public virtual bool OnTick(AbilityContext ctx, AbilityState state, float dt)
        {
            if (!state.IsActive())
            {
                return false;
            }

            var active = true;
            if (EffectRegistry != null && Def.Effects != null)
            {
                ctx.EffectRegistry = EffectRegistry;
                for (var i = 0; i < Def.Effects.Count; i++)
                {
                    var effectDef = Def.Effects[i];
                    if (effectDef == null)
                    {
                        continue;
                    }

                    if (!EffectRegistry.TryGet(effectDef.Type, out var effect))
                    {
                        continue;
                    }

                    if (effect is IAbilityTickEffect mutator &&
                        !mutator.Tick(ctx, state, effectDef, dt))
                    {
                        active = false;
                    }
                }
            }

            return active;
        }

        public virtual void OnCancel(AbilityContext ctx, AbilityState state)
        {
            // Only the active window is cleared; cooldown and charges are left as they are.
            state.ClearActive();
        }

        protected virtual bool ResolveTargets(AbilityContext ctx, AbilityState state)
        {
            // Any existing Targets object is reused, and the resolver fills it in place.
            ctx.Targets = ctx.Targets ?? new AbilityTarget();
            var resolver = TargetResolver ?? new AbilityTargetResolver();
            resolver.Resolve(ctx, Def);
            return true;
        }

        /// <summary>
        /// Each Execute spends exactly one charge. Hunger is taken only from player sources, and
        /// only if they have a hunger behavior.
        /// </summary>
        protected virtual void ConsumeCost(AbilityContext ctx, AbilityState state)
        {
            if (Def.MaxCharges > 0)
            {
                state.AddCharges(-1);
            }

            if (Def.HungerCost > 0f && ctx?.Source is EntityPlayer)
            {
                ctx.Source.GetBehavior<EntityBehaviorHunger>()?.ConsumeSaturation(HungerCostFor(ctx));
            }
        }

        /// <summary>
        /// HungerCost 50 with a multiplier of 0.5 gives 25, and a null context counts as a
        /// multiplier of 1.
        /// </summary>
        private float HungerCostFor(AbilityContext ctx) => Def.HungerCost * (ctx?.HungerCostMultiplier ?? 1f);

        /// <summary>
        /// Passes when there is no hunger cost, when the source is not a player, or when the player
        /// has no hunger behavior.
        /// </summary>
        private bool HasSatietyFor(AbilityContext ctx)
        {
            if (Def.HungerCost <= 0f || !(ctx?.Source is EntityPlayer owner))
            {
                return true;
            }

            var hunger = owner.GetBehavior<EntityBehaviorHunger>();
            // With HungerCost 100 and saturation 80 this check fails, and the cast is refused.
            if (hunger == null || hunger.Saturation >= HungerCostFor(ctx))
            {
                return true;
            }

            if (owner.Player is IServerPlayer player && ctx.Trigger == AbilityTrigger.OnUse)
            {
                player.SendIngameError("brinevan-toohungry", Lang.GetL(player.LanguageCode, "brinevan:ability-too-hungry"));
            }

            return false;
        }

        /// <summary>
        /// Unlike the tick and intercept loops, this also passes Presets through the context. The
        /// TryApply result is discarded, so a failing effect does not stop the effects after it.
        /// </summary>
        protected virtual void ApplyEffects(AbilityContext ctx, AbilityState state)
        {
            if (EffectRegistry == null || Def.Effects == null)
            {
                return;
            }

            ctx.EffectRegistry = EffectRegistry;
            ctx.Presets = Presets;
            for (var i = 0; i < Def.Effects.Count; i++)
            {
                var effectDef = Def.Effects[i];
                if (effectDef == null)
                {
                    continue;
                }

                _ = EffectRegistry.TryApply(ctx, state, effectDef);
            }
        }


        /// <summary>
        /// Searches the player's character and gear inventories for any stack whose attributes
        /// contain the key. It returns false for a missing player, a missing inventory manager, or
        /// a blank key.
        /// </summary>
        private bool HasItemAttribute(AbilityContext ctx, string attributeKey)
        {
            if (ctx.Player?.InventoryManager == null || string.IsNullOrWhiteSpace(attributeKey))
            {
                return false;
            }

            var inventoryNames = new[] { "character", "gear" };
            foreach (var invName in inventoryNames)
            {
                var inv = ctx.Player.InventoryManager.GetOwnInventory(invName);
                if (inv == null)
                {
                    continue;
                }

                for (var i = 0; i < inv.Count; i++)
                {
                    var slot = inv[i];
                    if (slot?.Itemstack?.Attributes?.HasAttribute(attributeKey) == true)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
