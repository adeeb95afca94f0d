// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorPlayerPhysics: the player's physics behavior.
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
    public class EntityBehaviorPlayerPhysics : EntityBehaviorControlledPhysics
    {
        public EntityBehaviorPlayerPhysics(Entity entity) : base(entity) { }
        public override string PropertyName() => "entityplayerphysics";
        /// <summary>Turns the player's controls into motion before the physics step; the stand-in leaves climbing as it is.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void SetPlayerControls(EntityPos pos, EntityControls controls, float dt)
        {
            if (controls.NoClip || controls.IsFlying) controls.IsClimbing = false;
        }
        public readonly CollisionTester collisionTester = new CollisionTester();
        /// <summary>One physics step for the player: moves pos by its motion through terrain collision.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void SimPhysics(float dt, EntityPos pos)
        {
            if (entity is EntityAgent agent)
            {
                SetPlayerControls(pos, agent.Controls, dt);
                ApplyTests(pos, agent.Controls, dt, false);
                return;
            }
            var next = new Vec3d();
            collisionTester.ApplyTerrainCollision(entity, pos, dt * 60f, ref next);
            pos.SetPos(next);
        }
    }
}
