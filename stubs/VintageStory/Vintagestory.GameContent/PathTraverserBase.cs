// Stand-in of the game's type Vintagestory.GameContent.PathTraverserBase: moves an entity along a path to a target.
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
    public class PathTraverserBase
    {
        protected Entity entity;
        protected Vec3d target;
        public PathTraverserBase(Entity entity) { this.entity = entity; }

        /// <summary>True when no path is being followed.</summary>
        public virtual bool Ready => target == null;
        public Vec3d CurrentTarget => target;

        public virtual bool NavigateTo_Async(Vec3d target, float movingSpeed, float targetDistance, Action OnGoalReached, Action OnStuck, Action onNoPath = null, int searchDepth = 10000, int mhdistanceTolerance = 0)
        {
            this.target = target?.Clone();
            return this.target != null;
        }

        public virtual void Stop() { target = null; }
        /// <summary>True while a path is followed.</summary>
        public virtual bool Active => target != null;
        /// <summary>Looks for a path to the current target again.</summary>
        public virtual void Retarget() { }
        /// <summary>Walks straight to the target, without searching a path.</summary>
        public virtual bool WalkTowards(Vec3d target, float movingSpeed, float targetDistance, Action OnGoalReached, Action OnStuck)
        {
            this.target = target?.Clone();
            return this.target != null;
        }
    }
}
