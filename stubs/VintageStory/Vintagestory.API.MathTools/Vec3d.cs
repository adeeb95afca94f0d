// Stand-in of the game's type Vintagestory.API.MathTools.Vec3d: a double vector with arithmetic.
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
    public class Vec3d : IEquatable<Vec3d>
    {
        public double LengthSq() => X * X + Y * Y + Z * Z;
        [ProtoBuf.ProtoMember(1)] public double X;
        [ProtoBuf.ProtoMember(2)] public double Y;
        [ProtoBuf.ProtoMember(3)] public double Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d(Vec3d v) : this(v.X, v.Y, v.Z) { }
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
        public Vec3i XYZInt => new Vec3i((int)X, (int)Y, (int)Z);
        public Vec3f ToVec3f() => new Vec3f((float)X, (float)Y, (float)Z);
        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vec3d Clone() => new Vec3d(X, Y, Z);
        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3d Set(Vec3d v) => Set(v.X, v.Y, v.Z);
        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public Vec3d Add(Vec3d v) => Add(v.X, v.Y, v.Z);
        public Vec3d Add(double d) => Add(d, d, d);
        public Vec3d Sub(Vec3d v) => Add(-v.X, -v.Y, -v.Z);
        public Vec3d Sub(double x, double y, double z) => Add(-x, -y, -z);
        public Vec3d Mul(double f) { X *= f; Y *= f; Z *= f; return this; }
        public Vec3d AddCopy(double x, double y, double z) => Clone().Add(x, y, z);
        public Vec3d AddCopy(Vec3d v) => Clone().Add(v);
        public Vec3d AddCopy(BlockFacing facing) => Clone().Add(facing.Normali.X, facing.Normali.Y, facing.Normali.Z);
        public Vec3d SubCopy(Vec3d v) => Clone().Sub(v);
        public Vec3d SubCopy(double x, double y, double z) => Clone().Sub(x, y, z);
        public Vec3d Normalize() { double l = Length(); if (l > 0) Mul(1 / l); return this; }
        public double Dot(Vec3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public double DistanceTo(Vec3d v) => Math.Sqrt(SquareDistanceTo(v));
        public double DistanceTo(double x, double y, double z) => Math.Sqrt(SquareDistanceTo(x, y, z));
        public double SquareDistanceTo(Vec3d v) => SquareDistanceTo(v.X, v.Y, v.Z);
        public double SquareDistanceTo(double x, double y, double z) { double dx = X - x, dy = Y - y, dz = Z - z; return dx * dx + dy * dy + dz * dz; }
        public double HorizontalSquareDistanceTo(Vec3d v) { double dx = X - v.X, dz = Z - v.Z; return dx * dx + dz * dz; }
        public double HorizontalSquareDistanceTo(double x, double z) { double dx = X - x, dz = Z - z; return dx * dx + dz * dz; }
        public double this[int i] { get => i == 0 ? X : i == 1 ? Y : Z; set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; } }
        public static Vec3d operator +(Vec3d a, Vec3d b) => new Vec3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3d operator -(Vec3d a, Vec3d b) => new Vec3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3d operator *(Vec3d a, double f) => new Vec3d(a.X * f, a.Y * f, a.Z * f);
        public static Vec3d operator *(double f, Vec3d a) => a * f;
        public static Vec3d operator /(Vec3d a, double f) => new Vec3d(a.X / f, a.Y / f, a.Z / f);
        public bool Equals(Vec3d v) => v is not null && v.X == X && v.Y == Y && v.Z == Z;
        public override bool Equals(object obj) => obj is Vec3d v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => "x=" + X + ", y=" + Y + ", z=" + Z;
    }
}
