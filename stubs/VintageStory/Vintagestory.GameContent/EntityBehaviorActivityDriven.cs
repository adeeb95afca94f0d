// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorActivityDriven: drives an NPC by its activity system.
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
    public class EntityBehaviorActivityDriven : EntityBehavior
    {
        public EntityActivitySystem ActivitySystem = new EntityActivitySystem();
        public EntityBehaviorActivityDriven(Entity entity) : base(entity) { }
        public override string PropertyName() => "activitydriven";
    }
}
