// Stand-in of the game's type Vintagestory.GameContent.Mechanics.IMechanicalPowerRenderable: a mechanical power part as its renderer sees it.
namespace Vintagestory.GameContent.Mechanics
{
    public interface IMechanicalPowerRenderable
    {
        float AngleRad { get; }
    }
}
