using Vintagestory.API.MathTools;

namespace UniversalDisplayLib
{
    /// <summary>A box that carries the id of what it selects (a surface cell, a placed item, a pane).</summary>
    public class CuboidfWithId : Cuboidf
    {
        public string Id;

        public CuboidfWithId() { }

        public CuboidfWithId(Cuboidf box) : base(box.X1, box.Y1, box.Z1, box.X2, box.Y2, box.Z2) { }

        public CuboidfWithId(float x1, float y1, float z1, float x2, float y2, float z2, string id) : base(x1, y1, z1, x2, y2, z2)
        {
            Id = id;
        }
    }
}
