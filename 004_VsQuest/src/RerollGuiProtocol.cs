/*
 * Plain data holders with no behavior: one for the outcome of a reroll, including every
 * candidate's id, name and code for display, and one for a reward waiting to be handed out.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest;

public class RerollResult {
    public bool Success { get; set; }
    
    public string ResultItemId { get; set; }
    public string ResultItemName { get; set; }
    public string[] AllItemIds { get; set; }
    public string[] AllItemNames { get; set; }
    public string[] AllItemCodes { get; set; }
    public string ResultItemCode { get; set; }
    public string GroupId { get; set; }
    /// <summary>
    /// If no other value is set, the animation defaults to "simplespin".
    /// </summary>
    public string AnimationType { get; set; } = "simplespin";
}

public class PendingRerollReward {
    public string GroupId { get; set; }
    public string RewardItemId { get; set; }
    public string RewardItemName { get; set; }      // Item name to show in GUI
    public ItemStack RewardStack { get; set; }      // Actual item reward
}
