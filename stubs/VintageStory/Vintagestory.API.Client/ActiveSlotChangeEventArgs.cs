// Stand-in of the game's type Vintagestory.API.Client.ActiveSlotChangeEventArgs: a hotbar slot change.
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

namespace Vintagestory.API.Client
{
    public class ActiveSlotChangeEventArgs
    {
        public int FromSlot { get; }
        public int ToSlot { get; }
        public ActiveSlotChangeEventArgs(int fromSlot, int toSlot) { FromSlot = fromSlot; ToSlot = toSlot; }
    }
}
