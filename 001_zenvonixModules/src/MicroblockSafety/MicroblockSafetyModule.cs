/*
 * Patches two private methods of BlockEntityMicroBlock through Harmony. A prefix on
 * isMergableMaterial answers bad index cases itself and lets the game method run only when both
 * indices fit the list. A finalizer on GenRotatedMaterialIds swallows three exception types.
 * GenRotatedMaterialIds is looked up and patched only after isMergableMaterial was found. Dispose
 * removes both patches for the "zenvonix" owner id and ignores any failure.
 */
using System;
using System.Collections.Generic;
using zenvonix.Core;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace zenvonix.Modules.MicroblockSafety
{
    /// <summary>
    /// Guards BlockEntityMicroBlock material merge math against vanilla index errors and invalid
    /// material lists.
    /// </summary>
    public class MicroblockSafetyModule : IModule
    {
        public string Name => "MicroblockSafety";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            var isMergable = AccessTools.Method(typeof(BlockEntityMicroBlock), "isMergableMaterial");
            if (isMergable == null)
            {
                api.Logger.Warning("[MicroblockSafety] isMergableMaterial not found. Patch skipped.");
            }
            else
            {
                harmony.Patch(
                    isMergable,
                    prefix: new HarmonyMethod(typeof(MicroblockSafetyModule), nameof(IsMergableMaterialPrefix)));

                var gen = AccessTools.Method(typeof(BlockEntityMicroBlock), "GenRotatedMaterialIds");
                if (gen == null)
                {
                    api.Logger.Warning("[MicroblockSafety] GenRotatedMaterialIds not found. Patch skipped.");
                }
                else
                {
                    harmony.Patch(
                        gen,
                        finalizer: new HarmonyMethod(
                            typeof(MicroblockSafetyModule),
                            nameof(GenRotatedMaterialIdsFinalizer)));
                }
            }
        }

        public void Dispose(Harmony harmony)
        {
            try
            {
                var isMergable = AccessTools.Method(typeof(BlockEntityMicroBlock), "isMergableMaterial");
                // Unpatching is limited to the "zenvonix" owner, so patches other owners put on
                // the same methods stay in place.
                if (isMergable != null) harmony.Unpatch(isMergable, HarmonyPatchType.Prefix, "zenvonix");

                var gen = AccessTools.Method(typeof(BlockEntityMicroBlock), "GenRotatedMaterialIds");
                if (gen != null) harmony.Unpatch(gen, HarmonyPatchType.Finalizer, "zenvonix");
            }
            catch
            {
            }
        }

        /// <summary>
        /// A Harmony prefix: returning false skips the game method and uses __result, and returning
        /// true lets it run.
        /// </summary>
        private static bool IsMergableMaterialPrefix(int selfMat, int otherMat,
            RefList<BlockEntityMicroBlock.VoxelMaterial> materials, ref bool __result)
        {
            // Equal indices count as mergable before any bounds check, so 5 and 5 give true even
            // when the list is null or empty.
            if (selfMat == otherMat)
            {
                __result = true;
                return false;
            }

            if (materials == null || materials.Count == 0)
            {
                __result = false;
                return false;
            }

            // Example: with 3 materials, index 3 or -1 gives false here rather than reaching the
            // game code.
            if (selfMat < 0 || selfMat >= materials.Count)
            {
                __result = false;
                return false;
            }

            if (otherMat < 0 || otherMat >= materials.Count)
            {
                __result = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returning null from a Harmony finalizer suppresses the exception the patched method
        /// threw, and returning it lets it propagate.
        /// </summary>
        private static Exception? GenRotatedMaterialIdsFinalizer(Exception? __exception)
        {
            if (__exception == null)
            {
                return null;
            }

            // Only these three types are swallowed; every other exception is passed back to the
            // caller.
            if (__exception is IndexOutOfRangeException ||
                __exception is NullReferenceException ||
                __exception is KeyNotFoundException)
            {
                return null;
            }

            return __exception;
        }
    }
}
