/*
 * Adds three variable prefixes to dialogue conditions, matched ignoring case in this order:
 * questactive., questcompleted. and reputation. The quest prefixes compare a per-player variable
 * with an expected value. Reputation compares a score with a numeric threshold. Any other
 * variable, a switched-off patch, or a dialogue with no player falls through to the game's own
 * check.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace VsQuest.Harmony;

[HarmonyPatch(typeof(DialogueComponent), nameof(DialogueComponent.IsConditionMet))]
public static class DialogueComponentIsConditionMetPatch
{
    /// <summary>
    /// Read through reflection because the field is private. If it cannot be found this is null,
    /// and every prefixed variable then falls back to the original check.
    /// </summary>
    private static readonly FieldInfo? ControllerField =
        AccessTools.Field(typeof(DialogueComponent), "controller");

    private const string ActiveScope = "questactive.";
    private const string CompletedScope = "questcompleted.";
    private const string ReputationPrefix = "reputation.";

    public static bool Prefix(ref bool __result, string variable, string isValue, bool invertCheck, DialogueComponent __instance)
    {
        if (!HarmonyPatchSwitches.DialogueEnabled(
                HarmonyPatchSwitches.Dialogue_DialogueComponentIsConditionMet)) return true;
        if (string.IsNullOrWhiteSpace(variable)) return true;

        bool isActiveScope = variable.StartsWith(ActiveScope, StringComparison.OrdinalIgnoreCase);
        bool isCompletedScope = !isActiveScope && variable.StartsWith(CompletedScope, StringComparison.OrdinalIgnoreCase);
        bool isReputationScope = !isActiveScope && !isCompletedScope && variable.StartsWith(ReputationPrefix, StringComparison.OrdinalIgnoreCase);

        if (!isActiveScope && !isCompletedScope && !isReputationScope)
        {
            return true;
        }

        DialogueController? controller = ControllerField?.GetValue(__instance) as DialogueController;
        if (controller?.PlayerEntity?.Player == null) return true;

        if (isReputationScope)
        {
            return HandleReputationCondition(ref __result, variable, isValue, invertCheck, controller);
        }

        // Cuts at the first dot, which ends the prefix: questactive.findsword gives findsword, and
        // then the player variable questactive_findsword.
        string rawQuestVar = variable.Substring(variable.IndexOf('.') + 1);
        if (string.IsNullOrWhiteSpace(rawQuestVar)) return true;

        string playerVarName = isActiveScope ? "questactive_" + rawQuestVar : "questcompleted_" + rawQuestVar;
        string? playerValue = controller.VarSys?.GetPlayerVariable(controller.PlayerEntity.Player.PlayerUID, playerVarName);
        // A condition with no value expects "1". An unset player variable is null, so it never
        // equals the expected value; with invertCheck, it always passes.
        string expected = isValue ?? "1";
        __result = invertCheck ? playerValue != expected : playerValue == expected;
        return false;
    }

    private static bool HandleReputationCondition(
        ref bool __result,
        string variable,
        string? isValue,
        bool invertCheck,
        DialogueController controller)
    {
        // The rest of the variable is parsed as follows: faction.X gives faction X, npc.X gives
        // NPC X, and anything else, such as smith or guard.north, is read whole as an NPC id.
        string payload = variable.Substring(ReputationPrefix.Length);
        ReputationScope scope;
        string id;
        int dot = payload.IndexOf('.');
        // Using dot > 0 means a leading dot is not a scope separator, so the whole payload becomes
        // the id.
        if (dot > 0)
        {
            string scopeToken = payload.Substring(0, dot);
            string rest = payload.Substring(dot + 1);
            if (string.Equals(scopeToken, "faction", StringComparison.OrdinalIgnoreCase)) { scope = ReputationScope.Faction; id = rest; }
            else if (string.Equals(scopeToken, "npc", StringComparison.OrdinalIgnoreCase)) { scope = ReputationScope.Npc; id = rest; }
            else { scope = ReputationScope.Npc; id = payload; }
        }
        else { scope = ReputationScope.Npc; id = payload; }

        // An empty id, as in reputation.npc., is answered false without running the original, and
        // invertCheck is not applied.
        if (string.IsNullOrWhiteSpace(id)) { __result = false; return false; }

        IPlayer player = controller.PlayerEntity.Player;
        int current = 0;
        // Uses the reputation mod system when it is loaded. Otherwise it reads the score from the
        // player's watched attributes under a key built from scope and id, defaulting to 0.
        var rep = controller.VarSys?.Api?.ModLoader?.GetModSystem<ReputationSystem>();
        if (rep != null)
        {
            current = rep.GetReputationValue(player, scope, id);
        }
        else
        {
            string tree = scope == ReputationScope.Faction ? "brinevan:rep:faction:" + id : "brinevan:rep:npc:" + id;
            current = player.Entity?.WatchedAttributes?.GetInt(tree, 0) ?? 0;
        }

        int threshold = 0;
        // A missing or non-numeric value leaves the threshold at 0, so any score of 0 or more
        // passes. Example: score 5 with value 10 fails, and with invertCheck it passes.
        int.TryParse(isValue, out threshold);
        bool passed = current >= threshold;
        __result = invertCheck ? !passed : passed;
        return false;
    }
}
