// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorWritingSurface: the behavior of an entity that can be written on.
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
    public abstract class EntityBehaviorWritingSurface : EntityBehavior
    {
        public string Text;
        public string SurfaceName;
        public EntityBehaviorWritingSurface(Entity entity) : base(entity) { }
    }
}
