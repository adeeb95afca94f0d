// Stand-in of the game's type Vintagestory.API.Client.GuiElementPassiveItemSlot: a slot that only shows an item.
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
    public class GuiElementPassiveItemSlot : GuiElement
    {
        public static double unscaledSlotSize = 48;
        public GuiElementPassiveItemSlot(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }
        public IInventory Inventory;
        public ItemSlot Slot;
        public bool DrawBackground;

        public GuiElementPassiveItemSlot(ICoreClientAPI capi, ElementBounds bounds, IInventory inventory, ItemSlot slot, bool drawBackground = true) : base(capi, bounds)
        {
            Inventory = inventory;
            Slot = slot;
            DrawBackground = drawBackground;
        }

        /// <summary>
        /// This only computes the bounds and draws neither a background nor the item, whereas the
        /// game's slot draws both.
        /// </summary>
        public override void ComposeElements(Cairo.Context ctx, Cairo.ImageSurface surface)
        {
            Bounds.CalcWorldBounds();
        }
    }
}
