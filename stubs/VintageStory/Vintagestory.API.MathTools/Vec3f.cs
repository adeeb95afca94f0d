// Stand-in of the game's type Vintagestory.API.MathTools.Vec3f: a float vector with arithmetic.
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
    public class Vec3f : IEquatable<Vec3f>
    {
        [ProtoBuf.ProtoMember(1)] public float X;
        [ProtoBuf.ProtoMember(2)] public float Y;
        [ProtoBuf.ProtoMember(3)] public float Z;
        public static Vec3f Zero => new Vec3f();
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vec3f(Vec3f v) : this(v.X, v.Y, v.Z) { }
        public Vec3f(float[] v) : this(v[0], v[1], v[2]) { }
        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vec3f Clone() => new Vec3f(X, Y, Z);
        public Vec3f Set(float x, float y, float z) { X = x; Y = y; Z = z; return this; }
        public Vec3f Set(Vec3f v) => Set(v.X, v.Y, v.Z);
        public Vec3f Add(float x, float y, float z) { X += x; Y += y; Z += z; return this; }
        public Vec3f Add(Vec3f v) => Add(v.X, v.Y, v.Z);
        public Vec3f Sub(Vec3f v) => Add(-v.X, -v.Y, -v.Z);
        public Vec3f Mul(float f) { X *= f; Y *= f; Z *= f; return this; }
        public Vec3f AddCopy(float x, float y, float z) => Clone().Add(x, y, z);
        public Vec3f AddCopy(Vec3f v) => Clone().Add(v);
        public Vec3f SubCopy(Vec3f v) => Clone().Sub(v);
        public Vec3f Normalize() { float l = Length(); if (l > 0) Mul(1 / l); return this; }
        public Vec3f NormalizedCopy() => Clone().Normalize();
        public float Dot(Vec3f v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vec3f Cross(Vec3f v) => new Vec3f(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public float DistanceTo(Vec3f v) => (float)Math.Sqrt((X - v.X) * (X - v.X) + (Y - v.Y) * (Y - v.Y) + (Z - v.Z) * (Z - v.Z));
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public float[] ToArray() => new[] { X, Y, Z };
        public float this[int i] { get => i == 0 ? X : i == 1 ? Y : Z; set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; } }
        /// <summary>Turned about the Y axis through the origin; 90 degrees takes +X to -Z.</summary>
        public Vec3f RotatedCopy(float degY)
        {
            double rad = degY * Math.PI / 180.0, c = Math.Cos(rad), s = Math.Sin(rad);
            return new Vec3f((float)(X * c + Z * s), Y, (float)(-X * s + Z * c));
        }
        public static Vec3f operator +(Vec3f a, Vec3f b) => new Vec3f(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3f operator -(Vec3f a, Vec3f b) => new Vec3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3f operator -(Vec3f a) => new Vec3f(-a.X, -a.Y, -a.Z);
        public static Vec3f operator *(Vec3f a, float f) => new Vec3f(a.X * f, a.Y * f, a.Z * f);
        public static Vec3f operator *(float f, Vec3f a) => a * f;
        public static Vec3f operator /(Vec3f a, float f) => new Vec3f(a.X / f, a.Y / f, a.Z / f);
        public bool Equals(Vec3f v) => v is not null && v.X == X && v.Y == Y && v.Z == Z;
        public override bool Equals(object obj) => obj is Vec3f v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => "x=" + X + ", y=" + Y + ", z=" + Z;
    }
}
