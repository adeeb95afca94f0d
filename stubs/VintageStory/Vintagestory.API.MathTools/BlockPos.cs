// Stand-in of the game's type Vintagestory.API.MathTools.BlockPos: a block position with equality and arithmetic.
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
    [ProtoBuf.ProtoContract]
    public class BlockPos : IEquatable<BlockPos>
    {
        /// <summary>Y offset between dimensions: a position in dimension d has its internal Y raised by d times this.</summary>
        public const int DimensionBoundary = 32768;
        [ProtoBuf.ProtoMember(1)] public int X;
        [ProtoBuf.ProtoMember(2)] public int Y;
        [ProtoBuf.ProtoMember(3)] public int Z;
        [ProtoBuf.ProtoMember(4)] public int dimension;
        public BlockPos() { }
        public BlockPos(int dim) { dimension = dim; }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }
        public BlockPos(Vec3i v) : this(v.X, v.Y, v.Z) { }
        public int InternalY => Y + dimension * 32768;
        public int Dimension { get => dimension; set => dimension = value; }
        public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos Set(BlockPos p) { X = p.X; Y = p.Y; Z = p.Z; return this; }
        public BlockPos Add(int dx, int dy, int dz) { X += dx; Y += dy; Z += dz; return this; }
        public BlockPos Add(BlockPos p) => Add(p.X, p.Y, p.Z);
        public BlockPos Add(Vec3i v) => Add(v.X, v.Y, v.Z);
        public BlockPos Add(BlockFacing f, int length = 1) => Add(f.Normali.X * length, f.Normali.Y * length, f.Normali.Z * length);
        public BlockPos Sub(int dx, int dy, int dz) => Add(-dx, -dy, -dz);
        public BlockPos Sub(BlockPos p) => Add(-p.X, -p.Y, -p.Z);
        public BlockPos AddCopy(int dx, int dy, int dz) => Copy().Add(dx, dy, dz);
        public BlockPos AddCopy(BlockFacing f) => Copy().Add(f);
        public BlockPos AddCopy(BlockFacing f, int length) => Copy().Add(f, length);
        public BlockPos AddCopy(Vec3i v) => Copy().Add(v);
        public BlockPos SubCopy(BlockPos p) => Copy().Sub(p);
        public BlockPos SubCopy(int dx, int dy, int dz) => Copy().Sub(dx, dy, dz);
        public BlockPos Offset(BlockFacing f) => Add(f);
        public BlockPos North() => Add(0, 0, -1);
        public BlockPos South() => Add(0, 0, 1);
        public BlockPos East() => Add(1, 0, 0);
        public BlockPos West() => Add(-1, 0, 0);
        public BlockPos Up(int dy = 1) => Add(0, dy, 0);
        public BlockPos Down(int dy = 1) => Add(0, -dy, 0);
        public BlockPos UpCopy(int dy = 1) => AddCopy(0, dy, 0);
        public BlockPos DownCopy(int dy = 1) => AddCopy(0, -dy, 0);
        public BlockPos NorthCopy(int l = 1) => AddCopy(0, 0, -l);
        public BlockPos SouthCopy(int l = 1) => AddCopy(0, 0, l);
        public BlockPos EastCopy(int l = 1) => AddCopy(l, 0, 0);
        public BlockPos WestCopy(int l = 1) => AddCopy(-l, 0, 0);
        public BlockFacing FacingFrom(BlockPos other) => BlockFacing.FromNormal(new Vec3i(Math.Sign(other.X - X), Math.Sign(other.Y - Y), Math.Sign(other.Z - Z)));
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public Vec3f ToVec3f() => new Vec3f(X, Y, Z);
        public Vec3i ToVec3i() => new Vec3i(X, Y, Z);
        public int ManhattenDistance(BlockPos p) => Math.Abs(X - p.X) + Math.Abs(Y - p.Y) + Math.Abs(Z - p.Z);
        public int ManhattenDistance(int x, int y, int z) => Math.Abs(X - x) + Math.Abs(Y - y) + Math.Abs(Z - z);
        public float DistanceTo(Vec3d p) => (float)Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z));
        public float DistanceTo(BlockPos p) => (float)Math.Sqrt(DistanceSqTo(p.X, p.Y, p.Z));
        public double DistanceSqTo(double x, double y, double z) { double dx = X - x, dy = Y - y, dz = Z - z; return dx * dx + dy * dy + dz * dz; }
        public bool Equals(BlockPos p) => p is not null && p.X == X && p.Y == Y && p.Z == Z && p.dimension == dimension;
        public override bool Equals(object obj) => obj is BlockPos p && Equals(p);
        public bool Equals(int x, int y, int z) => X == x && Y == y && Z == z;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public static bool operator ==(BlockPos a, BlockPos b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(BlockPos a, BlockPos b) => !(a == b);
        public static BlockPos operator +(BlockPos a, BlockPos b) => new BlockPos(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.dimension);
        public static BlockPos operator -(BlockPos a, BlockPos b) => new BlockPos(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.dimension);
        public override string ToString() => X + ", " + Y + ", " + Z;
    }
}
