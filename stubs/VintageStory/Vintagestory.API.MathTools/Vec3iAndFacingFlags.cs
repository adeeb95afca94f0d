// Stand-in of the game's type Vintagestory.API.MathTools.Vec3iAndFacingFlags: a neighbour offset with its face flags.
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
    public class Vec3iAndFacingFlags
    {
        public int X, Y, Z;
        public int FacingFlags;
        public int OppositeFlags;
        public Vec3iAndFacingFlags(int x, int y, int z, int flags, int oppositeFlags) { X = x; Y = y; Z = z; FacingFlags = flags; OppositeFlags = oppositeFlags; }
    }
}
