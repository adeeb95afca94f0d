// Stand-in of the game's type Vintagestory.API.Client.WorldInteraction: a help hint for interacting with a block.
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
    public class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public string HotKeyCode;
        public ItemStack[] Itemstacks;
        public string[] HotKeyCodes;
        public bool RequireFreeHand;
    }
}
