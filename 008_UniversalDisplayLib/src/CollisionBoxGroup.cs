using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

/// <summary>
/// Collision boxes for one block: a closed box, an open box and a set of static boxes.
/// Every field is optional.
/// </summary>
public class CollisionBoxGroup
{
    /// <summary>
    /// Any of these may be null, so each one needs its own check.
    /// </summary>
    public Cuboidf? ClosedCollisionBox { get; set; }
    public Cuboidf? OpenCollisionBox { get; set; }
    public Cuboidf[]? StaticCollisionBoxes { get; set; }
}
