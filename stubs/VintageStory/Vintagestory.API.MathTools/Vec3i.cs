// Stand-in of the game's type Vintagestory.API.MathTools.Vec3i: an int vector with equality.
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
    public class Vec3i : IEquatable<Vec3i>
    {
        [ProtoBuf.ProtoMember(1)] public int X;
        [ProtoBuf.ProtoMember(2)] public int Y;
        [ProtoBuf.ProtoMember(3)] public int Z;
        public static Vec3i Zero => new Vec3i();
        public Vec3i() { }
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
        public Vec3i Clone() => new Vec3i(X, Y, Z);
        public Vec3i Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public Vec3i Add(int x, int y, int z) { X += x; Y += y; Z += z; return this; }
        public Vec3i AddCopy(int x, int y, int z) => Clone().Add(x, y, z);
        public BlockPos AsBlockPos => new BlockPos(X, Y, Z);
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public static Vec3i operator +(Vec3i a, Vec3i b) => new Vec3i(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3i operator -(Vec3i a, Vec3i b) => new Vec3i(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3i operator *(Vec3i a, int f) => new Vec3i(a.X * f, a.Y * f, a.Z * f);
        public bool Equals(Vec3i v) => v is not null && v.X == X && v.Y == Y && v.Z == Z;
        public override bool Equals(object obj) => obj is Vec3i v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => X + ", " + Y + ", " + Z;
    }
}
