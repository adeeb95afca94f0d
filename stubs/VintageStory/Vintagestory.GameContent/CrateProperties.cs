// Stand-in of the game's type Vintagestory.GameContent.CrateProperties: the crate types and each type's properties, from the block attributes.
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
    public class CrateProperties
    {
        public Dictionary<string, CrateTypeProperties> Properties = new Dictionary<string, CrateTypeProperties>();
        public string[] Types = Array.Empty<string>();
        public string DefaultType = "wood-aged";
        public CrateTypeProperties this[string type] => type != null && Properties.TryGetValue(type, out var p) ? p : null;
    }
}
