using System.Collections.Generic;

namespace VsQuest
{
    /// <summary>
    /// A quest as loaded from config/quests (one JSON object per quest). When stages are given, the
    /// root-level objectives are ignored and the stages run in order.
    /// </summary>
    public class Quest
    {
        public string id { get; set; }
        public int cooldown { get; set; }
        public bool perPlayer { get; set; }
        public string predecessor { get; set; }
        public List<string> predecessors { get; set; }
        public int maxCharges { get; set; }
        public int chargeCooldown { get; set; }
        public bool notifyOnComplete { get; set; }
        public List<Objective> gatherObjectives { get; set; } = new();
        public List<Objective> killObjectives { get; set; } = new();
        public List<Objective> blockPlaceObjectives { get; set; } = new();
        public List<Objective> blockBreakObjectives { get; set; } = new();
        public List<Objective> interactObjectives { get; set; } = new();
        public List<ActionWithArgs> actionObjectives { get; set; } = new();
        public List<CustomObjective> customObjectives { get; set; } = new();
        public List<ItemReward> itemRewards { get; set; } = new();
        public RandomItemReward randomItemRewards { get; set; } = new();
        public List<ActionWithArgs> actionRewards { get; set; } = new();
        public List<QuestReputationRequirement> reputationRequirements { get; set; } = new();
        public List<QuestStage> stages { get; set; } = new();
        public List<ActionWithArgs> onAcceptedActions { get; set; } = new();
        /// <summary>Extra JSON objects by name that other systems read (e.g. encounter challenges).</summary>
        public Dictionary<string, Newtonsoft.Json.Linq.JToken> customData { get; set; }

        public bool HasStages => stages != null && stages.Count > 0;

        /// <summary>The action objectives in force at that stage (the root list when there are no stages).</summary>
        public List<ActionWithArgs> GetActionObjectives(int stageIndex) => ActiveQuest.CurrentObjectives(this, stageIndex).actionObjectives;
    }

    /// <summary>One action call: the registered action id and its arguments.</summary>
    public class ActionWithArgs
    {
        public string id { get; set; }
        public string[] args { get; set; } = new string[0];
        /// <summary>Names an action objective within its stage (objectives that fire their own completion).</summary>
        public string objectiveId { get; set; }
        /// <summary>';'-separated action string run once when the objective completes (ActionStringExecutor).</summary>
        public string onCompleteActions { get; set; }
    }

    /// <summary>A reputation a player must hold to be offered the quest.</summary>
    public class QuestReputationRequirement
    {
        public string scope { get; set; }
        public string id { get; set; }
        public int minValue { get; set; }
    }
}
