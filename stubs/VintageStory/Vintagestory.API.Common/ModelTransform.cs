// Stand-in of the game's type Vintagestory.API.Common.ModelTransform: how an item model is placed in a view (the stand-in draws nothing; only the scale is kept).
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
    public class ModelTransform
    {
        public Vec3f ScaleXYZ = new Vec3f(1, 1, 1);
    }
}
