/*
 * Lets an AI melee-attack task take its reach from its JSON config: after the constructor runs, a
 * positive attackRange replaces the task's private attackRange field through reflection.
 */
using HarmonyLib;
using Vintagestory.GameContent;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common;

namespace VsQuest.Harmony;

[HarmonyPatch(typeof(AiTaskMeleeAttack), MethodType.Constructor,
    new[] { typeof(EntityAgent), typeof(JsonObject), typeof(JsonObject) })]
public static class AiTaskMeleeAttackRangePatch
{
    public static void Postfix(AiTaskMeleeAttack __instance, JsonObject taskConfig)
    {
        // A missing key reads as -1, so only a value above zero overrides; zero or less keeps the
        // constructor's value.
        float attackRange = taskConfig["attackRange"].AsFloat(-1f);
        if (attackRange > 0f)
        {
            Traverse.Create(__instance).Field<float>("attackRange").Value = attackRange;
        }
    }
}
