namespace VsQuest;

/// <summary>
/// A custom objective which is specified by its type.
/// </summary>
public class CustomObjective : Objective
{
    /// <summary>
    /// Names the custom objective kind; all other fields come from Objective.
    /// </summary>
    public string type { get; set; }
}
