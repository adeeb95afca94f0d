// Stand-in of the game's type Vintagestory.API.Common.ModInfo: a plain stand-in written from the parts' calls.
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

namespace Vintagestory.API.Common
{
    public class ModInfo
    {
        public string ModID;
        public string Name;
        public string Version = "1.0.0";
    }
}
