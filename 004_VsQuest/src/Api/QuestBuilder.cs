/*
 * Assembles a Quest through chained calls. The constructor creates one Quest with its id and an
 * empty list for every objective, reward, requirement, stage and on-accept collection. Each With
 * method either sets a scalar field or appends one entry to a list, then returns the same builder
 * so calls can be chained. Build hands back that same instance, and BuildAndRegister also passes
 * it to an IVsQuestApi. Because one object is changed throughout, With calls made after Build
 * still change the quest that was already returned.
 */
using System.Collections.Generic;
using VsQuest.Api;

namespace VsQuest.Api
{
    public class QuestBuilder
    {
        private readonly Quest _quest;

        public QuestBuilder(string id)
        {
            // Every list is created here so the With methods can Add without null checks. Scalar
            // fields such as cooldown or perPlayer keep their type defaults until a With method
            // sets them.
            _quest = new Quest
            {
                id = id,
                gatherObjectives = new List<Objective>(),
                killObjectives = new List<Objective>(),
                blockPlaceObjectives = new List<Objective>(),
                blockBreakObjectives = new List<Objective>(),
                interactObjectives = new List<Objective>(),
                actionObjectives = new List<ActionWithArgs>(),
                customObjectives = new List<CustomObjective>(),
                itemRewards = new List<ItemReward>(),
                actionRewards = new List<ActionWithArgs>(),
                reputationRequirements = new List<QuestReputationRequirement>(),
                stages = new List<QuestStage>(),
                onAcceptedActions = new List<ActionWithArgs>()
            };
        }

        public QuestBuilder WithCooldown(int cooldown)
        {
            _quest.cooldown = cooldown;
            return this;
        }

        public QuestBuilder WithPerPlayer(bool perPlayer = true)
        {
            _quest.perPlayer = perPlayer;
            return this;
        }

        public QuestBuilder WithPredecessor(string predecessor)
        {
            _quest.predecessor = predecessor;
            return this;
        }

        /// <summary>
        /// This replaces any earlier list instead of appending to it, so repeated calls keep only
        /// the last set. It leaves the single predecessor field alone, which only WithPredecessor
        /// sets.
        /// </summary>
        public QuestBuilder WithPredecessors(params string[] predecessors)
        {
            _quest.predecessors = new List<string>(predecessors);
            return this;
        }

        /// <summary>
        /// Both fields are written together, so a second call overwrites both. When chargeCooldown
        /// is omitted it becomes 0.
        /// </summary>
        public QuestBuilder WithMaxCharges(int maxCharges, int chargeCooldown = 0)
        {
            _quest.maxCharges = maxCharges;
            _quest.chargeCooldown = chargeCooldown;
            return this;
        }

        /// <summary>
        /// Each call adds a separate entry instead of merging. Two calls with the same codes give
        /// two objectives, each with its own demand. The codes are copied into a new list, so later
        /// edits to the caller's array do not reach the quest.
        /// </summary>
        public QuestBuilder WithKillObjective(int demand, params string[] validCodes)
        {
            _quest.killObjectives.Add(new Objective
            {
                demand = demand,
                validCodes = new List<string>(validCodes)
            });
            return this;
        }

        public QuestBuilder WithGatherObjective(int demand, params string[] validCodes)
        {
            _quest.gatherObjectives.Add(new Objective
            {
                demand = demand,
                validCodes = new List<string>(validCodes)
            });
            return this;
        }

        public QuestBuilder WithBlockPlaceObjective(int demand, params string[] validCodes)
        {
            _quest.blockPlaceObjectives.Add(new Objective
            {
                demand = demand,
                validCodes = new List<string>(validCodes)
            });
            return this;
        }

        public QuestBuilder WithBlockBreakObjective(int demand, params string[] validCodes)
        {
            _quest.blockBreakObjectives.Add(new Objective
            {
                demand = demand,
                validCodes = new List<string>(validCodes)
            });
            return this;
        }

        public QuestBuilder WithInteractObjective(int demand, params string[] validCodes)
        {
            _quest.interactObjectives.Add(new Objective
            {
                demand = demand,
                validCodes = new List<string>(validCodes)
            });
            return this;
        }

        /// <summary>
        /// This has the same shape as the built-in objective kinds, plus a type string that records
        /// which tracker kind the entry is for.
        /// </summary>
        public QuestBuilder WithCustomObjective(string trackerType, int demand, params string[] validCodes)
        {
            _quest.customObjectives.Add(new CustomObjective
            {
                type = trackerType,
                demand = demand,
                validCodes = new List<string>(validCodes)
            });
            return this;
        }

        /// <summary>
        /// Unlike the Objective methods, args is stored as the caller's array itself, not a copy.
        /// If the caller later changes an explicitly passed array, the stored action changes too.
        /// </summary>
        public QuestBuilder WithActionObjective(string actionId, params string[] args)
        {
            _quest.actionObjectives.Add(new ActionWithArgs
            {
                id = actionId,
                args = args
            });
            return this;
        }

        public QuestBuilder WithItemReward(string itemCode, int amount)
        {
            _quest.itemRewards.Add(new ItemReward
            {
                itemCode = itemCode,
                amount = amount
            });
            return this;
        }

        public QuestBuilder WithActionReward(string actionId, params string[] args)
        {
            _quest.actionRewards.Add(new ActionWithArgs
            {
                id = actionId,
                args = args
            });
            return this;
        }

        public QuestBuilder WithOnAcceptedAction(string actionId, params string[] args)
        {
            _quest.onAcceptedActions.Add(new ActionWithArgs
            {
                id = actionId,
                args = args
            });
            return this;
        }

        public QuestBuilder WithReputationRequirement(string scope, string id, int minValue)
        {
            _quest.reputationRequirements.Add(new QuestReputationRequirement
            {
                scope = scope,
                id = id,
                minValue = minValue
            });
            return this;
        }

        /// <summary>
        /// The caller's stage object is stored by reference. Stages keep the order in which they
        /// were added.
        /// </summary>
        public QuestBuilder WithStage(QuestStage stage)
        {
            _quest.stages.Add(stage);
            return this;
        }

        public QuestBuilder WithNotifyOnComplete(bool notify = true)
        {
            _quest.notifyOnComplete = notify;
            return this;
        }

        /// <summary>
        /// This returns the builder's own instance, not a copy. Further With calls on this builder
        /// keep changing the returned quest, and a second Build returns the same object.
        /// </summary>
        public Quest Build()
        {
            return _quest;
        }

        /// <summary>
        /// Builds the quest and immediately registers it with the provided API instance.
        /// </summary>
        /// <param name="api">The API instance to register the quest with.</param>
        /// <returns>The built quest</returns>
        public Quest BuildAndRegister(IVsQuestApi api)
        {
            Quest quest = Build();
            // VsQuestApi ignores a null quest or a blank id, so with that implementation the quest
            // is still returned even when nothing was registered.
            api.RegisterQuest(quest);
            return quest;
        }
    }
}
