// Stand-in of the game's type Vintagestory.GameContent.ModSystemWearableStats: the mod system that lets worn gear (armour, shields) take the damage a player receives; the stand-in passes the damage through its shield step.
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
    public class ModSystemWearableStats : ModSystem
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public float handleDamaged(IPlayer player, float damage, DamageSource dmgSource)
        {
            damage = applyShieldProtection(player, damage, dmgSource);
            return damage;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public float applyShieldProtection(IPlayer player, float damage, DamageSource dmgSource)
        {
            return damage;
        }
    }
}
