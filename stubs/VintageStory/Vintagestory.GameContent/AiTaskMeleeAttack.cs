// Stand-in of the game's type Vintagestory.GameContent.AiTaskMeleeAttack: an AI task that hits its target when it is within attack range.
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
    /// <summary>
    /// Melee task that should run only while its target is alive and within attackRange (3); damage
    /// defaults to 2.
    /// </summary>
    public class AiTaskMeleeAttack : AiTaskBaseTargetable
    {
        protected float attackRange = 3f;
        protected float damage;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public AiTaskMeleeAttack(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            damage = taskConfig?["damage"].AsFloat(2) ?? 2;
        }

        public override bool ShouldExecute() => targetEntity != null && targetEntity.Alive && targetEntity.Pos.DistanceTo(entity.Pos) <= attackRange;
    }
}
