// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorHealth: an entity's health; damage received lowers it, a heal raises it.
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
        private float maxHealth = 20;
        /// <summary>Kept in the health tree's "maxhealth", so what the mods write there is read back.</summary>
        public float MaxHealth
        {
            get => entity.WatchedAttributes.GetTreeAttribute("health")?.GetFloat("maxhealth", maxHealth) ?? maxHealth;
            set { maxHealth = value; entity.WatchedAttributes.GetOrAddTreeAttribute("health").SetFloat("maxhealth", value); }
        }
        public float Health
        {
            get => entity.WatchedAttributes.GetTreeAttribute("health")?.GetFloat("currenthealth", MaxHealth) ?? MaxHealth;
            set { var t = entity.WatchedAttributes.GetOrAddTreeAttribute("health"); if (!t.HasAttribute("maxhealth")) t.SetFloat("maxhealth", MaxHealth); t.SetFloat("currenthealth", value); }
        }
        public override string PropertyName() => "health";
        /// <summary>Max health from the type's "maxhealth"; a new entity starts at its "currenthealth" (else full), a loaded one keeps its own.</summary>
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            maxHealth = attributes["maxhealth"].AsFloat(maxHealth);
            if (entity.WatchedAttributes.GetTreeAttribute("health") == null) { MaxHealth = maxHealth; Health = attributes["currenthealth"].AsFloat(maxHealth); }
        }

        public delegate float OnDamagedDelegate(float damage, DamageSource dmgSource);
        /// <summary>Each handler may change the damage before it is taken.</summary>
        public event OnDamagedDelegate onDamaged;

        private readonly Dictionary<string, float> maxHealthModifiers = new Dictionary<string, float>();

        /// <summary>Sets the named bonus to max health; max health is the base (the tree's "basemaxhealth") plus all bonuses.</summary>
        public void SetMaxHealthModifiers(string key, float value)
        {
            var t = entity.WatchedAttributes.GetOrAddTreeAttribute("health");
            if (!t.HasAttribute("basemaxhealth")) t.SetFloat("basemaxhealth", MaxHealth);
            maxHealthModifiers[key] = value;
            MaxHealth = t.GetFloat("basemaxhealth") + maxHealthModifiers.Values.Sum();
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
            if (damageSource.Type == EnumDamageType.Heal) { Health = Math.Min(MaxHealth, Health + damage); return; }
            Health = Math.Max(0, Health - damage);
            if (Health <= 0) entity.Die(EnumDespawnReason.Death, damageSource);
        }
    }
}
