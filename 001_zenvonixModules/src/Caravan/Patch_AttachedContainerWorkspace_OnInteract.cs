/*
 * Harmony postfix that runs after an attached-container interaction. The interaction must be on a
 * server-API entity, by a player found in the online-player cache, who has the wrapper inventory
 * open. It then builds that inventory's contents packet and sends it to that player alone. Any
 * failed check returns without sending.
 */
using ArcanumLib.Common;
using ArcanumLib.Core;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace zenvonix.Modules.Caravan
{
    /// <summary>
    /// After <c>AttachedContainerWorkspace.OnInteract</c>, re-sends the full wrapper inventory contents to the
    /// interacting player when that player has the wrapper inventory open.
    /// </summary>
    [HarmonyPatch(typeof(AttachedContainerWorkspace), nameof(AttachedContainerWorkspace.OnInteract))]
    public static class Patch_AttachedContainerWorkspace_OnInteract
    {
        public static void Postfix(
            AttachedContainerWorkspace __instance,
            ItemSlot bagSlot,
            int slotIndex,
            Entity onEntity,
            EntityAgent byEntity)
        {
            if (__instance == null)
            {
                return;
            }

            // The cast yields null when the entity's API is not the server API, which limits the
            // resend to the server.
            ICoreServerAPI? sapi = onEntity?.Api as ICoreServerAPI;
            if (sapi == null)
            {
                return;
            }

            if (byEntity is not EntityPlayer ep)
            {
                return;
            }

            // The cached player is needed both for the HasOpened check and as the packet
            // recipient.
            var player = ArcanumServices.Get<OnlinePlayerCache>().GetByUid(ep.PlayerUID);
            if (player == null)
            {
                return;
            }

            InventoryGeneric? wrap = __instance.WrapperInv;
            if (wrap == null || !wrap.HasOpened(player))
            {
                return;
            }

            // Only the concrete InventoryNetworkUtil is used here for ToPacket, so any other
            // network helper type is skipped.
            if (wrap.InvNetworkUtil is not InventoryNetworkUtil netUtil)
            {
                return;
            }

            // The packet is built for this player and wrapped in a server packet before being sent
            // directly.
            Packet_InventoryContents contents = netUtil.ToPacket(player);
            var sync = new Packet_Server
            {
                Id = 30,
                InventoryContents = contents
            };
            sapi.Network.SendArbitraryPacket(sync, player);
        }
    }
}
