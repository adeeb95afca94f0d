// Stand-in of the game's type Vintagestory.API.Common.Entities.EntityPos: an entity's position and orientation.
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

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw, Pitch, Roll, HeadYaw, HeadPitch;
        public int Dimension;
        public double InternalY => Y + Dimension * 32768;
        public Vec3d Motion = new Vec3d();
        public EntityPos() { }
        public EntityPos(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public Vec3f XYZFloat => new Vec3f((float)X, (float)Y, (float)Z);
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);
        public int XInt => (int)Math.Floor(X); public int YInt => (int)Math.Floor(Y); public int ZInt => (int)Math.Floor(Z);
        public EntityPos SetPos(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public EntityPos SetPos(Vec3d p) => SetPos(p.X, p.Y, p.Z);
        public EntityPos SetPos(EntityPos p) => SetPos(p.X, p.Y, p.Z);
        public EntityPos SetPos(BlockPos p) => SetPos(p.X, p.Y, p.Z);
        /// <summary>Sets the position from a Y that carries the dimension (Y + dimension * 32768).</summary>
        public double HorDistanceTo(Vec3d pos) { double dx = X - pos.X, dz = Z - pos.Z; return Math.Sqrt(dx * dx + dz * dz); }
        public void SetPosWithDimension(Vec3d pos) { X = pos.X; Dimension = (int)(pos.Y / 32768); Y = pos.Y - Dimension * 32768; Z = pos.Z; }
        public void SetYaw(float yaw) => Yaw = yaw;
        public EntityPos Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        /// <summary>A copy moved by the offset along the yaw on the ground plane.</summary>
        public EntityPos HorizontalAheadCopy(double offset) { var p = Copy(); p.X += Math.Sin(Yaw) * offset; p.Z += Math.Cos(Yaw) * offset; return p; }
        public EntityPos Copy() { var p = (EntityPos)MemberwiseClone(); p.Motion = Motion.Clone(); return p; }
        public EntityPos SetFrom(EntityPos o) { X = o.X; Y = o.Y; Z = o.Z; Yaw = o.Yaw; Pitch = o.Pitch; Roll = o.Roll; Dimension = o.Dimension; return this; }
        public double DistanceTo(Vec3d v) => XYZ.DistanceTo(v);
        public double DistanceTo(EntityPos p) => XYZ.DistanceTo(p.XYZ);
        public double SquareDistanceTo(Vec3d v) => XYZ.SquareDistanceTo(v);
        public float SquareDistanceTo(double x, double y, double z) => (float)XYZ.SquareDistanceTo(x, y, z);
        public float SquareDistanceTo(EntityPos pos) => (float)XYZ.SquareDistanceTo(pos.X, pos.Y, pos.Z);
        public bool InRangeOf(Vec3d v, float horRangeSq, float vertRange) => XYZ.HorizontalSquareDistanceTo(v) <= horRangeSq && Math.Abs(Y - v.Y) <= vertRange;
        public Vec3f GetViewVector() { float cp = (float)Math.Cos(Pitch); return new Vec3f(-cp * (float)Math.Sin(Yaw), (float)Math.Sin(Pitch), -cp * (float)Math.Cos(Yaw)); }
    }
}
