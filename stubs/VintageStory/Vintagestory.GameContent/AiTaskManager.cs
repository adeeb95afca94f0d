// Stand-in of the game's type Vintagestory.GameContent.AiTaskManager: runs the AI tasks of an entity.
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
    /// Holds only the entity and a stopped flag: StopTasks sets TasksStopped, and nothing here
    /// clears it.
    /// </summary>
    public class AiTaskManager
    {
        protected Entity entity;
        public AiTaskManager(Entity entity) { this.entity = entity; }
        public bool TasksStopped { get; private set; }
        public virtual void StopTasks() { TasksStopped = true; }
    }
}
