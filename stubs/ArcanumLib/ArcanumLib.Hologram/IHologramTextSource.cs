// Stand-in of the maker's type ArcanumLib.Hologram.IHologramTextSource: a block that shows floating text above itself.
using Vintagestory.API.MathTools;

namespace ArcanumLib.Hologram
{
    public interface IHologramTextSource
    {
        BlockPos Position { get; }
        string GetHologramText();
        double[] GetHologramColor();
        long GetHologramVersion();
        float GetHologramRange();
        float GetHologramHeightOffset();
        bool IsHologramVisible();
        bool IsHologramVisibleThroughWalls();
    }
}
