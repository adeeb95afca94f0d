// Stand-in of the game's type Vintagestory.API.Common.Entities.FuzzyEntityPos: a spawn position with a scatter radius and a number of uses.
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

namespace Vintagestory.API.Common.Entities
{
    public class FuzzyEntityPos : EntityPos
    {
        public int Radius;
        public int UsesLeft;

        public FuzzyEntityPos() { }
        public FuzzyEntityPos(double x, double y, double z) : base(x, y, z) { }
    }
}
