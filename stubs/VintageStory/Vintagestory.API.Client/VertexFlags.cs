// Stand-in of the game's type Vintagestory.API.Client.VertexFlags: vertex flags: glow, normal, wind; packs a normal into the flag bits.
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
using Vintagestory.GameContent;

namespace Vintagestory.API.Client
{
    public class VertexFlags
    {
        public static int PackNormal(Vec3f normal) => PackNormal(normal.X, normal.Y, normal.Z);
        public static int PackNormal(double x, double y, double z)
        {
            int nx = (int)Math.Round(x * 7) & 15, ny = (int)Math.Round(y * 7) & 15, nz = (int)Math.Round(z * 7) & 15;
            return (nx << 15) | (ny << 19) | (nz << 23);
        }
    }
}
