// Stand-in of the game's type Vintagestory.API.MathTools.Cuboidi: an int box.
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
    public class Cuboidi
    {
        public int X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidi() { }
        public Cuboidi(int x1, int y1, int z1, int x2, int y2, int z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public Cuboidi(BlockPos a, BlockPos b) : this(a.X, a.Y, a.Z, b.X, b.Y, b.Z) { }
        public int MinX => Math.Min(X1, X2); public int MinY => Math.Min(Y1, Y2); public int MinZ => Math.Min(Z1, Z2);
        public int MaxX => Math.Max(X1, X2); public int MaxY => Math.Max(Y1, Y2); public int MaxZ => Math.Max(Z1, Z2);
        public int SizeX => MaxX - MinX; public int SizeY => MaxY - MinY; public int SizeZ => MaxZ - MinZ;
        public int SizeXYZ => SizeX * SizeY * SizeZ;
        public BlockPos Start => new BlockPos(MinX, MinY, MinZ);
        public BlockPos End => new BlockPos(MaxX, MaxY, MaxZ);
        public bool Contains(BlockPos p) => p.X >= MinX && p.X < MaxX && p.Y >= MinY && p.Y < MaxY && p.Z >= MinZ && p.Z < MaxZ;
        public bool Contains(int x, int y, int z) => x >= MinX && x < MaxX && y >= MinY && y < MaxY && z >= MinZ && z < MaxZ;
        public bool Contains(int x, int z) => x >= MinX && x < MaxX && z >= MinZ && z < MaxZ;
        public bool Intersects(Cuboidi o) => MaxX > o.MinX && MinX < o.MaxX && MaxY > o.MinY && MinY < o.MaxY && MaxZ > o.MinZ && MinZ < o.MaxZ;
        public Cuboidi Clone() => (Cuboidi)MemberwiseClone();
    }
}
