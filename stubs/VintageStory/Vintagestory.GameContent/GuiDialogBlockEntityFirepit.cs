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
        void SetupDialog() { }
    }
}
