// Stand-in of the game's type Vintagestory.GameContent.ModSystemWearableStats: the mod system that lets worn gear (armour, shields) take the damage a player receives; the stand-in passes the damage through its shield step (a shield in hand takes part of the hit).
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

        static readonly string[] wearableStats = { "walkspeed", "healingeffectivness", "hungerrate", "rangedWeaponsAcc", "rangedWeaponsSpeed" };

        /// <summary>Sums the "statModifiers" attributes of the worn items into the player's "wearablemod" stats.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void updateWearableStats(IInventory inv, IServerPlayer player)
        {
            var sums = wearableStats.ToDictionary(s => s, s => 0f);
            if (inv != null)
            {
                foreach (ItemSlot slot in inv)
                {
                    var mods = slot?.Itemstack?.Collectible?.Attributes?["statModifiers"];
                    if (mods == null || !mods.Exists) continue;
                    foreach (string stat in wearableStats) sums[stat] += mods[stat].AsFloat(0);
                }
            }
            var stats = player?.Entity?.Stats;
            if (stats == null) return;
            foreach (var kv in sums) stats.Set(kv.Key, "wearablemod", kv.Value, true);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public float applyShieldProtection(IPlayer player, float damage, DamageSource dmgSource)
        {
            // Each shield in hand ("shield": { "protectionChance", "damageAbsorption" }) may take part of the hit and wears by one.
            var entity = player?.Entity;
            if (entity == null) return damage;
            foreach (var slot in new[] { entity.LeftHandItemSlot, entity.RightHandItemSlot })
            {
                var shield = slot?.Itemstack?.ItemAttributes?["shield"];
                if (shield == null || !shield.Exists || damage <= 0) continue;
                if (entity.World.Rand.NextDouble() >= shield["protectionChance"].AsFloat(1)) continue;
                damage = Math.Max(0, damage - shield["damageAbsorption"].AsFloat(0));
                slot.Itemstack.Collectible.DamageItem(entity.World, entity, slot, 1, true);
            }
            return damage;
        }
    }
}
