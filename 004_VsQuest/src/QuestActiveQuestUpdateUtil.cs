/*
 * Builds and sends a silent quest info packet that refreshes a server player's active quests on
 * their client. SendUpdate reads the player's active quests from the cached quest system and skips
 * entries whose id is not in the quest registry. For each remaining quest it recomputes the client
 * state and turns it into a DTO. AugmentChallengeProgressIfNeeded then adds challenge condition
 * statuses from a combat module to that DTO. The packet is sent only when at least one DTO
 * remains, and exceptions inside the work are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Systems.Combat;

namespace VsQuest
{
    /// <summary>
    /// Sends the current active quest state of a player as a silent update.
    /// Each known active quest gets its client state refreshed (completable flags,
    /// progress values and progress text) and, where available, challenge condition statuses.
    /// </summary>
    public static class QuestActiveQuestUpdateUtil
    {
        public static void SendUpdate(IPlayer player, ICoreServerAPI sapi)
        {
            if (player == null || sapi == null) return;
            if (player.Entity == null) return;

            var serverPlayer = player as IServerPlayer;
            // Only server players can be sent the packet, so any other IPlayer implementation ends
            // the call here.
            if (serverPlayer == null) return;

            try
            {
                var qs = QuestSystemCache.Get(sapi);
                if (qs?.QuestRegistry == null) return;

                var activeQuests = qs.GetPlayerQuests(player.PlayerUID);
                if (activeQuests == null || activeQuests.Count == 0) return;

                // Ids are compared ignoring case, so an active quest whose id differs from a
                // registry key only in letter case still passes the filter below.
                var knownQuestIds = new HashSet<string>(qs.QuestRegistry.Keys, StringComparer.OrdinalIgnoreCase);
                var activeQuestDtos = new List<ActiveQuestDto>();
                for (int i = 0; i < activeQuests.Count; i++)
                {
                    ActiveQuest aq = activeQuests[i];
                    if (aq == null || string.IsNullOrWhiteSpace(aq.questId) || !knownQuestIds.Contains(aq.questId)) continue;

                    // If this lookup finds nothing, quest stays null and the stage flag below
                    // evaluates to false.
                    qs.QuestRegistry.TryGetValue(aq.questId, out var quest);

                    aq.EnsureInitialized(player);

                    aq.ClientState.IsCompletableOnClient = aq.IsCompletable(player);
                    aq.ClientState.IsCurrentStageCompleteOnClient = quest?.HasStages == true && aq.IsCurrentStageCompletable(player, quest);
                    aq.ClientState.ProgressValues = aq.GetProgress(player);
                    aq.ClientState.ProgressText = QuestProgressTextUtil.GetActiveQuestText(sapi, player, aq);

                    // The client state is filled before this point so the DTO built here reflects
                    // the freshly computed values.
                    var dto = ActiveQuestDto.FromDomain(aq);

                    AugmentChallengeProgressIfNeeded(player, aq, dto);

                    activeQuestDtos.Add(dto);
                }

                // If every active quest was filtered out, no packet is sent.
                if (activeQuestDtos.Count == 0) return;

                var questInfoMessage = new QuestInfoMessage
                {
                    questGiverId = -1,
                    silentUpdate = true,
                    activeQuests = activeQuestDtos
                };

                sapi.Network
                    .GetChannel("brinevan")
                    .SendPacket(questInfoMessage, serverPlayer);
            }
            catch (Exception ex)
            {
                // The exception is logged as a warning and not rethrown, so callers don't receive
                // it.
                QuestLog.Warning(
                    "quests/quest-events",
                    "[QuestActiveQuestUpdateUtil] Failed to send active quest update: {0}",
                    ex);
            }
        }

        /// <summary>
        /// Copies the challenge condition statuses of the first registered combat module
        /// for this player and quest onto the outgoing DTO.
        /// </summary>
        private static void AugmentChallengeProgressIfNeeded(IPlayer player, ActiveQuest aq, ActiveQuestDto dto)
        {
            if (player == null || aq == null || dto == null) return;

            var combatModule = VsQuest.Systems.Combat.CombatModuleRegistry.GetFirst();
            if (combatModule == null) return;

            var statuses = combatModule.GetChallengeConditionStatuses(player.PlayerUID, aq.questId);

            // A null or empty status list leaves the DTO unchanged.
            if (statuses != null && statuses.Count > 0)
            {
                QuestGiverMessageBuilder.AugmentProgressTextWithChallenges(dto, statuses);
            }
        }
    }
}
