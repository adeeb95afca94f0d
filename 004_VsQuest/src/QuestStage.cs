using System.Collections.Generic;

namespace VsQuest;

/// <summary>
/// Represents a stage in a quest containing objectives and progression data.
/// </summary>
public class QuestStage
{
    /// <summary>
    /// Language key for the stage title.
    /// </summary>
    public string stageTitleLangKey { get; set; }

    /// <summary>
    /// Language key for the stage description.
    /// </summary>
    public string descriptionLangKey { get; set; }

    /// <summary>
    /// Optional custom sound played when this stage is completed.
    /// </summary>
    public string stageCompleteSound { get; set; } = null;

    /// <summary>
    /// Objectives related to gathering items.
    /// </summary>
    public List<Objective> gatherObjectives { get; set; } = new();

    /// <summary>
    /// Objectives related to killing entities.
    /// </summary>
    public List<Objective> killObjectives { get; set; } = new();

    /// <summary>
    /// Objectives related to placing blocks.
    /// </summary>
    public List<Objective> blockPlaceObjectives { get; set; } = new();

    /// <summary>
    /// Objectives related to breaking blocks.
    /// </summary>
    public List<Objective> blockBreakObjectives { get; set; } = new();

    /// <summary>
    /// Objectives related to interacting with a block.
    /// </summary>
    public List<Objective> interactObjectives { get; set; } = new();

    /// <summary>
    /// Actions associated with this stage of the quest.
    /// </summary>
    public List<ActionWithArgs> actionObjectives { get; set; } = new();

    /// <summary>
    /// Custom objectives identified by their type.
    /// </summary>
    public List<CustomObjective> customObjectives { get; set; } = new();

    /// <summary>
    /// Actions to run when this stage is completed.
    /// </summary>
    public List<ActionWithArgs> onStageCompleteActions { get; set; } = new();
}
