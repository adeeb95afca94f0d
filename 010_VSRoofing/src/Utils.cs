using System;
using Vintagestory.API.MathTools;

namespace VSRoofing
{
    /// <summary>
    /// Geometry helpers for roof pieces in block-local space (0..1 on each axis).
    /// </summary>
    public static class Utils
    {
        private const float Epsilon = 0.001f;

        /// <summary>
        /// Turns a point about the block's vertical centre line (0.5, y, 0.5) by the given degrees,
        /// counter-clockwise seen from above, so a point on the east edge goes north at 90.
        /// </summary>
        public static Vec3f RotateAboutCenter(Vec3f point, float degrees)
        {
            double rad = degrees * Math.PI / 180.0;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            double dx = point.X - 0.5;
            double dz = point.Z - 0.5;
            return new Vec3f((float)(0.5 + dx * cos + dz * sin), point.Y, (float)(0.5 - dx * sin + dz * cos));
        }

        /// <summary>
        /// Negative values become 0.
        /// </summary>
        public static float ZeroClamp(float value)
        {
            return value < 0 ? 0 : value;
        }

        /// <summary>
        /// Values within a small tolerance of 0 or 1 become exactly 0 or 1.
        /// </summary>
        public static float Snap01(float value)
        {
            if (Math.Abs(value) < Epsilon) return 0;
            if (Math.Abs(value - 1) < Epsilon) return 1;
            return value;
        }

        /// <summary>
        /// The point of the line through start and end at the given X.
        /// </summary>
        public static Vec3f SolveVectorAtXValue(Vec3f start, Vec3f end, float x)
        {
            float dx = end.X - start.X;
            if (Math.Abs(dx) < 1e-6f) return new Vec3f(x, start.Y, start.Z);
            float t = (x - start.X) / dx;
            return new Vec3f(x, start.Y + t * (end.Y - start.Y), start.Z + t * (end.Z - start.Z));
        }

        /// <summary>
        /// The point of the line through start and end at the given Z.
        /// </summary>
        public static Vec3f SolveVectorAtZValue(Vec3f start, Vec3f end, float z)
        {
            float dz = end.Z - start.Z;
            if (Math.Abs(dz) < 1e-6f) return new Vec3f(start.X, start.Y, z);
            float t = (z - start.Z) / dz;
            return new Vec3f(start.X + t * (end.X - start.X), start.Y + t * (end.Y - start.Y), z);
        }

        /// <summary>
        /// Distance from a point to the segment start-end.
        /// </summary>
        public static float DistanceToSegment(Vec3f point, Vec3f start, Vec3f end)
        {
            Vec3f seg = end - start;
            float lenSq = seg.Dot(seg);
            if (lenSq < 1e-12f) return point.DistanceTo(start);
            float t = Math.Clamp((point - start).Dot(seg) / lenSq, 0f, 1f);
            return point.DistanceTo(start + seg * t);
        }

        /// <summary>
        /// The valley beam of an inner corner: the line where this piece's slope plane (rising along
        /// +X) meets the corner piece's slope plane (rising along +Z, or along -Z from the far edge
        /// when the corner lies on the right), clipped to the bounds (the whole block by default).
        /// Both ends are null when the line does not pass through the bounds.
        /// </summary>
        public static (Vec3f? start, Vec3f? end) CreateInnerCornerBeam(AutoSlopeInfo info, AutoSlopeCornerInfo cornerInfo, bool useRightInsteadOfLeft, Cuboidf bounds = null)
        {
            bounds ??= new Cuboidf(0, 0, 0, 1, 1, 1);

            PlaneOf(info.Slope, info.Placement, out float x0, out float y0, out float rise);
            PlaneOf(cornerInfo.Slope, cornerInfo.Placement, out float z0, out float cy0, out float cornerRise);

            // Height of this piece's plane at x, and the corner plane's z for a height.
            Vec3f At(float x)
            {
                float y = y0 + (x - x0) * rise;
                float z = z0 + (y - cy0) / cornerRise;
                if (useRightInsteadOfLeft) z = 1 - z;
                return new Vec3f(x, y, z);
            }

            Vec3f a = At(0);
            Vec3f d = At(1) - a;

            // Clip the line a + t*d to the bounds (slab method).
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            float[] lo = { bounds.X1, bounds.Y1, bounds.Z1 };
            float[] hi = { bounds.X2, bounds.Y2, bounds.Z2 };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-6f)
                {
                    if (a[axis] < lo[axis] - Epsilon || a[axis] > hi[axis] + Epsilon) return (null, null);
                    continue;
                }
                float t1 = (lo[axis] - a[axis]) / d[axis];
                float t2 = (hi[axis] - a[axis]) / d[axis];
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            if (tMax - tMin < Epsilon) return (null, null);

            return (a + d * tMin, a + d * tMax);
        }

        /// <summary>
        /// The slope plane of a piece: where it starts along its run (depth), its height there, and
        /// its rise per unit of run; the same piece sizes and offsets the beam code uses.
        /// </summary>
        private static void PlaneOf(int slope, AutoSlopePlacement placement, out float start, out float height, out float rise)
        {
            float pieceWidth = 1f / Math.Max(4f - slope, 1f);
            float pieceDepth = 1f / Math.Max(slope - 2f, 1f);
            float offsetY = slope < 3 ? HeightDepthOffset[slope - 1, (int)placement] : 0;
            float offsetX = slope > 3 ? HeightDepthOffset[5 - slope, (int)placement] : 0;
            start = pieceDepth * offsetX;
            height = offsetY * pieceWidth;
            rise = pieceWidth / pieceDepth;
        }

        private static readonly int[,] HeightDepthOffset =
        {
            { 0, 1, 2 },
            { 0, 0, 1 },
        };
    }
}
