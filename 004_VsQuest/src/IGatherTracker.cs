/*
 * Objective tracker that also receives notice when a player's inventory changes.
 */
using Vintagestory.API.Common;

namespace VsQuest
{
    public interface IGatherTracker : IObjectiveTracker
    {
        void OnInventoryChanged(IPlayer player);
    }
}
