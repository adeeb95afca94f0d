// Stand-in of the game's type Vintagestory.GameContent.AiTaskBase: the base of an entity's AI tasks, made from the task's and the AI's JSON config.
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
    public abstract class AiTaskBase
    {
        public EntityAgent entity;
        protected IWorldAccessor world;
        protected JsonObject taskConfig;
        protected JsonObject aiConfig;
        public float Priority;
        protected Random rand;
        /// <summary>The task does not start again before this time (world milliseconds).</summary>
        protected long cooldownUntilMs;
        /// <summary>The animation the task plays (its "animation" config), or null.</summary>
        protected AnimationMetaData animMeta;
        protected PathTraverserBase pathTraverser;

        public AiTaskBase(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        {
            this.entity = entity;
            this.world = entity?.World;
            this.taskConfig = taskConfig;
            this.aiConfig = aiConfig;
            Priority = taskConfig?["priority"].AsFloat(0) ?? 0;
            rand = new Random((int)(entity?.EntityId ?? 0));
            string anim = taskConfig?["animation"].AsString();
            if (!string.IsNullOrEmpty(anim)) animMeta = new AnimationMetaData { Code = anim.ToLowerInvariant(), Animation = anim.ToLowerInvariant() };
            pathTraverser = new PathTraverserBase(entity);
        }

        public abstract bool ShouldExecute();
        /// <summary>The task's own conditions besides its ShouldExecute (none configured here).</summary>
        protected virtual bool PreconditionsSatisfied() => entity != null && entity.Alive;
        /// <summary>Whether the world's hour is inside the task's hours (no hours configured: always).</summary>
        protected virtual bool IsInValidDayTimeHours() => true;
        public virtual void StartExecute() { }
        public virtual bool ContinueExecute(float dt) => true;
        public virtual void FinishExecute(bool cancelled) { }
    }
}
