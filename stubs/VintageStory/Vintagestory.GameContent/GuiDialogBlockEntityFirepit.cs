// Stand-in of the game's type Vintagestory.GameContent.GuiDialogBlockEntityFirepit: the firepit dialog.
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
    public class GuiDialogBlockEntityFirepit : GuiDialogBlockEntity
    {
        EnumPosFlag screenPos;
        protected SyncedTreeAttribute Attributes;
        public GuiDialogBlockEntityFirepit(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, SyncedTreeAttribute tree, ICoreClientAPI capi) : base(dialogTitle, inventory, blockEntityPos, capi) { Attributes = tree; }
        /// <summary>Composes the firepit window: its fuel (slot 0), input (slot 1) and output (slot 2) slots, the
        /// cooking slots (3 on) while a cooking container is in the input; its slot clicks go to the block entity as packets.</summary>
        void SetupDialog()
        {
            Action<object> send = p => capi.Network.SendBlockEntityPacket(BlockEntityPosition.X, BlockEntityPosition.Y, BlockEntityPosition.Z, p);
            int cooking = Attributes.GetInt("haveCookingContainer") > 0 ? Attributes.GetInt("quantityCookingSlots") : 0;
            var composer = capi.Gui.CreateCompo("blockentitystove" + BlockEntityPosition, ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(ElementBounds.Fill).AddDialogTitleBar(DialogTitle, () => TryClose())
                .AddItemSlotGrid(Inventory, send, 1, new[] { 0 }, ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 110, 1, 1), "fuelslot")
                .AddItemSlotGrid(Inventory, send, 1, new[] { 1 }, ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 30, 1, 1), "oreslot")
                .AddItemSlotGrid(Inventory, send, 1, new[] { 2 }, ElementStdBounds.SlotGrid(EnumDialogArea.None, 153, 30, 1, 1), "outputslot");
            if (cooking > 0) composer.AddItemSlotGrid(Inventory, send, 4, Enumerable.Range(3, cooking).ToArray(), ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 170, 4, 1), "ingredientSlots");
            SingleComposer = composer.Compose();
        }
    }
}
