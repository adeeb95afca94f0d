// Stand-in of the game's type Vintagestory.API.MathTools.Cuboidf: a float box.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.MathTools
{
    public class Cuboidf : IEquatable<Cuboidf>
    {
        public float X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public Cuboidf(float size) : this(0, 0, 0, size, size, size) { }
        public Cuboidf(Vec3f start, Vec3f end) : this(start.X, start.Y, start.Z, end.X, end.Y, end.Z) { }
        public Cuboidf(ISize3 size) : this(0, 0, 0, size.Width, size.Height, size.Length) { }
        public static Cuboidf Default() => new Cuboidf(0, 0, 0, 1, 1, 1);
        public float MinX => Math.Min(X1, X2); public float MinY => Math.Min(Y1, Y2); public float MinZ => Math.Min(Z1, Z2);
        public float MaxX => Math.Max(X1, X2); public float MaxY => Math.Max(Y1, Y2); public float MaxZ => Math.Max(Z1, Z2);
        public float Width => MaxX - MinX; public float Height => MaxY - MinY; public float Length => MaxZ - MinZ;
        public float MidX => (X1 + X2) / 2; public float MidY => (Y1 + Y2) / 2; public float MidZ => (Z1 + Z2) / 2;
        public Vec3f Start => new Vec3f(X1, Y1, Z1);
        public Vec3f End => new Vec3f(X2, Y2, Z2);
        public Cuboidf Set(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; return this; }
        public Cuboidf Clone() => (Cuboidf)MemberwiseClone();
        public Cuboidf OffsetCopy(float dx, float dy, float dz) => new Cuboidf(X1 + dx, Y1 + dy, Z1 + dz, X2 + dx, Y2 + dy, Z2 + dz);
        public Cuboidf OffsetCopy(Vec3f v) => OffsetCopy(v.X, v.Y, v.Z);
        public Cuboidf Translate(float dx, float dy, float dz) { X1 += dx; Y1 += dy; Z1 += dz; X2 += dx; Y2 += dy; Z2 += dz; return this; }
        public Cuboidf Expand(float d) { X1 -= d; Y1 -= d; Z1 -= d; X2 += d; Y2 += d; Z2 += d; return this; }
        public bool Contains(double x, double y, double z) => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY && z >= MinZ && z <= MaxZ;
        public bool Intersects(Cuboidf other, float offsetx, float offsety, float offsetz) => Intersects(other.OffsetCopy(offsetx, offsety, offsetz));
        /// <summary>A copy turned about origin by the given angles in radians (only Y turns move the box; the result is axis-aligned).</summary>
        public Cuboidf RotatedCopyRad(float radX, float radY, float radZ, Vec3d origin)
        {
            float ox = (float)origin.X, oz = (float)origin.Z;
            float c = (float)Math.Cos(radY), s = (float)Math.Sin(radY);
            float minx = float.MaxValue, minz = float.MaxValue, maxx = float.MinValue, maxz = float.MinValue;
            foreach (var (x, z) in new[] { (X1, Z1), (X1, Z2), (X2, Z1), (X2, Z2) })
            {
                float dx = x - ox, dz = z - oz;
                float rx = (float)Math.Round(dx * c + dz * s, 5) + ox, rz = (float)Math.Round(-dx * s + dz * c, 5) + oz;
                minx = Math.Min(minx, rx); maxx = Math.Max(maxx, rx); minz = Math.Min(minz, rz); maxz = Math.Max(maxz, rz);
            }
            return new Cuboidf(minx, Y1, minz, maxx, Y2, maxz);
        }
        public bool Intersects(Cuboidf o) => MaxX > o.MinX && MinX < o.MaxX && MaxY > o.MinY && MinY < o.MaxY && MaxZ > o.MinZ && MinZ < o.MaxZ;
        public Cuboidd ToDouble() => new Cuboidd(X1, Y1, Z1, X2, Y2, Z2);
        /// <summary>
        /// degX and degZ are ignored, and degY is rounded to whole quarter turns. The game's
        /// RotatedCopy rotates the box through a matrix built from all three angles.
        /// </summary>
        public Cuboidf RotatedCopy(float degX, float degY, float degZ, Vec3d origin)
        {
            // Quarter-turn rotations about the Y axis, as used for block boxes.
            int turns = ((int)Math.Round(degY / 90f) % 4 + 4) % 4;
            float ox = (float)origin.X, oz = (float)origin.Z;
            float ax = X1 - ox, az = Z1 - oz, bx = X2 - ox, bz = Z2 - oz;
            for (int i = 0; i < turns; i++) { (ax, az) = (az, -ax); (bx, bz) = (bz, -bx); }
            return new Cuboidf(Math.Min(ax, bx) + ox, Y1, Math.Min(az, bz) + oz, Math.Max(ax, bx) + ox, Y2, Math.Max(az, bz) + oz);
        }
        public Cuboidf ClampTo(Vec3f min, Vec3f max)
        {
            X1 = Math.Clamp(X1, min.X, max.X); Y1 = Math.Clamp(Y1, min.Y, max.Y); Z1 = Math.Clamp(Z1, min.Z, max.Z);
            X2 = Math.Clamp(X2, min.X, max.X); Y2 = Math.Clamp(Y2, min.Y, max.Y); Z2 = Math.Clamp(Z2, min.Z, max.Z);
            return this;
        }
        public bool Equals(Cuboidf o) => o is not null && X1 == o.X1 && Y1 == o.Y1 && Z1 == o.Z1 && X2 == o.X2 && Y2 == o.Y2 && Z2 == o.Z2;
        public override bool Equals(object obj) => obj is Cuboidf c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(X1, Y1, Z1, X2, Y2, Z2);
        public override string ToString() => $"X1={X1},Y1={Y1},Z1={Z1},X2={X2},Y2={Y2},Z2={Z2}";
    }
}
