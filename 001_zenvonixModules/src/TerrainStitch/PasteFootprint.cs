#nullable enable
using System;

namespace zenvonix.Modules.TerrainStitch
{
    // Geometry of just-pasted terrain, handed to the stitcher.
    public sealed class PasteFootprint
    {
        public int OriginX, OriginY, OriginZ, Dimension;
        public int SizeX, SizeZ;
        /// <summary>
        /// Row-major index lz*SizeX+lx; the array must hold SizeX*SizeZ entries.
        /// </summary>
        public int[] Top;                         // surface Y per column (x,z) relative to OriginX/OriginZ
        public int LandColumns;                   // columns with any land
        public DateTime PastedAtUtc = DateTime.UtcNow;
        /// <summary>
        /// Volatile, because the flag may be read and cleared from other threads.
        /// </summary>
        public volatile bool Pending;
        // Expires after 15 minutes so an abandoned paste is not stitched later.
        public bool IsPending => Pending && (DateTime.UtcNow - PastedAtUtc) < TimeSpan.FromMinutes(15);

        public int TopAt(int x, int z)
        {
            int lx = x - OriginX, lz = z - OriginZ;
            // Returns -1 for columns outside the footprint, so callers can tell them apart from
            // real surface heights.
            if (lx < 0 || lz < 0 || lx >= SizeX || lz >= SizeZ) return -1;
            return Top[lz * SizeX + lx];
        }
    }
}
