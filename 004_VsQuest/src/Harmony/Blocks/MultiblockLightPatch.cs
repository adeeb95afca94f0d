using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest.Harmony.Blocks
{
    /// <summary>
    /// Lets multiblock parts glow with the light of the block they belong to.
    /// If the native result emits no light and the instance is a BlockMultiblock,
    /// the patch follows pos + OffsetInv to the resolved block and takes its glow instead.
    /// </summary>
    [HarmonyPatch(typeof(CollectibleObject),
                  nameof(CollectibleObject.GetLightHsv),
                  new System.Type[] { typeof(IBlockAccessor), typeof(BlockPos), typeof(ItemStack) })]
    public static class MultiblockLightPatch
    {
        // Postfix only replaces __result when the native value has no glow; any part that already
        // emits light keeps its own value.
        public static void Postfix(CollectibleObject __instance, IBlockAccessor blockAccessor, BlockPos pos, ref byte[] __result)
        {
            if (!HarmonyPatchSwitches.BlockMiscEnabled(HarmonyPatchSwitches.BlockMisc_MultiblockLight)) return;

            // Already glowing — nothing to do.
            if (__result != null && __result.Length > 2 && __result[2] > 0) return;

            // Only act on multiblock parts.
            BlockMultiblock host = __instance as BlockMultiblock;
            if (host == null) return;
            // Without OffsetInv there is no way to reach the resolved block, so the native result
            // is left unchanged.
            if (blockAccessor == null || pos == null || host.OffsetInv == null) return;

            BlockPos resolvedPos = pos.AddCopy(host.OffsetInv);
            Block resolvedBlock = blockAccessor.GetBlock(resolvedPos);
            // Stopping when the target is another multiblock part keeps this from chaining from
            // one part to the next.
            if (resolvedBlock == null || resolvedBlock is BlockMultiblock) return;

            // Passing a null stack asks the resolved block for its light as placed in the world,
            // not as an item.
            byte[] glow = resolvedBlock.GetLightHsv(blockAccessor, resolvedPos, null);
            // Index 2 of the HSV triple is the brightness; a zero there means no glow, so it is
            // not copied.
            if (glow != null && glow.Length > 2 && glow[2] > 0)
            {
                __result = glow;
            }
        }
    }
}
