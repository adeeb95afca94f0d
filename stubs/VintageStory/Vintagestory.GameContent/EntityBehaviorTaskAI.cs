// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorTaskAI: the AI of a creature: its task manager and path traverser.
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
    /// <summary>
    /// Makes its task manager and traverser up front; unlike the game, it loads no AI tasks.
    /// </summary>
    public class EntityBehaviorTaskAI : EntityBehavior
    {
        public AiTaskManager TaskManager;
        public PathTraverserBase PathTraverser;

        public EntityBehaviorTaskAI(Entity entity) : base(entity)
        {
            TaskManager = new AiTaskManager(entity);
            PathTraverser = new PathTraverserBase(entity);
        }

        public override string PropertyName() => "taskai";
    }
}
