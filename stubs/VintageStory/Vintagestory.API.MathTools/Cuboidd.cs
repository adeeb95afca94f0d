// Stand-in of the game's type Vintagestory.API.MathTools.Cuboidd: a double box.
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
    public class Cuboidd
    {
        public double X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidd() { }
        public Cuboidd(double x1, double y1, double z1, double x2, double y2, double z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public double MinX => Math.Min(X1, X2); public double MinY => Math.Min(Y1, Y2); public double MinZ => Math.Min(Z1, Z2);
        public double MaxX => Math.Max(X1, X2); public double MaxY => Math.Max(Y1, Y2); public double MaxZ => Math.Max(Z1, Z2);
        public bool Contains(double x, double y, double z) => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY && z >= MinZ && z <= MaxZ;
        public Cuboidd Translate(double dx, double dy, double dz) { X1 += dx; Y1 += dy; Z1 += dz; X2 += dx; Y2 += dy; Z2 += dz; return this; }
        public Cuboidf ToFloat() => new Cuboidf((float)X1, (float)Y1, (float)Z1, (float)X2, (float)Y2, (float)Z2);
    }
}
