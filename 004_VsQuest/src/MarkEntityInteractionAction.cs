/*
 * Counts a player's interaction with an NPC toward a quest's interact-with-entity objective.
 * Arguments are a quest token, an NPC code and an objective id, optionally followed by a
 * watched-attribute key and a minimum value. The player's active quests are scanned in order. A
 * quest qualifies only if its current stage has a matching objective, its time gate allows
 * progress and the optional minimum is met. For the first qualifying quest, a per-quest, per-NPC
 * counter in the player's watched attributes is raised by one, and completion fires at once if the
 * objective is now completable.
 */
namespace VsQuest;

public class MarkEntityInteractionAction : PlayerActionBase
{
    /// <summary>
    /// Filled lazily on the first call and reused afterwards; if the lookup yields null, the next
    /// call tries again.
    /// </summary>
    private QuestSystem? questSystem;

    protected override int MinArgs => 3;
    protected override string ActionName => "markentityinteraction";

    protected override void Execute(Vintagestory.API.Server.ICoreServerAPI sapi, Vintagestory.API.Server.IServerPlayer byPlayer, string[] args)
    {
        var questToken = args[0];
        var npcCode = args[1];
        var objectiveId = args[2];
        if (string.IsNullOrWhiteSpace(questToken) || string.IsNullOrWhiteSpace(npcCode) || string.IsNullOrWhiteSpace(objectiveId))
            return;

        questSystem ??= QuestSystemCache.Get(sapi);
        if (questSystem?.QuestRegistry == null)
            return;

        var playerQuests = questSystem.GetPlayerQuests(byPlayer.PlayerUID);
        if (playerQuests == null || playerQuests.Count == 0)
        {
            QuestLog.Warning("quests/quest-events", $"[markentityinteraction] {byPlayer?.PlayerName}: no active quests — mark '{objectiveId}' target '{npcCode}' dropped");
            return;
        }

        // Search the player's active quests for an InteractWithEntity action whose
        // args match (questId, npcCode) and whose objectiveId equals the requested one.
        foreach (var active in playerQuests)
        {
            // Null or id-less entries are skipped rather than aborting the whole scan.
            if (active == null || string.IsNullOrWhiteSpace(active.questId))
            {
                continue;
            }

            if (!questSystem.QuestRegistry.TryGetValue(active.questId, out var quest))
                continue;

            var stageActions = quest?.GetActionObjectives(active.currentStageIndex);
            if (stageActions == null || stageActions.Count == 0)
                continue;

            ActionWithArgs? matched = null;
            for (var i = 0; i < stageActions.Count; i++)
            {
                var candidate = stageActions[i];
                if (candidate == null) continue;
                // A candidate matches only if it is an interactwithentity action with the same
                // objective id, at least three args, args[0] equal to this quest's id and args[1]
                // equal to the NPC code after trimming, all case-insensitive.
                if (!string.Equals(candidate.id, "interactwithentity", StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(candidate.objectiveId, objectiveId, StringComparison.OrdinalIgnoreCase)) continue;
                if (candidate.args == null || candidate.args.Length < 3) continue;
                if (!string.Equals(candidate.args[0], active.questId, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(candidate.args[1]?.Trim(), npcCode.Trim(), StringComparison.OrdinalIgnoreCase)) continue;

                matched = candidate;
                break;
            }

            if (matched == null)
            {
                // Log when the requested objectiveId exists on another stage of the
                // active quest than the player's current one.
                if (quest?.HasStages == true && quest.stages != null)
                {
                    for (var s = 0; s < quest.stages.Count; s++)
                    {
                        if (s == active.currentStageIndex) continue;
                        var stages = quest.stages[s]?.actionObjectives;
                        if (stages == null) continue;
                        foreach (var o in stages)
                        {
                            if (o != null && o.objectiveId != null
                                && string.Equals(o.objectiveId, objectiveId, StringComparison.OrdinalIgnoreCase))
                            {
                                QuestLog.Warning("quests/quest-events", $"[markentityinteraction] {byPlayer?.PlayerName}: objective '{objectiveId}' belongs to stage {s} of '{active.questId}' but player is on stage {active.currentStageIndex} — stage/attribute desync");
                            }
                        }
                    }
                }
                // This warning only logs; no counter is bumped, and the scan moves on to the
                // player's next active quest.
                continue;
            }

            // A time gate that rejects progress skips this quest, leaving later quests still
            // eligible.
            if (!QuestTimeGateUtil.AllowsActionObjectiveProgress(
                    byPlayer, quest, questSystem?.ActionObjectiveRegistry, active.currentStageIndex, matched))
            {
                continue;
            }

            var objAttrs = byPlayer?.Entity?.WatchedAttributes;
            if (objAttrs == null)
            {
                continue;
            }

            // Respect an optional watched attribute gate (key, minimum) before bumping.
            if (args.Length >= 5 && !string.IsNullOrWhiteSpace(args[3]))
            {
                var watchedKey = args[3];
                // A non-numeric minimum silently skips this quest.
                if (!int.TryParse(args[4], out var watchedInt))
                {
                    continue;
                }
                // A missing key reads as 0. For example, a key of "talks" with a minimum of "2"
                // and a stored value of 1 gives 1 < 2, so the mark is skipped.
                var watchedValue = objAttrs.GetLongSafe(watchedKey, 0L);
                if (watchedValue < watchedInt)
                {
                    QuestLog.Debug("quests/quest-events", $"[markentityinteraction] {byPlayer?.PlayerName}: gate '{watchedKey}' {watchedValue} < {watchedInt} — mark '{objectiveId}' skipped");
                    continue;
                }
            }

            // The key comes from the objective class, so the objective's completion check reads
            // the same counter written here.
            var countKey = InteractWithEntityObjective.CountKey(active.questId, npcCode);
            var current = objAttrs.GetLongSafe(countKey, 0L);
            // Read as a long but stored as an int, clamped so a counter already at int.MaxValue
            // stays there instead of wrapping negative.
            objAttrs.SetInt(countKey, (int)Math.Min(current + 1L, int.MaxValue));
            // Flags the changed attribute path as dirty so the new count is synced.
            objAttrs.MarkPathDirty(countKey);
            QuestLog.Info("quests/quest-events", $"[markentityinteraction] {byPlayer?.PlayerName}: marked '{objectiveId}' ({npcCode}) on '{active.questId}' stage {active.currentStageIndex}, count {current + 1}");

            // If the consuming InteractWithEntity objective is now completable,
            // fire its completion right away.
            if (questSystem.ActionObjectiveRegistry != null
                && questSystem.ActionObjectiveRegistry.TryGetValue("interactwithentity", out var completionObjective)
                && completionObjective != null
                && completionObjective.IsCompletable(byPlayer, matched.args))
            {
                // Uses the args of the matched stage action, not this action's own args, to judge
                // completion.
                QuestActionObjectiveCompletionUtil.TryFireOnComplete(sapi, byPlayer, active, matched, matched.objectiveId, emitTransitionCommand: true);
            }

            // Ends after the first bumped quest, whether or not completion fired, so one call adds
            // at most one count.
            return;
        }
    }
}
