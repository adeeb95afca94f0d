/*
 * Builds the QuestInfoMessage a quest giver sends to a player. GetAcceptBlocker sorts each of the
 * giver's quest ids into the available, cooldown or reputation-locked list. Each active quest's
 * client state is then refreshed and added as a DTO. A static prefix, set by
 * ApplyEncounterChallengeConditionNamePrefix and shared by all callers, is used when challenge
 * status lines are appended to a DTO's progress text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>Builds the QuestInfoMessage a quest giver sends a player.</summary>
    public static class QuestGiverMessageBuilder
    {
        private static string challengeConditionNamePrefix;

        /// <summary>Lang key prefix of the challenge condition names shown in the progress text.</summary>
        public static void ApplyEncounterChallengeConditionNamePrefix(string prefix) => challengeConditionNamePrefix = prefix;

        private static string ChallengeName(string nameKey)
            => string.IsNullOrEmpty(challengeConditionNamePrefix) ? nameKey : LocalizationUtils.GetSafeMatching(challengeConditionNamePrefix + nameKey, nameKey);

        public static void AugmentProgressTextWithChallenges(ActiveQuestDto dto, List<EncounterChallengeConditionStatusEntry> statuses)
        {
            if (dto == null || statuses == null || statuses.Count == 0) return;
            // Null entries are skipped. A status "done" with bonusShards 3 gives "Name: done
            // (+3)"; zero or fewer shards omits the suffix.
            var lines = statuses.Where(s => s != null).Select(s => $"{ChallengeName(s.nameKey)}: {s.status}" + (s.bonusShards > 0 ? $" (+{s.bonusShards})" : ""));
            // The lines become the whole text when it is empty; otherwise they are appended after
            // a newline.
            dto.progressText = string.IsNullOrEmpty(dto.progressText) ? string.Join("\n", lines) : dto.progressText + "\n" + string.Join("\n", lines);
        }

        /// <summary>
        /// The giver's quests the player may accept now: known, not active, predecessors done, and
        /// per-player quests not done before; those on cooldown or locked by reputation; the player's active
        /// quests with fresh progress.
        /// </summary>
        public static QuestInfoMessage Build(ICoreServerAPI sapi, QuestSystem qs, IServerPlayer player, long questGiverId, IEnumerable<string> giverQuestIds, int questListId)
        {
            var message = new QuestInfoMessage { questGiverId = questGiverId, questListId = questListId };
            var active = qs.GetPlayerQuests(player.PlayerUID);
            // The completed ids are held case-insensitively, matching the registry keys.
            var completed = new HashSet<string>(qs.GetNormalizedCompletedQuestIds(player), StringComparer.OrdinalIgnoreCase);

            foreach (var questId in giverQuestIds ?? Enumerable.Empty<string>())
            {
                // Unknown or null ids are skipped.
                if (!qs.QuestRegistry.TryGetValue(questId ?? "", out var quest)) continue;
                if (active.Any(a => string.Equals(a.questId, quest.id, StringComparison.OrdinalIgnoreCase))) continue;
                string reason = qs.GetAcceptBlocker(player, quest, completed);
                // A null blocker means available. "cooldown:4" is parsed from character 9 onward
                // to 4 days left. "reputation" locks the quest at the unmet requirement's
                // minValue, or 0. Any other reason leaves the quest out of the message entirely.
                if (reason == null) message.availableQuestIds.Add(quest.id);
                else if (reason.StartsWith("cooldown:")) message.cooldownQuests.Add(new CooldownQuestInfo { questId = quest.id, daysLeft = int.Parse(reason.Substring(9)) });
                else if (reason == "reputation") message.lockedQuests.Add(new LockedQuestInfo { questId = quest.id, requiredReputation = qs.UnmetReputationRequirement(player, quest)?.minValue ?? 0, lockReasonLangKey = "brinevan:quest-locked-reputation" });
            }

            foreach (var aq in active)
            {
                if (!qs.QuestRegistry.TryGetValue(aq.questId ?? "", out var quest)) continue;
                // The client state is filled before ActiveQuestDto.FromDomain builds the DTO from
                // the active quest.
                aq.EnsureInitialized(player);
                aq.ClientState.IsCompletableOnClient = aq.IsCompletable(player);
                // Stage completion can only be true for quests that have stages.
                aq.ClientState.IsCurrentStageCompleteOnClient = quest.HasStages && aq.IsCurrentStageCompletable(player, quest);
                aq.ClientState.ProgressValues = aq.GetProgress(player);
                aq.ClientState.ProgressText = QuestProgressTextUtil.GetActiveQuestText(sapi, player, aq);
                message.activeQuests.Add(ActiveQuestDto.FromDomain(aq));
            }
            return message;
        }
    }
}
