// Stand-in of the game's type Vintagestory.GameContent.PModuleOnGround: declared from its callers (kind, arity and base types they show); members come with the part issues.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.GameContent
{
    public class PModuleOnGround
    {
        /// <summary>When the entity last jumped (world milliseconds).</summary>
        private long lastJump;
        /// <summary>Ground movement of one physics step: the walk vector moves the entity while it stands on ground; a held
        /// jump lifts it by the base jump force, at most once every 500 ms.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DoApply(float dt, Entity entity, EntityPos pos, EntityControls controls)
        {
            if (entity == null || pos == null || controls?.WalkVector == null || !entity.OnGround) return;
            pos.Motion.Add(controls.WalkVector.X, 0, controls.WalkVector.Z);
            if (!controls.Jump || entity.World == null || entity.World.ElapsedMilliseconds - lastJump < 500) return;
            lastJump = entity.World.ElapsedMilliseconds;
            pos.Motion.Y = API.Config.GlobalConstants.BaseJumpForce / 60f;
        }
    }
}
