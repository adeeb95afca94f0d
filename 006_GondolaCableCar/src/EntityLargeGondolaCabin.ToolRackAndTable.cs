/*
 * Client and server halves of moving items between a player's active hotbar slot and the slots of
 * a Large house's tool racks and tables. The client maps a clicked selection index on a module to
 * a slot, adds the layout revision it last saw in the watched attributes, and sends an entity
 * packet. The server decodes it, checks cabin, module kind, interaction and land-claim rights, and
 * lets the house's table or rack store do the transfer. It republishes the layout only when that
 * store reports a change. RackSelection and TableSelection tell whether an index hits any rack or
 * table.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace GondolaCableCar;

public sealed partial class EntityLargeGondolaCabin
{
    void RequestTableItem(LargeHouseModulePlacement module, int index)
    {
        // TrySlot reuses index as its out value, so from here on index is the table slot number,
        // not the selection index.
        if (Api is not ICoreClientAPI client || CabinIdentity == Guid.Empty ||
            !LargeTableFurniture.TrySlot(index, module.Cell, out index)) return;
        // A missing layout tree or revision key gives -1, and no packet is sent until the server
        // has published a layout.
        long revision = WatchedAttributes.GetTreeAttribute(PublicLayoutKey)
            ?.GetLong("revision", -1) ?? -1;
        if (revision < 0) return;
        client.Network.SendEntityPacket(EntityId, LargeTableWire.Transfer,
            LargeToolRackWire.Encode(new LargeToolRackRequest(CabinIdentity, module.Id,
                revision, module.RackRevision, index)));
    }

    void HandleTableItem(IServerPlayer player, byte[] bytes)
    {
        // Every check fails silently: server side only, a loaded house, a player with an entity
        // who is not holding shift, a packet that decodes, the same cabin, and a module that
        // exists, is a table and may be used by this player.
        if (Api is not ICoreServerAPI || house is null || player?.Entity is null ||
            player.Entity.Controls.ShiftKey ||
            !LargeTableWire.TryRead(bytes, out var request) ||
            request.Cabin != CabinIdentity ||
            !house.Furnishings.TryGetPlacement(request.Module, out var placement) ||
            placement.Kind != LargeHouseModuleKind.Table ||
            !CanInteractWithWorkplace(player, request.Module)) return;
        // Land-claim build access at the workplace is needed before any item moves.
        var position = WorkplacePosition(placement.Cell, false);
        if (!Api.World.Claims.TryAccess(player, LargeWorldCoordinates.Block(position, Pos.Dimension),
            EnumBlockAccessFlags.BuildOrBreak)) return;
        // The finally also publishes when the transfer throws after setting changed, because an
        // out argument writes straight into this local.
        bool changed = false;
        try
        {
            // The store gets the module, revisions and slot from the packet, plus the player's
            // active hotbar slot and whether they are in creative mode.
            house.Tables.TryTransfer(request.Module, request.Layout, request.Revision,
                request.Slot, player.InventoryManager.ActiveHotbarSlot,
                player.WorldData.CurrentGameMode == EnumGameMode.Creative, out changed);
        }
        finally { if (changed) PublishHouseLayout(); }
    }

    internal bool RackSelection(int index)
    {
        foreach (var module in PublicHouseLayout)
        {
            if (module.Kind != LargeHouseModuleKind.ToolRack) continue;
            int cell = LargeHousePicking.CellIndex(module.Cell, false);
            // Either the rack's own cell or one of its slots counts as a rack hit.
            if (cell == index || LargeToolRackFurniture.TrySlot(index, module.Cell, out _))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Unlike RackSelection, only a table's slots count; the table's own cell is not a hit.
    /// </summary>
    internal bool TableSelection(int index)
    {
        foreach (var module in PublicHouseLayout)
            if (module.Kind == LargeHouseModuleKind.Table &&
                LargeTableFurniture.TrySlot(index, module.Cell, out _)) return true;
        return false;
    }

    void RequestRackTool(LargeHouseModulePlacement module, int index)
    {
        if (Api is not ICoreClientAPI client || CabinIdentity == Guid.Empty) return;
        // -1 marks a click on the rack outside any slot.
        int slot = LargeToolRackFurniture.TrySlot(index, module.Cell,
            out int rackSlot) ? rackSlot : -1;
        long revision = WatchedAttributes.GetTreeAttribute(PublicLayoutKey)
            ?.GetLong("revision", -1) ?? -1;
        // As for tables, no published layout revision means no packet.
        if (revision < 0) return;
        client.Network.SendEntityPacket(EntityId, LargeToolRackWire.Transfer,
            LargeToolRackWire.Encode(new LargeToolRackRequest(CabinIdentity, module.Id,
                revision, module.RackRevision, slot)));
    }

    void HandleRackTool(IServerPlayer player, byte[] bytes)
    {
        // The same silent checks as HandleTableItem, except that the module must be a tool rack.
        if (Api is not ICoreServerAPI || house is null || player?.Entity is null ||
            player.Entity.Controls.ShiftKey ||
            !LargeToolRackWire.TryRead(bytes, out var request) ||
            request.Cabin != CabinIdentity ||
            !house.Furnishings.TryGetPlacement(request.Module, out var placement) ||
            placement.Kind != LargeHouseModuleKind.ToolRack ||
            !CanInteractWithWorkplace(player, request.Module)) return;
        var position = WorkplacePosition(placement.Cell, false);
        if (!Api.World.Claims.TryAccess(player, LargeWorldCoordinates.Block(position, Pos.Dimension),
            EnumBlockAccessFlags.BuildOrBreak)) return;
        // As for tables, the layout is republished only when the rack store reports a change.
        bool changed = false;
        try
        {
            house.Racks.TryTransfer(request.Module, request.Layout, request.Revision,
                request.Slot, player.InventoryManager.ActiveHotbarSlot,
                player.WorldData.CurrentGameMode == EnumGameMode.Creative, out changed);
        }
        finally { if (changed) PublishHouseLayout(); }
    }
}
