/*
 * Rewrites the IL of DlgTalkComponent.genText so each call or callvirt to a Lang method named Get
 * is redirected to LocalizationUtils.GetSafeStrictDomains.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Vintagestory.API.Config;

namespace VsQuest.Harmony.Dialogue
{
    [HarmonyPatch(typeof(Vintagestory.GameContent.DlgTalkComponent), "genText")]
    public class DlgTalkComponent_genText_Patch
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Returning the untouched instructions leaves genText exactly as vanilla.
            if (!HarmonyPatchSwitches.DialogueEnabled(HarmonyPatchSwitches.Dialogue_DlgTalkComponentPatch)) return instructions;
            var codes = new List<CodeInstruction>(instructions);
            // The replacement takes the same (string, object[]) arguments as Lang.Get's
            // key-plus-args form, so the values already on the evaluation stack feed it unchanged.
            var safeGetMethod = typeof(LocalizationUtils).GetMethod(
                "GetSafeStrictDomains", new[] { typeof(string), typeof(object[]) });

            for (int i = 0; i < codes.Count; i++)
            {
                if (codes[i].opcode == OpCodes.Call || codes[i].opcode == OpCodes.Callvirt)
                {
                    var targetMethod = codes[i].operand as MethodInfo;
                    if (targetMethod != null &&
                        targetMethod.DeclaringType == typeof(Lang) &&
                        targetMethod.Name == "Get")
                    {
                        // Emitted as Call even where the original was Callvirt, since the
                        // replacement is static.
                        codes[i] = new CodeInstruction(OpCodes.Call, safeGetMethod);
                    }
                }
            }
            // Every other instruction passes through in its original order.
            return codes;
        }
    }
}
