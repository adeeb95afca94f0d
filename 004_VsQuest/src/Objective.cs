using System.Collections.Generic;

namespace VsQuest;

/// <summary>
/// Represents an objective within a quest stage that must be completed to progress.
/// Objectives define specific tasks players must perform (gathering items, killing entities, etc.).
/// </summary>
public class Objective
{
    /// <summary>
    /// validCodes, validTags and positions stay null unless set.
    /// </summary>
    public List<string> validCodes { get; set; }
    public List<string> validTags { get; set; }
    public int demand { get; set; }
    public List<string> positions { get; set; }
    /// <summary>
    /// Starts as an empty list, so it is not null by default.
    /// </summary>
    public List<ActionWithArgs> actionRewards { get; set; } = new();
    public bool removeAfterFinished { get; set; }
    public string nameKey { get; set; }
    public string completeSound { get; set; }
    /// <summary>
    /// Pitch and volume both default to 1.
    /// </summary>
    public float completePitch { get; set; } = 1;
    public float completeVolume { get; set; } = 1;
}
