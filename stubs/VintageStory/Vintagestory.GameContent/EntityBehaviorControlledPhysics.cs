// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorControlledPhysics: the physics behavior of controlled entities.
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
    public class EntityBehaviorControlledPhysics : EntityBehavior
    {
        public EntityBehaviorControlledPhysics(Entity entity) : base(entity) { }
        public override string PropertyName() => "controlledphysics";
        public Entity Entity => entity;

        /// <summary>Moves the entity by its controls for one physics step.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void MotionAndCollision(EntityPos pos, EntityControls controls, float dt)
        {
            ApplyTests(pos, controls, dt, false);
        }
        /// <summary>Vertical speed while climbing (blocks per tick at 60 ticks a second).</summary>
        protected float climbUpSpeed = 0.07f;
        protected float climbDownSpeed = 0.035f;

        /// <summary>One physics step: the walk vector adds to the motion, the motion moves the position, then the block the entity stands in is looked up.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ApplyTests(EntityPos pos, EntityControls controls, float dt, bool remote)
        {
            if (controls?.WalkVector != null) pos.Motion.Add(controls.WalkVector.X, controls.WalkVector.Y, controls.WalkVector.Z);
            // A climbing entity moves up while jumping, down while sneaking, and otherwise holds on.
            if (controls != null && controls.IsClimbing)
            {
                pos.Motion.Y = controls.Jump ? climbUpSpeed : controls.Sneak ? -climbDownSpeed : 0;
            }
            pos.X += pos.Motion.X * dt * 60; pos.Y += pos.Motion.Y * dt * 60; pos.Z += pos.Motion.Z * dt * 60;
            var blockPos = new BlockPos(checked((int)Math.Floor(pos.X)), checked((int)Math.Floor(pos.Y)), checked((int)Math.Floor(pos.Z)));
            entity?.World?.BlockAccessor.GetBlock(blockPos);
        }
    }
}
