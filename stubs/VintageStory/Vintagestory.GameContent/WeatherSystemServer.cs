// Stand-in of the game's type Vintagestory.GameContent.WeatherSystemServer: the server's weather: one simulation per region, patterns changing on their own unless turned off.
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

namespace Vintagestory.GameContent
{
    public class WeatherSystemServer : global::Vintagestory.API.Common.ModSystem
    {
        /// <summary>When false, regions keep their weather pattern until it is set.</summary>
        public bool autoChangePatterns = true;
        private readonly Dictionary<long, WeatherSimulationRegion> regions = new Dictionary<long, WeatherSimulationRegion>();

        public WeatherSimulationRegion getOrCreateWeatherSimForRegion(int regionX, int regionZ)
        {
            long index = ((long)regionZ << 32) | (uint)regionX;
            if (!regions.TryGetValue(index, out var sim)) regions[index] = sim = new WeatherSimulationRegion(regionX, regionZ);
            return sim;
        }
    }
}
