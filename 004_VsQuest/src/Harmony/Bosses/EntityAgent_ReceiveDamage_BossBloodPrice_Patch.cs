/*
 * Runs after EntityAgent.ReceiveDamage and, only on the server, forwards positive, non-heal damage
 * that a player takes from a non-player entity to that attacker's EntityBehaviorBossBloodPrice, if
 * it has one, as OnBossDealtDamage.
 */
using System;
using ArcanumLib.Common;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace VsQuest.Harmony.Bosses
{
    // Boss Blood Price (Vergossener Preis) - server side damage observer.
    [HarmonyPatch(typeof(EntityAgent), nameof(EntityAgent.ReceiveDamage))]
    public static class EntityAgent_ReceiveDamage_BossBloodPrice_Patch
    {
        public static void Postfix(
            EntityAgent __instance,
            DamageSource damageSource,
            float damage)
        {
            if (!HarmonyPatchSwitches.BossEnabled(HarmonyPatchSwitches.Boss_BossBloodPriceDamage)) return;
            // Zero or negative amounts never reach the meter.
            if (damage <= 0f) return;

            // Healing is not damage.
            if (damageSource != null && damageSource.Type == EnumDamageType.Heal)
            {
                return;
            }

            // Only count damage received by players.
            if (!(__instance is EntityPlayer)) return;

            var api = __instance.Api;
            // Server only, so the meter is not fed a second time from client-side calls.
            if (api == null || !api.IsServer()) return;

            // damageSource.SourceEntity is the direct attacker.
            Entity sourceEntity = damageSource?.SourceEntity;
            // Damage without a direct attacker, such as falls, has nothing to credit.
            if (sourceEntity == null) return;

            // Damage between players never feeds the Blood Price meter.
            if (sourceEntity is EntityPlayer)
            {
                return;
            }

            try
            {
                // Entities without the behavior return null here, so ordinary mobs are skipped by
                // the null-conditional call below.
                var bloodPriceBehavior = sourceEntity.GetBehavior<EntityBehaviorBossBloodPrice>();
                bloodPriceBehavior?.OnBossDealtDamage(damage);
            }
            catch (Exception ex)
            {
                // A failure is logged and swallowed so the damage call itself still completes.
                QuestLog.Error(
                    "quests/quest-events",
                    "[BossBloodPriceDamagePatch] Failed to notify blood price: {0}",
                    ex);
            }
        }
    }
}
