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

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            if (damage <= 0) return;
            Health = Math.Max(0, Health - damage);
            if (Health <= 0) entity.Die(EnumDespawnReason.Death, damageSource);
        }
    }
}
