/*
 * Enumerates block actions an objective counts: place, break, interact.
 */
namespace VsQuest
{
    public enum BlockObjectiveType
    {
        Place = 0,
        Break = 1,
        Interact = 2,
    }
}
