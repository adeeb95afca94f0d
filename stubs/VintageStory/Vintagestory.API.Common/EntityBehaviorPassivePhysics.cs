// Stand-in of the game's type Vintagestory.API.Common.EntityBehaviorPassivePhysics: the physics of passive entities.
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

namespace Vintagestory.API.Common
{
    public class EntityBehaviorPassivePhysics : EntityBehavior
    {
        public EntityBehaviorPassivePhysics(Entity entity) : base(entity) { }
        public override string PropertyName() => "entitypassivephysics";
        readonly CollisionTester collisionTester = new CollisionTester();
        /// <summary>One physics step: moves the entity by its motion through terrain collision.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnPhysicsTick(float dt)
        {
            // The game's passive physics applies gravity, drag and liquid effects to the motion
            // before colliding, while this stub only runs terrain collision on the motion as it
            // stands.
            var next = new Vec3d();
            collisionTester.ApplyTerrainCollision(entity, entity.ServerPos, dt * 60f, ref next);
            entity.ServerPos.SetPos(next);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AfterPhysicsTick(float dt) { entity.Pos.SetFrom(entity.ServerPos); }
    }
}
