// Stand-in of the game's type Vintagestory.API.Common.AngleConstraint: a yaw limit: a center and a range.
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

namespace Vintagestory.API.Common
{
    /// <summary>
    /// A yaw limit in radians; the constructor sets only CenterRad and RangeRad, leaving Center and
    /// Range zero.
    /// </summary>
    public class AngleConstraint
    {
        public float CenterRad;
        public float RangeRad;
        public AngleConstraint(float centerRad, float rangeRad) { CenterRad = centerRad; RangeRad = rangeRad; }
        public float Center, Range;
    }
}
