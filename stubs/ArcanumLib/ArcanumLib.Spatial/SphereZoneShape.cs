// Stand-in of the maker's type ArcanumLib.Spatial.SphereZoneShape: a sphere in one dimension.
using Vintagestory.API.MathTools;

namespace ArcanumLib.Spatial
{
    public class SphereZoneShape
    {
        public Vec3d Center;
        public int Dimension;
        public double Radius;

        public bool Contains(Vec3d pos, int dimension)
            => Center != null && pos != null && dimension == Dimension && pos.SquareDistanceTo(Center) <= Radius * Radius;
    }
}
