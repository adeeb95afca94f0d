// Stand-in of the game's type Vintagestory.API.Common.EnumDrawType: a plain stand-in written from the parts' calls.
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
    /// Ways a block is drawn, numbered in order from zero.
    /// </summary>
    public enum EnumDrawType { BlockLayer_1, BlockLayer_2, BlockLayer_3, BlockLayer_4, BlockLayer_5, BlockLayer_6, BlockLayer_7, JSONAndWater, JSONAndSnowLayer, TopSoil, Crossed, Transparent, Liquid, SurfaceLayer, JSON, Empty, Cube, CrossAndSnowlayer, CrossAndSnowlayer_2, CrossAndSnowlayer_3, CrossAndSnowlayer_4, SurfaceLayer_2 }
}
