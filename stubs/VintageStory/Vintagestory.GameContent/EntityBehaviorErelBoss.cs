// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorErelBoss: the Erel boss's behaviour; its name shows on the boss health bar.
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
    public class EntityBehaviorErelBoss : EntityBehaviorBoss
    {
        public EntityBehaviorErelBoss(Entity entity) : base(entity) { }
        public override string PropertyName() => "erelboss";

        public override string BossName
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => base.BossName;
        }
    }
}
