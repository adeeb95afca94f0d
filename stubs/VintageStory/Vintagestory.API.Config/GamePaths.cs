// Stand-in of the game's type Vintagestory.API.Config.GamePaths: the game's data folders.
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

namespace Vintagestory.API.Config
{
    public static class GamePaths
    {
        /// <summary>The data folder; set by the core API when the world gets its data folder.</summary>
        public static string DataPath = Path.Combine(Path.GetTempPath(), "vintagestory-data");
        public static string ModConfig => Path.Combine(DataPath, "ModConfig");
        public static string Logs => Path.Combine(DataPath, "Logs");
    }
}
