/*
 * A debug item: when a player starts interacting with it on the client, the selected entity's id
 * is shown as a chat notification, and the base item's handling then runs as usual.
 */
using ArcanumLib.Common;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Server.Network;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Debug item that shows the id of the selected entity
    /// </summary>
    public class ItemDebugTool : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // The message is shown only on the client side; on the server the API cast fails and
            // this block is skipped.
            if (byEntity.Api is ICoreClientAPI capi && byEntity is EntityPlayer entityPlayer)
            {
                IClientPlayer player = entityPlayer.Player as IClientPlayer;
                // With nothing selected, the null-conditional chain yields null and the message
                // ends right after the label.
                player.ShowChatNotification("Selected entity id: " + entitySel?.Entity?.EntityId);
            }

            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }
    }
}
