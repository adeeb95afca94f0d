// Stand-in of ArcanumLib's type ArcanumLib.Gui.Controls.GuiElementFittedSlot: one item slot of an inventory, drawn to fit
// its bounds, with a faint ghost of the expected stack while empty. Drawing items is the engine's: the stand-in keeps the
// slot it shows and takes a click on it as the game's slot click.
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

        /// <summary>A click on the slot with the mouse slot (the held slot stands for it, the stand-in has no cursor slot), as a slot grid takes it: the click runs on the client's inventory and its packet goes to sendPacket.</summary>
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            var manager = api.World.Player.InventoryManager;
            var op = new ItemStackMoveOperation(api.World, args.Button, 0, EnumMergePriority.DirectMerge) { ActingPlayer = api.World.Player };
            object packet = (Inventory as InventoryBase)?.ActivateSlot(SlotId, manager.MouseItemSlot ?? manager.ActiveHotbarSlot, ref op);
            if (packet != null) sendPacket?.Invoke(packet);
            args.Handled = true;
        }
    }
}
