// Stand-in of the game's type Vintagestory.API.Common.BakingProperties: how a collectible bakes in an oven, read from its attributes.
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
    /// Oven baking settings read from a collectible's "bakingProperties" attribute; ReadFrom gives
    /// null on a null stack, collectible or attributes.
    /// </summary>
    public class BakingProperties
    {
        public float? Temp;
        public float LevelFrom, LevelTo;
        public float StartScaleY = 1, EndScaleY = 1;
        public string ResultCode, InitialCode;
        public bool LargeItem;
        public static BakingProperties ReadFrom(ItemStack stack) => stack?.Collectible?.Attributes?["bakingProperties"]?.AsObject<BakingProperties>();
    }
}
