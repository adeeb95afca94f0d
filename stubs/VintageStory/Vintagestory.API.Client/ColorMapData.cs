// Stand-in of the game's type Vintagestory.API.Client.ColorMapData: climate values at a position used for tinting.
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
    public struct ColorMapData
    {
        public int ClimateMapIndex;
        public int SeasonMapIndex;
        public int Temperature;
        public int Rainfall;
        public bool FrostableBit;
        public ColorMapData(int seasonMapIndex, int climateMapIndex, int temperature, int rainfall, bool frostable)
        {
            SeasonMapIndex = seasonMapIndex; ClimateMapIndex = climateMapIndex; Temperature = temperature; Rainfall = rainfall; FrostableBit = frostable;
        }
    }
}
