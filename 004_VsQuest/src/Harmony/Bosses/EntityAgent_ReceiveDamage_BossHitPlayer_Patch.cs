using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using VsQuest.Systems.Interfaces;

namespace VsQuest.Harmony.Bosses
{
    // A hit on a player by a quest target (a boss or its minion) is handed to the combat quest
    // modules, the reverse path of EntityBehaviorQuestTarget's hand-on of hits on the boss.
    [HarmonyPatch(typeof(EntityAgent), nameof(EntityAgent.ReceiveDamage))]
    public static class EntityAgent_ReceiveDamage_BossHitPlayer_Patch
    {
        public static void Postfix(EntityAgent __instance, DamageSource damageSource, float damage)
        {
            if (damageSource == null || damageSource.Type == EnumDamageType.Heal) return;
            if (!(__instance is EntityPlayer entityPlayer) || !(entityPlayer.Player is IServerPlayer player)) return;
            if (!(__instance.Api is ICoreServerAPI sapi)) return;

            // The cause entity is the boss when a projectile of its own made the hit.
            Entity sourceAgent = damageSource.GetCauseEntity() ?? damageSource.SourceEntity;
            if (sourceAgent?.GetBehavior<EntityBehaviorQuestTarget>() == null) return;

            foreach (var module in sapi.ModLoader.Systems.OfType<ICombatQuestModule>().ToList())
                module.OnPlayerDamagedByBoss(player, damage, sourceAgent, damageSource);
        }
    }
}
