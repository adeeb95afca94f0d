// Stand-in of the game's type Vintagestory.API.MathTools.EnumTransformFunction: how an evolving value changes over a particle's life.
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
    public enum EnumTransformFunction { IDENTICAL, LINEAR, LINEARNULLIFY, LINEARREDUCE, LINEARINCREASE, QUADRATIC, INVERSELINEAR, ROOT, SINUS, CLAMPEDPOSITIVESINUS, COSINUS, SMOOTHSTEP }
}
