/*
 * Lets entities with the boss ignore-blocks behaviour disregard chosen blocks in targetable AI
 * tasks. After GetBlockIntersectionBoxes returns, the boxes for a block that the behaviour says to
 * ignore are replaced with an empty array.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace VsQuest.Harmony;

[HarmonyPatch(typeof(AiTaskBaseTargetable), "GetBlockIntersectionBoxes")]
public static class BossLineOfSightPatch
{
    public static void Postfix(AiTaskBaseTargetable __instance, BlockPos pos, ref Cuboidf[] __result)
    {
        try
        {
            // There is nothing to clear when the block already has no boxes.
            if (__result == null || __result.Length == 0) return;
            if (__instance?.entity == null) return;

            EntityBehaviorBossIgnoreBlocks behavior = __instance.entity.GetBehavior<EntityBehaviorBossIgnoreBlocks>();
            if (behavior == null) return;

            Block block = __instance.entity.World.BlockAccessor.GetBlock(pos);
            // Unknown blocks and block id 0 keep their boxes; ShouldIgnoreLineOfSight decides for
            // all others.
            if (block == null || block.BlockId == 0) return;

            if (behavior.ShouldIgnoreLineOfSight(block))
            {
                __result = Array.Empty<Cuboidf>();
            }
        }
        catch (Exception ex)
        {
            // Errors are logged as warnings, and the original boxes are kept.
            VsQuest.QuestLog.Warning("bosses/boss-combat", "[BossLineOfSightPatch] Postfix failed: {0}", ex);
        }
    }
}
