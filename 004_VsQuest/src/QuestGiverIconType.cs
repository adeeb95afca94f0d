/*
 * Icon states for a quest giver; None is the default zero value.
 */
namespace VsQuest
{
    public enum QuestGiverIconType
    {
        None,
        QuestAvailable,
        QuestActive,
        QuestReady,
        ReputationReward,
        RankReward,
        ShopAvailable,
        Locked,
    }

}
