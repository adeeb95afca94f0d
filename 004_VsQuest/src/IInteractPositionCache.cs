/*
 * Updates a stored position, given as an int array, for a quest id.
 */
namespace VsQuest
{
    public interface IInteractPositionCache
    {
        void UpdatePosition(string questId, int[] position);
    }
}
