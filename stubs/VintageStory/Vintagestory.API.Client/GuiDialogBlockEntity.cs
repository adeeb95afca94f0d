// Stand-in of the game's type Vintagestory.API.Client.GuiDialogBlockEntity: a dialog for a block entity's inventory.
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
    public abstract class GuiDialogBlockEntity : GuiDialogGeneric
    {
        public InventoryBase Inventory;
        public BlockPos BlockEntityPosition;
        /// <summary>
        /// The open and close sounds are only stored here and never played, whereas the game's
        /// block entity dialog plays them when it opens and closes.
        /// </summary>
        public virtual AssetLocation OpenSound { get; set; } = new AssetLocation("sounds/block/chestopen");
        public virtual AssetLocation CloseSound { get; set; } = new AssetLocation("sounds/block/chestclose");
        public bool IsDuplicate { get; }
        public virtual double FloatyDialogPosition => 0.75;
        public virtual double FloatyDialogAlign => 0.75;
        protected GuiDialogBlockEntity(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, ICoreClientAPI capi) : base(dialogTitle, capi)
        {
            Inventory = inventory; BlockEntityPosition = blockEntityPos;
            IsDuplicate = capi?.Gui?.OpenedGuis?.Any(g => g is GuiDialogBlockEntity be && be.Inventory == inventory && be != this) == true;
        }
    }
}
