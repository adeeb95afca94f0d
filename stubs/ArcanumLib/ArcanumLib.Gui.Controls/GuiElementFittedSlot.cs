// Stand-in of ArcanumLib's type ArcanumLib.Gui.Controls.GuiElementFittedSlot: one item slot of an inventory, drawn to fit
// its bounds, with a faint ghost of the expected stack while empty. Drawing items and taking mouse input is the engine's:
// the stand-in keeps the slot it shows.
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ArcanumLib.Gui.Controls
{
    public class GuiElementFittedSlot : GuiElement
    {
        public readonly IInventory Inventory;
        public readonly int SlotId;
        public readonly ItemStack GhostStack;
        public readonly double Scale;
        private readonly Action<object> sendPacket;

        public GuiElementFittedSlot(ICoreClientAPI capi, ElementBounds bounds, IInventory inventory, int slotId,
            Action<object> sendPacket, ItemStack ghostStack, double scale) : base(capi, bounds)
        {
            Inventory = inventory; SlotId = slotId; this.sendPacket = sendPacket; GhostStack = ghostStack; Scale = scale;
        }

        public ItemSlot Slot => Inventory?[SlotId];
    }
}
