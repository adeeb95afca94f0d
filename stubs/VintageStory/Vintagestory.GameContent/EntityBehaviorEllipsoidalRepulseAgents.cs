// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorEllipsoidalRepulseAgents: the repulsion behavior of entities with an ellipsoidal hit box.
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
    public class EntityBehaviorEllipsoidalRepulseAgents : EntityBehaviorRepulseAgents
    {
        public EntityBehaviorEllipsoidalRepulseAgents(Entity entity) : base(entity) { }
        public override string PropertyName() => "ellipsoidalrepulseagents";

        /// <summary>Pushes the entity away from the other; true to go on with the next entity.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool Repulse(Entity e, Vec3d pushVector)
        {
            return WalkEntity(e);
        }
    }
}
