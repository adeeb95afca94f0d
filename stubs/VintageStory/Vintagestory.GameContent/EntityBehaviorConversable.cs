// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorConversable: lets a player talk with an NPC; holds each player's dialogue controller.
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
    public class EntityBehaviorConversable : EntityBehavior
    {
        public Dictionary<string, DialogueController> ControllerByPlayer = new Dictionary<string, DialogueController>();
        public EntityBehaviorConversable(Entity entity) : base(entity) { }
        public override string PropertyName() => "conversable";
    }
}
