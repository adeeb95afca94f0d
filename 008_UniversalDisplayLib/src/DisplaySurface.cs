using Vintagestory.API.MathTools;

namespace UniversalDisplayLib
{
    /// <summary>
    /// One surface of a display block that items stand on: where its corner sits in the block and how
    /// big it is, both in voxels, the display category its items use and the direction items face.
    /// </summary>
    public class DisplaySurface
    {
        public int Index;
        public Vec3f VoxelPosition = new Vec3f();
        public Size3f Size = new Size3f(16, 16, 16);
        public string DisplayCategory = "shelf";
        public float FacingRotationDeg;
        /// <summary>The shape element that draws this surface, if any; it is left out of the animated mesh.</summary>
        public string ElementName;
    }
}
