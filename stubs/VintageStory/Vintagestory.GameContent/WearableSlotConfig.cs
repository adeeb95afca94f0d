// Stand-in of the game's type Vintagestory.GameContent.WearableSlotConfig: one slot of a rideable's wearable accessories, read from JSON.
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
    public class WearableSlotConfig
    {
        public string Code;
        public string AttachmentPointCode;
        public string[] ForCategoryCodes;
        public bool Empty = true;
    }
}
