// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorRideable: makes an entity a mount: its seats turn the rider's controls into motion, with a jump that has its own timestamp.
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
    public class EntityBehaviorRideable : EntityBehaviorSeatable
    {
        protected long lastJumpMs;
        protected bool jumpNow;
        /// <summary>The ground movement that carries out the motion SeatsToMotion decided.</summary>
        protected PModuleOnGround groundModule = new PModuleOnGround();
        /// <summary>Walk speed per tick at full controls.</summary>
        public const float WalkSpeed = 0.03f;

        public EntityBehaviorRideable(Entity entity) : base(entity) { }
        public override string PropertyName() => "rideable";

        /// <summary>Each tick the seats' controls become the mount's own controls, which move it on the ground; a jump
        /// happens only when SeatsToMotion left jumpNow set.</summary>
        public override void OnGameTick(float dt)
        {
            if (entity is not EntityAgent mount) return;
            SeatsToMotion(dt);
            mount.Controls.Jump = jumpNow;
            groundModule.DoApply(dt, entity, entity.Pos, mount.Controls);
        }

        /// <summary>Reads the controls of the rider on a controllable seat into the mount's motion: forward, backward
        /// and sideways along the mount's yaw; a held jump while on the ground starts a jump (jumpNow, stamped in
        /// lastJumpMs). No rider: the mount stands.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void SeatsToMotion(float dt)
        {
            jumpNow = false;
            var own = (entity as EntityAgent)?.Controls;
            if (own == null) return;
            own.WalkVector.Set(0, 0, 0);
            var rider = (Seats.FirstOrDefault(s => s?.Passenger != null && s.CanControl)?.Passenger as EntityAgent)?.Controls;
            if (rider == null) return;
            double forward = (rider.Forward ? 1 : 0) - (rider.Backward ? 1 : 0), sideways = (rider.Left ? 1 : 0) - (rider.Right ? 1 : 0);
            double sin = Math.Sin(entity.Pos.Yaw), cos = Math.Cos(entity.Pos.Yaw);
            own.WalkVector.Set((forward * sin + sideways * cos) * WalkSpeed, 0, (forward * cos - sideways * sin) * WalkSpeed);
            if (rider.Jump && entity.OnGround)
            {
                jumpNow = true;
                lastJumpMs = entity.World.ElapsedMilliseconds;
            }
        }
    }
}
