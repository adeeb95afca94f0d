using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest;

/// <summary>
/// Zeros the walk-distance objective's persisted progress for a walk quest, so the
/// quest's walk targets count from 0 again.
///
/// <para>Args: arg 0 is the walk quest id. With no args, defaults to the message's
/// source quest. Optional arg 1 is the number of walk targets to reset (default 1,
/// clamped to 1..32).</para>
/// </summary>
public class ResetWalkDistanceQuestAction : PlayerActionBase
{
    protected override int MinArgs => 0;
    protected override string ActionName => "resetwalkdistance";

    /// <summary>
    /// Overrides the message-aware entry so the message's quest id is available as a fallback; the
    /// three-argument Execute below stays empty because all the work happens here.
    /// </summary>
    public override void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
    {
        if (player == null) return;
        ExecuteInternal(sapi, message?.questId, player, args);
    }

    protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
    {
    }

    private void ExecuteInternal(ICoreServerAPI api, string messageQuestId, IServerPlayer player, string[] args)
    {
        string questId = null;
        // A non-blank args[0] wins; otherwise the message's quest id is used. With neither,
        // nothing is reset.
        if (args != null && args.Length >= 1 && !string.IsNullOrWhiteSpace(args[0])) questId = args[0];
        if (string.IsNullOrWhiteSpace(questId)) questId = messageQuestId;
        if (string.IsNullOrWhiteSpace(questId)) return;

        // Optional number of walk targets to reset, clamped to 1..32.
        int maximumWalkTargetsPerQuest = 1;
        if (args != null && args.Length >= 2 && int.TryParse(args[1], out int resolvedLimit))
        {
            maximumWalkTargetsPerQuest = resolvedLimit;
        }

        // Example: "0" or "-5" become 1 and "100" becomes 32. A non-numeric arg keeps the default
        // 1.
        if (maximumWalkTargetsPerQuest < 1) maximumWalkTargetsPerQuest = 1;
        if (maximumWalkTargetsPerQuest > 32) maximumWalkTargetsPerQuest = 32;

        SyncedTreeAttribute treeAttribute = player.Entity.WatchedAttributes;
        for (int index = 0; index < maximumWalkTargetsPerQuest; index++)
        {
            // Target indexes run from 0 to limit-1. Each key is marked dirty so the zeroed value
            // syncs.
            string attributeKey = WalkDistanceObjective.HaveKey(questId, index);
            treeAttribute.SetFloat(attributeKey, 0f);
            treeAttribute.MarkPathDirty(attributeKey);
        }

        WalkDistanceObjective.ClearPlayerCache(player.PlayerUID);
    }
}
