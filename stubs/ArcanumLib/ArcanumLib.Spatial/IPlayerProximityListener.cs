// Stand-in of the maker's library type ArcanumLib.Spatial.IPlayerProximityListener: something at a position that wants to know which players come within its radius.
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ArcanumLib.Spatial
{
    public interface IPlayerProximityListener
    {
        BlockPos Position { get; }
        float Radius { get; }
        void OnPlayerEntered(IServerPlayer player);
        void OnPlayerStayed(IServerPlayer player);
        void OnPlayerExited(IServerPlayer player);
    }
}
