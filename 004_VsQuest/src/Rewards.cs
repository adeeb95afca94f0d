using System.Collections.Generic;

namespace VsQuest;

/// <summary>
/// Represents an item reward for quest completion.
/// </summary>
public class ItemReward
{
    public string itemCode { get; set; }
    public int amount { get; set; }
}

/// <summary>
/// Represents a random item reward where N items are selected from a pool.
/// </summary>
public class RandomItemReward
{
    /// <summary>
    /// The pool starts empty rather than null; selectAmount says how many entries to pick.
    /// </summary>
    public List<RandomItem> items { get; set; } = new();
    public int selectAmount { get; set; }
}
