/*
 * Objective tracker that is told of block placements, breaks and uses, each with the block code,
 * position array and acting player.
 */
using Vintagestory.API.Common;

namespace VsQuest
{
    public interface IBlockTracker : IObjectiveTracker
    {
        void OnBlockPlaced(string blockCode, int[] position, IPlayer byPlayer);
        void OnBlockBroken(string blockCode, int[] position, IPlayer byPlayer);
        void OnBlockUsed(string blockCode, int[] position, IPlayer byPlayer);
    }
}
