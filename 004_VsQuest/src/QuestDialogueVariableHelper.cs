/*
 * Keeps per-player dialogue variables that record whether a quest is active or completed, stored
 * in VariablesModSystem under a prefix plus the quest id. After each change, the player's variable
 * data is pushed to that player over the "variable" network channel. The single-quest setters
 * write "1" or "0", RemoveQuestState deletes both keys for one quest, and SyncAllForPlayer clears
 * every key with either prefix and then writes keys only for the ids it is given. Every public
 * method returns quietly when the API, the player or the variable system is missing.
 */
using System.Linq;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Server-side helpers for syncing per-player dialogue variables used by
    /// dialogueConditions(questactive_<questid>) to the client.
    /// </summary>
    public static class QuestDialogueVariableHelper
    {
        /// <summary>
        /// Quest id "q1" gives the key "questactive_q1", and its completed key is
        /// "questcompleted_q1".
        /// </summary>
        public const string ActivePrefix = "questactive_";
        public const string CompletedPrefix = "questcompleted_";

        public static void SetQuestActive(ICoreServerAPI sapi, IServerPlayer player, string questId, bool active)
        {
            if (sapi == null || player == null || string.IsNullOrWhiteSpace(questId)) return;
            var varSys = sapi.ModLoader.GetModSystem<VariablesModSystem>();
            if (varSys == null) return;

            // Deactivating writes "0" rather than deleting the key, so the variable stays present
            // with a false value; deletion happens only in RemoveQuestState or SyncAllForPlayer.
            varSys.SetPlayerVariable(player.PlayerUID, ActivePrefix + questId, active ? "1" : "0");
            SendVarData(sapi, player, varSys);
        }

        public static void SetQuestCompleted(ICoreServerAPI sapi, IServerPlayer player, string questId, bool completed)
        {
            if (sapi == null || player == null || string.IsNullOrWhiteSpace(questId)) return;
            var varSys = sapi.ModLoader.GetModSystem<VariablesModSystem>();
            if (varSys == null) return;

            varSys.SetPlayerVariable(player.PlayerUID, CompletedPrefix + questId, completed ? "1" : "0");
            SendVarData(sapi, player, varSys);
        }

        public static void RemoveQuestState(ICoreServerAPI sapi, IServerPlayer player, string questId)
        {
            if (sapi == null || player == null || string.IsNullOrWhiteSpace(questId)) return;
            var varSys = sapi.ModLoader.GetModSystem<VariablesModSystem>();
            if (varSys == null) return;

            string activeKey = ActivePrefix + questId;
            string completedKey = CompletedPrefix + questId;
            // Removes the keys directly from the stored dictionary; if the player has no entry,
            // nothing is removed, but the data is still sent below.
            if (varSys.VarData?.PlayerVariables != null
                && varSys.VarData.PlayerVariables.TryGetValue(player.PlayerUID, out EntityVariables vars))
            {
                vars?.Variables?.Remove(activeKey);
                vars?.Variables?.Remove(completedKey);
            }

            SendVarData(sapi, player, varSys);
        }

        /// <summary>Full replace of quest-state variables for a player at login.</summary>
        public static void SyncAllForPlayer(
            ICoreServerAPI sapi,
            IServerPlayer player,
            System.Collections.Generic.IEnumerable<string> activeIds,
            System.Collections.Generic.IEnumerable<string> completedIds)
        {
            if (sapi == null || player == null) return;
            var varSys = sapi.ModLoader.GetModSystem<VariablesModSystem>();
            if (varSys?.VarData == null) return;

            // Clears old quest keys first, so a quest missing from both lists ends up absent
            // instead of keeping a stale value; ToList copies the matching keys because removing
            // entries while enumerating the dictionary's keys would throw.
            if (varSys.VarData.PlayerVariables.TryGetValue(player.PlayerUID, out EntityVariables vars)
                && vars?.Variables != null)
            {
                var stale = vars.Variables.Keys.Where(k =>
                    k?.StartsWith(ActivePrefix) == true || k?.StartsWith(CompletedPrefix) == true).ToList();
                foreach (string key in stale)
                {
                    vars.Variables.Remove(key);
                }
            }

            if (activeIds != null)
            {
                foreach (string id in activeIds)
                {
                    // Blank ids are skipped, so no key consisting of the bare prefix is ever
                    // written.
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    varSys.SetPlayerVariable(player.PlayerUID, ActivePrefix + id, "1");
                }
            }

            // An id that appears in both lists ends up with both its active and completed keys set
            // to "1".
            if (completedIds != null)
            {
                foreach (string id in completedIds)
                {
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    varSys.SetPlayerVariable(player.PlayerUID, CompletedPrefix + id, "1");
                }
            }

            SendVarData(sapi, player, varSys);
        }

        /// <summary>
        /// Sends the whole variable data object, not only the changed keys; if the channel lookup
        /// returns null, nothing is sent.
        /// </summary>
        private static void SendVarData(ICoreServerAPI sapi, IServerPlayer player, VariablesModSystem varSys)
        {
            sapi.Network
                .GetChannel("variable")
                ?.SendPacket(varSys.VarData, player);
        }
    }
}
