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
        public GuiDialogBlockEntityQuern(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, ICoreClientAPI capi) : base(dialogTitle, inventory, blockEntityPos, capi) { }
        public void Update(float inputGrindTime, float maxGrindTime) { InputGrindTime = inputGrindTime; MaxGrindTime = maxGrindTime; }
    }
}
