// Stand-in of the game's type Vintagestory.API.MathTools.Ray: a ray: origin, direction and length.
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

namespace Vintagestory.API.MathTools
{
    public class Ray
    {
        public Vec3d origin = new Vec3d();
        public Vec3d dir = new Vec3d();
        public Ray() { }
        public Ray(Vec3d origin, Vec3d dir) { this.origin = origin; this.dir = dir; }
        public double Length => Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y + dir.Z * dir.Z);
    }
}
