// Stand-in of the game's type Vintagestory.API.Client.ElementStdBounds: standard bounds of dialogs.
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
    public static class ElementStdBounds
    {
        public static ElementBounds DialogBackground() => new ElementBounds { Alignment = EnumDialogArea.None };
        public static ElementBounds SlotGrid(EnumDialogArea alignment, double x, double y, int cols, int rows) => new ElementBounds { Alignment = alignment, fixedX = x, fixedY = y, fixedWidth = cols * (GuiElementPassiveItemSlot.unscaledSlotSize + GuiElementItemSlotGridBase.unscaledSlotPadding), fixedHeight = rows * (GuiElementPassiveItemSlot.unscaledSlotSize + GuiElementItemSlotGridBase.unscaledSlotPadding) };
        public static ElementBounds AutosizedMainDialog => new ElementBounds { Alignment = EnumDialogArea.CenterMiddle };
    }
}
