// Stand-in of the game's type Vintagestory.API.Common.DamageSource: where damage came from.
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

namespace Vintagestory.API.Common
{
    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public Entity SourceEntity;
        public Entity CauseEntity;
        public Vec3d SourcePos;
        public int DamageTier;
        public float KnockbackStrength = 1;
        public bool IgnoreInvFrames;
        public Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
    }
}
