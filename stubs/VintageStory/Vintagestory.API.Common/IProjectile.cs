// Stand-in of the game's type Vintagestory.API.Common.IProjectile: what a thrown or shot entity carries: its shooter, damage and stacks.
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

namespace Vintagestory.API.Common
{
    public interface IProjectile
    {
        Entity FiredBy { get; set; }
        float Damage { get; set; }
        int DamageTier { get; set; }
        EnumDamageType DamageType { get; set; }
        bool IgnoreInvFrames { get; set; }
        ItemStack ProjectileStack { get; set; }
        ItemStack WeaponStack { get; set; }
        float DropOnImpactChance { get; set; }
        bool DamageStackOnImpact { get; set; }
        bool NonCollectible { get; set; }
        bool EntityHit { get; }
        float Weight { get; set; }
        bool Stuck { get; set; }
        bool Collectible { set; }
    }
}
