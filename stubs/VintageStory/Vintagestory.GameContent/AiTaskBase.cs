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

        public AiTaskBase(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        {
            this.entity = entity;
            this.world = entity?.World;
            this.taskConfig = taskConfig;
            this.aiConfig = aiConfig;
            Priority = taskConfig?["priority"].AsFloat(0) ?? 0;
        }

        public abstract bool ShouldExecute();
        public virtual void StartExecute() { }
        public virtual bool ContinueExecute(float dt) => true;
        public virtual void FinishExecute(bool cancelled) { }
    }
}
