/*
 * Holds the persisted progress of one accepted quest and evaluates it against the quest definition
 * found in the registry. Events come in through OnEntityKilled, OnBlockPlaced, OnBlockBroken and
 * OnBlockUsed. Each one first calls EnsureInitialized so that the counter lists match the
 * objectives of the current stage, and then counts the event against the objectives whose codes
 * match. Completion checks and GetProgress combine these counters with live inventory counts,
 * action-objective implementations and custom trackers. Protobuf serializes all public properties
 * except ClientState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// One quest a player has accepted: which quest, from which giver, which stage, and the event
    /// counters of the current stage's kill / place / break / interact objectives (one per objective,
    /// in list order). Gather objectives count the player's inventory; action objectives ask their
    /// registered ActionObjectiveBase.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ActiveQuest
    {
        public string questId { get; set; }
        public long questGiverId { get; set; }
        public int currentStageIndex { get; set; }
        public long acceptedAtMs { get; set; }
        /// <summary>Lang key that replaces the quest's description while set (setquestdescription action).</summary>
        public string customDescriptionLangKey { get; set; }
        /// <summary>
        /// The counters line up by index with the current stage's objective lists.
        /// </summary>
        public List<int> killTrackers { get; set; } = new();
        public List<int> blockPlaceTrackers { get; set; } = new();
        public List<int> blockBreakTrackers { get; set; } = new();
        public List<int> interactTrackers { get; set; } = new();

        [ProtoIgnore, Newtonsoft.Json.JsonIgnore]
        public ActiveQuestClientState ClientState { get; set; } = new ActiveQuestClientState();

        /// <summary>
        /// Gives null when the quest system, its registry or the id is missing, or when the id is
        /// unknown.
        /// </summary>
        private static Quest Lookup(string questId)
        {
            var qs = QuestSystemCache.Get();
            if (qs?.QuestRegistry == null || questId == null) return null;
            return qs.QuestRegistry.TryGetValue(questId, out var quest) ? quest : null;
        }

        /// <summary>The objectives in force: the current stage's, or the root lists when there are no stages.</summary>
        public static QuestStage CurrentObjectives(Quest quest, int stageIndex)
        {
            if (quest == null) return new QuestStage();
            // The index is clamped: with 3 stages, index 7 uses stage 2 and -1 uses stage 0. A
            // null stage entry becomes an empty stage.
            if (quest.HasStages) return quest.stages[Math.Max(0, Math.Min(stageIndex, quest.stages.Count - 1))] ?? new QuestStage();
            return new QuestStage
            {
                gatherObjectives = quest.gatherObjectives ?? new(),
                killObjectives = quest.killObjectives ?? new(),
                blockPlaceObjectives = quest.blockPlaceObjectives ?? new(),
                blockBreakObjectives = quest.blockBreakObjectives ?? new(),
                interactObjectives = quest.interactObjectives ?? new(),
                actionObjectives = quest.actionObjectives ?? new(),
                customObjectives = quest.customObjectives ?? new()
            };
        }

        /// <summary>Sizes the counter lists to the current stage's objectives.</summary>
        public void EnsureInitialized(IPlayer player)
        {
            var stage = CurrentObjectives(Lookup(questId), currentStageIndex);
            killTrackers = Fit(killTrackers, stage.killObjectives?.Count ?? 0);
            blockPlaceTrackers = Fit(blockPlaceTrackers, stage.blockPlaceObjectives?.Count ?? 0);
            blockBreakTrackers = Fit(blockBreakTrackers, stage.blockBreakObjectives?.Count ?? 0);
            interactTrackers = Fit(interactTrackers, stage.interactObjectives?.Count ?? 0);
            // Restores the client state, which deserialization does not fill because it is
            // excluded.
            ClientState ??= new ActiveQuestClientState();
        }

        private static List<int> Fit(List<int> list, int count)
        {
            list ??= new List<int>();
            while (list.Count < count) list.Add(0);
            if (list.Count > count) list.RemoveRange(count, list.Count - count);
            return list;
        }

        /// <summary>Clears the event counters, as when a new stage starts.</summary>
        public void ResetTrackers()
        {
            // The lists are left empty; the next EnsureInitialized pads them to the new stage's
            // objective counts.
            killTrackers = new();
            blockPlaceTrackers = new();
            blockBreakTrackers = new();
            interactTrackers = new();
        }

        public static bool CodeMatches(Objective objective, string code)
        {
            if (objective == null || string.IsNullOrEmpty(code)) return false;
            if (objective.validCodes == null || objective.validCodes.Count == 0) return false;
            foreach (var valid in objective.validCodes)
            {
                if (string.IsNullOrWhiteSpace(valid)) continue;
                // "*" matches any code.
                if (valid == "*") return true;
                if (valid.EndsWith("*"))
                {
                    // A trailing "*" matches as a case-insensitive prefix of the full code, so
                    // "game:wolf-*" matches "game:wolf-male" but "wolf*" does not.
                    if (code.StartsWith(valid.Substring(0, valid.Length - 1), StringComparison.OrdinalIgnoreCase)) return true;
                }
                else if (string.Equals(valid, code, StringComparison.OrdinalIgnoreCase)) return true;
                else if (!valid.Contains(':') && code.EndsWith(":" + valid, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>Counts one event of a kind against every matching objective; returns true if a counter moved.</summary>
        public bool OnEvent(List<Objective> objectives, List<int> trackers, string code)
        {
            if (objectives == null || trackers == null) return false;
            bool changed = false;
            // The loop stops at the shorter list, and every matching objective counts the same
            // event once.
            for (int i = 0; i < objectives.Count && i < trackers.Count; i++)
            {
                if (!CodeMatches(objectives[i], code)) continue;
                // Counters stop at their objective's demand.
                if (trackers[i] >= objectives[i].demand) continue;
                trackers[i]++;
                changed = true;
            }
            return changed;
        }

        public bool OnEntityKilled(string entityCode, IPlayer player)
        {
            EnsureInitialized(player);
            return OnEvent(CurrentObjectives(Lookup(questId), currentStageIndex).killObjectives, killTrackers, entityCode);
        }

        public bool OnBlockPlaced(string blockCode, IPlayer player)
        {
            EnsureInitialized(player);
            return OnEvent(CurrentObjectives(Lookup(questId), currentStageIndex).blockPlaceObjectives, blockPlaceTrackers, blockCode);
        }

        public bool OnBlockBroken(string blockCode, IPlayer player)
        {
            EnsureInitialized(player);
            // "mineblock" action objectives (questId, objectiveId, blockCode, need) count the break themselves.
            bool changed = OnActionObjectiveEvent<MineBlockObjective>(blockCode, 1, player);
            // The non-short-circuit | makes the block-break objectives count even when an action
            // objective has already changed.
            return OnEvent(CurrentObjectives(Lookup(questId), currentStageIndex).blockBreakObjectives, blockBreakTrackers, blockCode) | changed;
        }

        /// <summary>
        /// Counts an event (a block broken, a stack crafted or smelted) against the action objectives of type T
        /// in force (args: questId, objectiveId, code, need), unless a timer of the stage holds them back; returns true if a count moved.
        /// </summary>
        public bool OnActionObjectiveEvent<T>(string code, int amount, IPlayer player) where T : ActionObjectiveBase
        {
            var quest = Lookup(questId);
            var registry = QuestSystemCache.Get()?.ActionObjectiveRegistry;
            bool changed = false;
            foreach (var action in CurrentObjectives(quest, currentStageIndex).actionObjectives ?? new())
            {
                // Only registry entries of the requested objective type are counted.
                if (registry?.GetValueOrDefault(action?.id ?? "") is not T objective) continue;
                if (!ActionObjectiveBase.TryParseBaseArgs(action.args, out var qid, out var oid, out var target, out int need)) continue;
                if (!QuestTimeGateUtil.AllowsActionObjectiveProgress(player, quest, registry, currentStageIndex, action)) continue;
                // Whether something changed is judged by the first progress value before and after
                // the increment.
                var before = objective.GetProgress(player, action.args)[0];
                objective.TryIncrement(player, code, amount, qid, oid, target, need);
                changed |= objective.GetProgress(player, action.args)[0] != before;
            }
            return changed;
        }

        public bool OnBlockUsed(string blockCode, IPlayer player)
        {
            EnsureInitialized(player);
            return OnEvent(CurrentObjectives(Lookup(questId), currentStageIndex).interactObjectives, interactTrackers, blockCode);
        }

        /// <summary>How many items of the objective's codes the player carries.</summary>
        public static int CountItems(IPlayer player, Objective objective)
        {
            int count = 0;
            var inv = player?.InventoryManager;
            if (inv == null) return 0;
            foreach (var inventory in inv.Inventories.Values)
            {
                if (inventory == null) continue;
                foreach (var slot in inventory)
                {
                    var code = slot?.Itemstack?.Collectible?.Code?.ToString();
                    // Whole stack sizes are added from every inventory the player has.
                    if (code != null && CodeMatches(objective, code)) count += slot.Itemstack.StackSize;
                }
            }
            return count;
        }

        private static bool ActionObjectiveDone(IPlayer player, ActionWithArgs objective, bool onlyRequirements)
        {
            var qs = QuestSystemCache.Get();
            // A null objective or a missing registry counts as done, while an id that is not
            // registered counts as not done.
            if (objective == null || qs?.ActionObjectiveRegistry == null) return true;
            if (!qs.ActionObjectiveRegistry.TryGetValue(objective.id ?? "", out var impl)) return false;
            // In requirements-only mode, objectives that are not completion requirements do not
            // block.
            if (onlyRequirements && !impl.IsCompletionRequirement(objective.args)) return true;
            return impl.IsCompletable(player, objective.args);
        }

        private static bool ObjectivesDone(QuestStage stage, ActiveQuest aq, IPlayer player)
        {
            // This indexes the counter lists directly, so the callers run EnsureInitialized first
            // to size them.
            for (int i = 0; i < (stage.killObjectives?.Count ?? 0); i++) if (aq.killTrackers[i] < stage.killObjectives[i].demand) return false;
            for (int i = 0; i < (stage.blockPlaceObjectives?.Count ?? 0); i++) if (aq.blockPlaceTrackers[i] < stage.blockPlaceObjectives[i].demand) return false;
            for (int i = 0; i < (stage.blockBreakObjectives?.Count ?? 0); i++) if (aq.blockBreakTrackers[i] < stage.blockBreakObjectives[i].demand) return false;
            for (int i = 0; i < (stage.interactObjectives?.Count ?? 0); i++) if (aq.interactTrackers[i] < stage.interactObjectives[i].demand) return false;
            foreach (var gather in stage.gatherObjectives ?? new()) if (CountItems(player, gather) < gather.demand) return false;
            foreach (var action in stage.actionObjectives ?? new()) if (!ActionObjectiveDone(player, action, true)) return false;
            foreach (var custom in stage.customObjectives ?? new())
            {
                // A tracker is created afresh for each custom objective, and a null tracker does
                // not block completion.
                var tracker = ObjectiveTrackerRegistry.Create(custom);
                if (tracker != null && !tracker.IsComplete) return false;
            }
            return true;
        }

        public bool IsCurrentStageCompletable(IPlayer player, Quest quest)
        {
            EnsureInitialized(player);
            return ObjectivesDone(CurrentObjectives(quest, currentStageIndex), this, player);
        }

        /// <summary>True when the objectives in force are met and, with stages, this is the last stage.</summary>
        public bool IsCompletable(IPlayer player)
        {
            var quest = Lookup(questId);
            if (quest == null) return false;
            // With stages, only the last stage can complete the quest; earlier stages are checked
            // with IsCurrentStageCompletable.
            if (quest.HasStages && currentStageIndex < quest.stages.Count - 1) return false;
            return IsCurrentStageCompletable(player, quest);
        }

        /// <summary>have/need pairs of every objective in force, in the order kill, place, break, interact, gather, action.</summary>
        public List<int> GetProgress(IPlayer player)
        {
            EnsureInitialized(player);
            var stage = CurrentObjectives(Lookup(questId), currentStageIndex);
            var result = new List<int>();
            for (int i = 0; i < stage.killObjectives.Count; i++) result.AddRange(new[] { killTrackers[i], stage.killObjectives[i].demand });
            for (int i = 0; i < stage.blockPlaceObjectives.Count; i++) result.AddRange(new[] { blockPlaceTrackers[i], stage.blockPlaceObjectives[i].demand });
            for (int i = 0; i < stage.blockBreakObjectives.Count; i++) result.AddRange(new[] { blockBreakTrackers[i], stage.blockBreakObjectives[i].demand });
            for (int i = 0; i < stage.interactObjectives.Count; i++) result.AddRange(new[] { interactTrackers[i], stage.interactObjectives[i].demand });
            // The gather count is capped at the demand, so carrying 12 against a demand of 10
            // reports 10/10.
            foreach (var gather in stage.gatherObjectives) result.AddRange(new[] { Math.Min(CountItems(player, gather), gather.demand), gather.demand });
            var qs = QuestSystemCache.Get();
            foreach (var action in stage.actionObjectives)
            {
                if (qs?.ActionObjectiveRegistry != null && qs.ActionObjectiveRegistry.TryGetValue(action?.id ?? "", out var impl))
                    result.AddRange(impl.GetProgress(player, action.args) ?? new List<int>());
            }
            return result;
        }
    }
}
