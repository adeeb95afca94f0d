// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorGait: an entity's walking gaits; the modifier scales its move speed.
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
    public class EntityBehaviorGait : EntityBehavior
    {
        public double MoveSpeedModifier = 1;
        public EntityBehaviorGait(Entity entity) : base(entity) { }
        public override string PropertyName() => "gait";
    }
}
