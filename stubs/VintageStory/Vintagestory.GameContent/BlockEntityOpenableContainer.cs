// Stand-in of the game's type Vintagestory.GameContent.BlockEntityOpenableContainer: a container block entity that a player opens in a dialog.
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
    public abstract class BlockEntityOpenableContainer : BlockEntityContainer
    {
        protected GuiDialogBlockEntity invDialog;
        /// <summary>The dialog title the server sent with the last open packet.</summary>
        public string ReceivedDialogTitle;
        /// <summary>Packet 5000 (open inventory) carries [canTake][dialog title][inventory...]; the title is kept for the dialog.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnReceivedServerPacket(int packetid, byte[] data)
        {
            if (packetid == 5000 && data != null)
            {
                using var reader = new BinaryReader(new MemoryStream(data));
                reader.ReadString();
                ReceivedDialogTitle = reader.ReadString();
            }
            base.OnReceivedServerPacket(packetid, data);
        }
        /// <summary>A packet below 1000 is a slot click or move of its inventory's window, handled by the inventory's network util.</summary>
        public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data)
        {
            if (packetid < 1000) { Inventory.InvNetworkUtil.HandleClientPacket(fromPlayer, packetid, data); MarkDirty(); return; }
            base.OnReceivedClientPacket(fromPlayer, packetid, data);
        }
        public virtual bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel) => false;
        /// <summary>Drops the whole inventory at the position.</summary>
        public virtual void DropContents(Vec3d atPos) => Inventory.DropAll(atPos);
        /// <summary>Closes the dialog when the inventory was emptied during the tick.</summary>
        public virtual void CheckInventoryClearedMidTick() { if (Inventory.Empty) { invDialog?.TryClose(); invDialog = null; } }
        /// <summary>Opens the dialog the factory makes, or closes the open one.</summary>
        protected void toggleInventoryDialogClient(IPlayer byPlayer, Func<GuiDialogBlockEntity> onCreateDialog)
        {
            if (invDialog == null)
            {
                invDialog = onCreateDialog();
                if (!invDialog.TryOpen()) invDialog = null;
            }
            else { invDialog.TryClose(); invDialog = null; }
        }
    }
}
