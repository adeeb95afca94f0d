// Stand-in of the game's type Vintagestory.API.Client.GuiElementItemSlotGridBase: the base of item slot grids: the inventory and its shown slots.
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
    public class GuiElementItemSlotGridBase : GuiElement
    {
        public static double unscaledSlotPadding = 3;
        public IInventory inventory;
        public Action<object> SendPacketHandler;
        public int cols;
        public GuiElementItemSlotGridBase(ICoreClientAPI capi, IInventory inventory, Action<object> sendPacket, int columns, ElementBounds bounds) : base(capi, bounds)
        {
            this.inventory = inventory; SendPacketHandler = sendPacket; cols = columns;
        }
        public virtual void OnGuiClosed(ICoreClientAPI api) { }
        /// <summary>A click on a slot of the grid with the mouse slot (the held slot stands for it, the stand-in has no cursor slot): the click runs on the client's inventory and its packet goes to sendPacket.</summary>
        public virtual void SlotClick(ICoreClientAPI api, int slotId, EnumMouseButton mouseButton)
        {
            var manager = api.World.Player.InventoryManager;
            var op = new ItemStackMoveOperation(api.World, mouseButton, 0, EnumMergePriority.DirectMerge) { ActingPlayer = api.World.Player };
            object packet = (inventory as InventoryBase)?.ActivateSlot(slotId, manager.MouseItemSlot ?? manager.ActiveHotbarSlot, ref op);
            if (packet != null) SendPacketHandler?.Invoke(packet);
        }
    }
}
