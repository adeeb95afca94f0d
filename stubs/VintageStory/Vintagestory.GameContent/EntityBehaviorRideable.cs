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
    public class EntityBehaviorRideable : EntityBehavior
    {
        protected long lastJumpMs;
        protected bool jumpNow;

        public EntityBehaviorRideable(Entity entity) : base(entity) { }
        public override string PropertyName() => "rideable";

        /// <summary>Reads the seated riders' controls into the mount's motion (no rider here: nothing moves).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void SeatsToMotion(float dt)
        {
        }
    }
}
