// Stand-in of the game's type Vintagestory.GameContent.WeatherSimulationRegion: the weather of one map region: its current weather and wind pattern codes.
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
    public class WeatherSimulationRegion
    {
        public int regionX, regionZ;
        public WeatherPattern NewWePattern = new WeatherPattern(new WeatherPatternConfig { Code = "clearsky" });
        public WindPattern CurWindPattern = new WindPattern(new WindPatternConfig { Code = "still" });

        public WeatherSimulationRegion(int regionX, int regionZ) { this.regionX = regionX; this.regionZ = regionZ; }

        /// <summary>Sets the weather pattern; false for an empty code.</summary>
        public bool SetWeatherPattern(string code, bool updateInstant)
        {
            // Any non-blank code is taken here and updateInstant is ignored; the game returns
            // false for a code it has no pattern for.
            if (string.IsNullOrWhiteSpace(code)) return false;
            NewWePattern = new WeatherPattern(new WeatherPatternConfig { Code = code });
            return true;
        }

        public bool SetWindPattern(string code, bool updateInstant)
        {
            if (string.IsNullOrWhiteSpace(code)) return false;
            CurWindPattern = new WindPattern(new WindPatternConfig { Code = code });
            return true;
        }
    }
}
