using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using VsQuest.Systems.EncounterEngine;
using VsQuest.Systems.EncounterEngine.Combat;
using VsQuest.Systems.Combat;
using VsQuest.Systems.Modifiers;
using VsQuest.Systems.Progression;
using VsQuest.Systems;

namespace VsQuest
{
    /// <summary>
    /// Quest action that pays out per-challenge boss bonuses.
    /// Resolution order:
    /// <list type="number">
    ///   <item>
    ///     <description>
    ///       Look up the <see cref="EncounterDefinition"/> by the triggering <c>questId</c>.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       Find the ambient orchestrator that owns the encounter.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       Snapshot the player's set of passed challenge ids.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       Process the boss kill through a matching mode, or through an
    ///       <see cref="EncounterProgressionBridge"/> as a fallback.
    ///     </description>
    ///   </item>
    /// </list>
    /// </summary>
    public class EncounterChallengeBonusesAction : IQuestAction
    {
        /// <summary>
        /// Runs when a boss quest completes; every missing dependency or lookup ends the action
        /// silently, so a non-boss quest pays nothing and raises no error.
        /// </summary>
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
            // A player without a live entity gets no payout, since the persisted challenge store
            // reads from the player and the modes key rewards by UID.
            if (sapi == null || player?.Entity == null || message == null) return;

            // Use questId as the source of truth.
            string questId = message.questId;
            // The encounter definition is found only through the quest id, so a message without
            // one cannot be matched to any encounter.
            if (string.IsNullOrWhiteSpace(questId)) { return; }

            var enc = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            if (enc == null) { return; }

            EncounterDefinition def = enc.FindDefinitionByQuestId(questId);
            // Definitions without a mode have no boss table or reward progression to pay from.
            if (def == null || !def.HasMode) { return; }

            var orchestrator = enc.GetAmbientOrchestrator(def.encounterId);
            if (orchestrator == null) { return; }

            var modes = orchestrator.GetRegisteredModes();
            string uid = player.PlayerUID;

            // Snapshot the player's completed challenges.
            var completedChallenges = CollectCompletedChallenges(sapi, def, modes, player, uid, questId);

            // Resolve the boss variant from the current phase/quest.
            var bossSelection = def.mode?.FindBossByQuestId(questId);
            // FindBossByQuestId yields a (bossKey, variant) pair; null means the quest is not one
            // of this mode's bosses.
            if (bossSelection == null) { return; } // Not a boss quest (e.g. wave quest)
            string resolvedBossKey = bossSelection.Value.Item1;
            int resolvedVariant = bossSelection.Value.Item2;

            // Prefer the live mode instance; fall back to the orchestrator's bridge.
            if (modes != null)
            {
                foreach (var mode in modes)
                {
                    // Only modes that carry reward progression can pay; others are skipped, not
                    // treated as failures.
                    if (mode == null || !mode.HasProgressionForRewards) continue;
                    // Reference equality: the live mode must have been built from this exact
                    // definition's mode config, not an equal copy.
                    if (mode.ModeConfig != def.mode) continue;
                    try
                    {
                        // Returning here is what keeps the bridge fallback from paying the same
                        // boss kill a second time.
                        mode.ProcessBossKill(uid, resolvedBossKey, resolvedVariant, completedChallenges);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // A throwing mode is logged and the loop carries on, so a later matching
                        // mode or the bridge may still pay; if the mode had already granted part
                        // of the reward before throwing, that part can be granted again.
                        QuestLog.Warning("encounter/combat", "[EncounterChallengeBonusesAction] Failed to process boss kill rewards for playerUid='{0}': {1}", uid, ex);
                    }
                }
            }

            // Bridge fallback when no mode instance processed the boss kill.
            PayViaOrchestrator(sapi, orchestrator, def, uid, resolvedBossKey, resolvedVariant, completedChallenges);
        }

