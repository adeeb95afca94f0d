// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorRepulseAgents: the behavior that pushes touching entities apart.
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
    public class EntityBehaviorRepulseAgents : EntityBehavior
    {
        public EntityBehaviorRepulseAgents(Entity entity) : base(entity) { }
        public override string PropertyName() => "repulseagents";

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnGameTick(float deltaTime) { }

        /// <summary>After the physics step: pushes this entity out of the others it touches.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void AfterPhysicsTick(float dt)
        {
            var world = entity?.World;
            if (world == null) return;
            foreach (var e in world.LoadedEntities.Values)
            {
                if (e == entity) continue;
                WalkEntity(e);
            }
        }

        /// <summary>Pushes the entity away from e when they overlap; true to go on with the next entity.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected bool WalkEntity(Entity e)
        {
            if (e?.Pos == null || entity?.Pos == null) return true;
            double dx = entity.Pos.X - e.Pos.X, dz = entity.Pos.Z - e.Pos.Z;
            double dist = Math.Sqrt(dx * dx + dz * dz);
            double touch = entity.touchDistance + e.touchDistance;
            if (dist <= 0 || dist >= touch) return true;
            double push = (touch - dist) / touch * 0.01;
            entity.Pos.Motion.Add(dx / dist * push, 0, dz / dist * push);
            return true;
        }
    }
}
