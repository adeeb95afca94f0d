/*
 * Enumerates which kinds of entity an ability may target; Self is zero.
 */
namespace VsQuest
{
    public enum AbilityTargetKind
    {
        Self = 0,
        Player = 1,
        Creature = 2,
        Boss = 3,
        Any = 4,
    }
}
