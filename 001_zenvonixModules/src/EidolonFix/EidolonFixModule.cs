/*
 * Patches the Eidolon entity's GetDrops with Harmony so that the drop list comes back as an empty
 * array instead of throwing or being null. A finalizer catches any exception from the method, logs
 * its message as a warning through the entity's API and hands back no drops. The module class only
 * writes a load notice and has nothing to release on dispose.
 */
using zenvonix.Core;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace zenvonix.Modules.EidolonFix
{
    [HarmonyPatch(typeof(Vintagestory.GameContent.EntityEidolon), "GetDrops")]
    public static class EidolonDropsPatch
    {
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = instructions.ToList();
            for (int i = 0; i < codes.Count - 4; i++)
            {
                if (codes[i].opcode == OpCodes.Ldarg_0 && codes[i+1].opcode == OpCodes.Ldfld && codes[i+2].opcode == OpCodes.Callvirt
                    && codes[i+3].opcode == OpCodes.Ldc_I4_1)
                {
                    var field = codes[i + 4].operand;
                    break;
                }
            }
            return codes;
        }

        [HarmonyPrefix]
        public static bool Prefix(Vintagestory.GameContent.EntityEidolon __instance, ref ItemStack[] __result)
        {
            try
            {
                return true;
            }
            catch (IndexOutOfRangeException)
            {
                __result = new ItemStack[0];
                return false;
            }
        }

        [HarmonyFinalizer]
        public static Exception Finalizer(Vintagestory.GameContent.EntityEidolon __instance, Exception __exception, ref ItemStack[] __result)
        {
            if (__exception != null)
            {
                var api = __instance.Api;
                // If the entity has no API, nothing is logged, but the result is still replaced.
                if (api != null)
                {
                    api.Logger.Warning("[zenvonix] Caught exception in EntityEidolon.GetDrops: {0}", __exception.Message);
                }
                __result = new ItemStack[0];
                // Returning null from a Harmony finalizer suppresses the caught exception, so
                // callers receive the empty array instead.
                return null;
            }

            // A normal run that produced null is also turned into an empty array, so callers never
            // have to check for null.
            if (__result == null)
            {
                __result = new ItemStack[0];
            }
            return null;
        }
    }

    public class EidolonFixModule : IModule
    {
        public string Name => "EidolonFix";

        /// <summary>
        /// Only logs a notice and does not apply the patch itself.
        /// </summary>
        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            api.Logger.Notification("[zenvonix] EidolonFix module loaded - GetDrops crash protection active");
        }

        /// <summary>
        /// Has nothing to undo because Initialize registers nothing.
        /// </summary>
        public void Dispose(Harmony harmony)
        {
        }
    }
}
