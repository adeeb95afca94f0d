// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorHealth: an entity's health; damage received lowers it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorHealth : EntityBehavior
    {
        public EntityBehaviorHealth(Entity entity) : base(entity) { }
        public float MaxHealth = 20;
        public float Health
        {
            get => entity.WatchedAttributes.GetTreeAttribute("health")?.GetFloat("currenthealth", MaxHealth) ?? MaxHealth;
            set { var t = entity.WatchedAttributes.GetOrAddTreeAttribute("health"); t.SetFloat("currenthealth", value); t.SetFloat("maxhealth", MaxHealth); }
        }
        public override string PropertyName() => "health";
        /// <summary>Max health from the type's "maxhealth"; a new entity starts at its "currenthealth" (else full), a loaded one keeps its own.</summary>
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            MaxHealth = attributes["maxhealth"].AsFloat(MaxHealth);
            if (entity.WatchedAttributes.GetTreeAttribute("health") == null) Health = attributes["currenthealth"].AsFloat(MaxHealth);
        }

        public delegate float OnDamagedDelegate(float damage, DamageSource dmgSource);
        /// <summary>Each handler may change the damage before it is taken.</summary>
        public event OnDamagedDelegate onDamaged;

        private float? baseMaxHealth;
        private readonly Dictionary<string, float> maxHealthModifiers = new Dictionary<string, float>();

        /// <summary>Sets the named bonus to max health; max health is the base plus all bonuses.</summary>
        public void SetMaxHealthModifiers(string key, float value)
        {
            baseMaxHealth ??= MaxHealth;
            maxHealthModifiers[key] = value;
            MaxHealth = baseMaxHealth.Value + maxHealthModifiers.Values.Sum();
            var t = entity.WatchedAttributes.GetOrAddTreeAttribute("health");
            t.SetFloat("maxhealth", MaxHealth);
            if (Health > MaxHealth) Health = MaxHealth;
        }

        /// <summary>Deals (or heals, for EnumDamageType.Heal) totalAmount spread over ticks ticks within totalTime.</summary>
        public void ApplyDoTEffect(EnumDamageSource damageSource, EnumDamageType damageType, int damageTier, float totalAmount, TimeSpan totalTime, int ticks, EnumDamageOverTimeEffectType effectType)
        {
            if (ticks <= 0) return;
            float perTick = totalAmount / ticks;
            int intervalMs = (int)(totalTime.TotalMilliseconds / ticks);
            for (int i = 1; i <= ticks; i++)
            {
                entity.Api?.Event.RegisterCallback(_ =>
                {
                    if (!entity.Alive) return;
                    if (damageType == EnumDamageType.Heal) Health = Math.Min(MaxHealth, Health + perTick);
                    else
                    {
                        float dmg = perTick;
                        OnEntityReceiveDamage(new DamageSource { Source = damageSource, Type = damageType, DamageTier = damageTier }, ref dmg);
                    }
                }, intervalMs * i);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnEntityDeath(DamageSource damageSourceForDeath) => base.OnEntityDeath(damageSourceForDeath);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            if (onDamaged != null)
                foreach (OnDamagedDelegate handler in onDamaged.GetInvocationList()) damage = handler(damage, damageSource);
            if (damage <= 0) return;
            Health = Math.Max(0, Health - damage);
            if (Health <= 0) entity.Die(EnumDespawnReason.Death, damageSource);
        }
    }
}
