// Stand-in of the game's type Vintagestory.GameContent.AiTaskBaseTargetable: an AI task that picks a target entity; blocks between it and the target block its sight by their collision boxes.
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
    public abstract class AiTaskBaseTargetable : AiTaskBase
    {
        public Entity targetEntity;

        protected AiTaskBaseTargetable(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig) { }

        /// <summary>The boxes of the block at pos that block this task's line of sight.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual Cuboidf[] GetBlockIntersectionBoxes(BlockPos pos)
            => entity.World.BlockAccessor.GetBlock(pos)?.CollisionBoxes ?? Array.Empty<Cuboidf>();
    }
}
