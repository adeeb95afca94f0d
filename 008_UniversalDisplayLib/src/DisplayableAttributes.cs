using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib
{
    /// <summary>How a displayed item takes part in placement: a plain item, one that stacks up its
    /// column, or a cube that doubles up on another.</summary>
    public enum EnumDisplayableBehavior
    {
        Normal,
        Stackable,
        DoublestackCube
    }

    /// <summary>
    /// How one item shows on a display surface of one category, read from its
    /// attributes/displayable/&lt;category&gt; section (or measured/overridden when the section gives
    /// no size). Sizes are in voxels (16 to a block).
    /// </summary>
    public class DisplayableAttributes
    {
        public Size3f Size;
        public ModelTransform Transform;
        public int RandYRotAngle;
        public EnumDisplayableBehavior Behavior;
        public CompositeShape Shape;
    }
}