        /// <summary>
        /// Returns the challenge ids the player has already Passed for the quest,
        /// taken from a matching mode or, failing that, from the persisted attribute store.
        /// </summary>
        private static List<string> CollectCompletedChallenges(
            ICoreServerAPI sapi,
            EncounterDefinition def,
            IReadOnlyList<AmbientEncounterMode> modes,
            IServerPlayer player,
            string playerUid,
            string questId)
        {
            // An empty list is a valid result and means no challenge bonuses, not an error.
            List<string> list = new List<string>();

            if (modes != null)
            {
                foreach (var mode in modes)
                {
                    if (mode == null) continue;
                    if (mode.ModeConfig != def.mode) continue;
                    try
                    {
                        // The first matching mode with a non-empty list wins; modes that return
                        // empty lists are passed over so another instance, or the store, can
                        // answer.
                        var modeChallenges = mode.GetCompletedChallenges(playerUid, questId);
                        if (modeChallenges != null && modeChallenges.Count > 0)
                        {
                            list.AddRange(modeChallenges);
                            // Stops at the first non-empty result so the same ids are never added
                            // twice from two mode instances.
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        QuestLog.Warning("encounter/combat", "[EncounterChallengeBonusesAction] Failed to get completed challenges for playerUid='{0}' questId='{1}': {2}", playerUid, questId, ex);
                    }
                }
            }

            // Direct read of the player's persisted challenge statuses.
            if (list.Count == 0)
            {
                try
                {
                    var snapshot = EncounterChallengeAttributeStore.LoadPersistedStatuses(
                        player,
                        EncounterChallengeAttributeStore.AttrPrefix(def.mode),
                        questId);
                    if (snapshot != null)
                    {
                        foreach (KeyValuePair<string, ChallengeStatus> kvp in snapshot)
                        {
                            // Only Passed counts; challenges in any other status earn no bonus.
                            if (kvp.Value == ChallengeStatus.Passed) list.Add(kvp.Key);
                        }
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[EncounterChallengeBonusesAction] Failed to read persisted challenges for playerUid='{0}' questId='{1}': {2}", playerUid, questId, ex);
                }
            }

            return list;
        }

        /// <summary>
        /// Falls back to a <see cref="EncounterProgressionBridge"/>
        /// built from the server's progression systems and the orchestrator's modifier system.
        /// </summary>
        private static void PayViaOrchestrator(
            ICoreServerAPI sapi,
            AmbientEncounterOrchestrator orchestrator,
            EncounterDefinition def,
            string playerUid,
            string bossKey,
            int variant,
            List<string> completedChallenges)
        {
            try
            {
                var progSys = sapi.ModLoader.GetModSystem<VsQuest.Systems.Reputation.PlayerProgressionSystem>(true);
                if (progSys == null)
                {
                    QuestLog.Warning("encounter/combat", "[EncounterChallengeBonusesAction] PlayerProgressionSystem missing — cannot pay rewards for playerUid='{0}' bossKey='{1}'", playerUid, bossKey);
                    return;
                }
                // Missing systems are replaced with fresh instances so the bridge can still run;
                // those instances are not the registered ones, so any state they keep lasts only
                // for this call.
                var pity     = sapi.ModLoader.GetModSystem<PitySystem>(true)                  ?? new PitySystem(sapi);
                var diffSys  = sapi.ModLoader.GetModSystem<ProgressiveDifficultySystem>(true) ?? new ProgressiveDifficultySystem(sapi);
                var caseSys  = sapi.ModLoader.GetModSystem<CaseProgressionSystem>(true)      ?? new CaseProgressionSystem(sapi);
                var modSys   = orchestrator.GetOrCreateModifierSystem(sapi);

                var ctx = new EncounterProgressionContext(progSys, pity, diffSys, modSys, caseSys);
                var bridge = new EncounterProgressionBridge(
                    sapi,
                    def.mode,
                    ctx,
                    new Func<string>(() => orchestrator.SharedActiveModifierKey));

                bridge.ProcessBossKill(playerUid, bossKey, variant, completedChallenges);
            }
            catch (Exception ex)
            {
                // Logged as an error rather than a warning because this is the last path; the
                // reward is lost for this kill.
                QuestLog.Error("encounter/combat", "[EncounterChallengeBonusesAction] Orchestrator payout failed for playerUid='{0}' bossKey='{1}': {2}", playerUid, bossKey, ex);
            }
        }
    }
}
