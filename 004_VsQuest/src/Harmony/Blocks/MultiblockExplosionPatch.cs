using System;
using ArcanumLib.Common;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest.Harmony.Blocks
{
    // Skips the explosion handling of multiblock blocks and of blocks carrying the
    // multiblock behavior, so an explosion does not tear multi-part blocks apart.
    // Every other block still runs its explosion handling normally.
    [HarmonyPatch(typeof(Block), nameof(Block.OnBlockExploded), new Type[] {
        typeof(IWorldAccessor), typeof(BlockPos), typeof(BlockPos),
        typeof(EnumBlastType), typeof(string)
    })]
    public static class MultiblockExplosionPatch
    {
        public static bool Prefix(Block __instance)
        {
            if (!HarmonyPatchSwitches.BlockMiscEnabled(HarmonyPatchSwitches.BlockMisc_MultiblockExplosion)) return true;
            // Returning false skips the block's own explosion handling. Multiblock parts and
            // blocks with the multiblock behaviour are left intact.
            if (__instance is BlockMultiblock) return false;
            return !__instance.HasBehavior<BlockBehaviorMultiblock>();
        }
    }
}
