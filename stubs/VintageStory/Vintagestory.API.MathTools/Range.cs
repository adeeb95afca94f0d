// Stand-in of the game's type Vintagestory.API.MathTools.Range: 006's transit tile cache names it in a using alias and calls none of its members.
namespace Vintagestory.API.MathTools
{
    public class Range
    {
    }
}
