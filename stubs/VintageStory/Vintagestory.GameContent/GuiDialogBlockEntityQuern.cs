// Stand-in of the game's type Vintagestory.GameContent.GuiDialogBlockEntityQuern: the quern dialog: shows the grind progress.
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
    public class GuiDialogBlockEntityQuern : GuiDialogBlockEntity
    {
        public float InputGrindTime, MaxGrindTime;
        /// <summary>Composes the quern window: its input (slot 0) and output (slot 1) slots, whose clicks go to the block entity as packets.</summary>
        public GuiDialogBlockEntityQuern(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, ICoreClientAPI capi) : base(dialogTitle, inventory, blockEntityPos, capi)
        {
            Action<object> send = p => capi.Network.SendBlockEntityPacket(blockEntityPos.X, blockEntityPos.Y, blockEntityPos.Z, p);
            SingleComposer = capi.Gui.CreateCompo("blockentitymillstone" + blockEntityPos, ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(ElementBounds.Fill).AddDialogTitleBar(dialogTitle, () => TryClose())
                .AddItemSlotGrid(inventory, send, 1, new[] { 0 }, ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 30, 1, 1), "inputSlot")
                .AddItemSlotGrid(inventory, send, 1, new[] { 1 }, ElementStdBounds.SlotGrid(EnumDialogArea.None, 153, 30, 1, 1), "outputslot").Compose();
        }
        public void Update(float inputGrindTime, float maxGrindTime) { InputGrindTime = inputGrindTime; MaxGrindTime = maxGrindTime; }
    }
}
