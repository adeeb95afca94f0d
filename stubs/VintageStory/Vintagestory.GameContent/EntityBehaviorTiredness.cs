// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorTiredness: the player's tiredness and sleep.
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
    public class EntityBehaviorTiredness : EntityBehavior
    {
        /// <summary>
        /// Plain properties here, neither saved nor synced; the game keeps them in the entity's
        /// watched attributes.
        /// </summary>
        public float Tiredness { get; set; }
        public bool IsSleeping { get; set; }
        public EntityBehaviorTiredness(Entity entity) : base(entity) { }
        public override string PropertyName() => "tiredness";
    }
}
