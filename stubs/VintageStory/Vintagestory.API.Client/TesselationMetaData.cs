// Stand-in of the game's type Vintagestory.API.Client.TesselationMetaData: what a tesselation call uses: texture source, element filters.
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
    public class TesselationMetaData
    {
        public ITexPositionSource TexSource;
        public string[] IgnoreElements;
        public string[] SelectiveElements;
        public Vec3f MeshRotationDeg;
        public Vec3f Rotation;
        public int GeneralGlowLevel;
        public int? QuantityElements;
        public string TypeForLogging;
    }
}
