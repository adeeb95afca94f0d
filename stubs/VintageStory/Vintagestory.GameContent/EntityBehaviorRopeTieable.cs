// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorRopeTieable: the behaviour that lets a creature be tied to a rope.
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
    public class EntityBehaviorRopeTieable : EntityBehavior
    {
        public EntityBehaviorRopeTieable(Entity entity) : base(entity) { }
        public override string PropertyName() => "ropetieable";
        /// <summary>Whether a rope can be attached: the creature is alive and not mounted.</summary>
        public bool CanAttach() => entity.Alive && (entity as EntityAgent)?.MountedOn == null;
    }
}
