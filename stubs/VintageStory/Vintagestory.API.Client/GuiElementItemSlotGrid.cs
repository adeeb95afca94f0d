// Stand-in of the game's type Vintagestory.API.Client.GuiElementItemSlotGrid: a grid of item slots.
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
    public class GuiElementItemSlotGrid : GuiElementItemSlotGridBase
    {
        public int[] SelectiveSlots;
        public GuiElementItemSlotGrid(ICoreClientAPI capi, IInventory inventory, Action<object> sendPacket, int columns, int[] selectiveSlots, ElementBounds bounds) : base(capi, inventory, sendPacket, columns, bounds) { SelectiveSlots = selectiveSlots; }
    }
}
