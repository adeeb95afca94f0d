/*
 * Handles the network side of cabin workplaces: placing and picking up furniture modules, the
 * cabin anvil, and workshop inventory sessions. Server handlers check the request against the
 * cabin identity, the current furnishings revision, the player's controls, picking range,
 * visibility and land claims before they change the house; afterwards they republish the layout
 * and play a transfer sound. Client methods send requests and keep pending state
 * (pendingAnvilClick, pendingWorkplaceRequests, clientWorkplaces) that the replies in
 * OnReceivedServerPacket use up. Server-side workshop sessions are tracked in workshopViewers,
 * keyed by player UID and module. SyncWorkshopViews refreshes them at most every 250 ms and closes
 * any viewer that has lost access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace GondolaCableCar;

public sealed partial class EntityLargeGondolaCabin : Entity
{
    /// <summary>
    /// Places the held furniture at the requested cell. The request is dropped unless the player is
    /// alive and sneaking in the cabin's dimension, the packet decodes, and it names this cabin at
    /// the current furnishings revision. A client working from an older layout revision is rejected
    /// and must resend.
    /// </summary>
    private void HandleWorkplacePlacement(IServerPlayer? player, byte[] data)
    {
        if (Api is not ICoreServerAPI || house is null || player?.Entity is not { Alive: true } || !player.Entity.Controls.ShiftKey || player.Entity.Pos.Dimension != Pos.Dimension || !LargeWorkplacePlacementWire.TryRead(data, out LargeWorkplacePlacementRequest request) || request.Cabin != CabinIdentity || request.Revision != house.Furnishings.Revision) return;
        // Permit only the exact cell of a native cursor ray through immutable merged geometry and the authoritative shell; no server world collider exists.
        double range = player.WorldData.PickingRange;
        // The socket point is used for the range test, the claim block and the sound position.
        Vec3d point = WorkplacePosition(request.Cell, request.Upper);
        // Compares squared distances, so no square root is needed. The eye must lie within range
        // plus a quarter block: with a picking range of 5, a squared distance of up to 27.5625
        // (5.25 blocks) is accepted. A non-finite or non-positive range rejects the request.
        if (!double.IsFinite(range) || range <= 0 || player.Entity.Pos.XYZ.Add(player.Entity.LocalEyePos).SquareDistanceTo(point) > (range + .25) * (range + .25)) return;
        ItemSlot? slot = player.InventoryManager.ActiveHotbarSlot;
        // Preserve the submitted bed foot while using the socket under its live pointer for final legality; maintenance covers a missing result.
        LargeHouseCell pointed = LargeBedFurniture.IsBed(slot?.Itemstack) ? LargeBedFurniture.FeetCell(request.Cell, request.Rotation) : request.Cell;
        // Tests visibility from the eye, converted into cabin-local space using the cabin's
        // position and yaw. The cell tested is the bed's foot cell when a bed is held, and the
        // requested cell otherwise.
        if (!Picking.VisibleCell(LargeHousePicking.ToLocal(player.Entity.Pos.XYZ.Add(player.Entity.LocalEyePos), Pos.XYZ, Pos.Yaw), pointed, HouseDoors, request.Upper)) return;
        // The world block that holds the socket; it is used for the build claim check below.
        BlockPos block = LargeWorldCoordinates.Block(point, Pos.Dimension);
        ItemStack? furniture = slot?.Itemstack;
        if (furniture is null) return;
        // Serialized copy of the held stack, taken before the claim checks so that any change to
        // it can be detected afterwards.
        byte[] originalFurniture = furniture.ToBytes();
        // Inspect regions without account mutation; Vintage Story has no cabin-occlusion overload.
        if (!Api.World.Claims.TryAccess(player, block, EnumBlockAccessFlags.BuildOrBreak) || !Api.World.Claims.TryAccess(player, Pos.AsBlockPos, EnumBlockAccessFlags.Use)) return;
        // A bed also covers its foot cell, so the player needs build access to that block as well.
        if (LargeBedFurniture.IsBed(furniture))
        {
            BlockPos footBlock = LargeWorldCoordinates.Block(WorkplacePosition(LargeBedFurniture.FeetCell(request.Cell, request.Rotation)), Pos.Dimension);
            if (!Api.World.Claims.TryAccess(player, footBlock, EnumBlockAccessFlags.BuildOrBreak)) return;
        }

        // Aborts if, during the claim checks, the active slot was switched, the stack object was
        // replaced, or its serialized bytes changed. Placement then consumes exactly the stack
        // that was checked.
        if (slot != player.InventoryManager.ActiveHotbarSlot || furniture != slot.Itemstack || !originalFurniture.AsSpan().SequenceEqual(furniture.ToBytes())) return;
        // An out argument writes straight into this local. If TryPlace assigns a module id and
        // then throws, the finally block still sees that id and finishes the load, the layout
        // publication and the sound.
        Guid module = Guid.Empty;
        try
        {
            house.Placement.TryPlace(slot!, request.Cell, request.Rotation, request.Revision, player.WorldData.CurrentGameMode == EnumGameMode.Creative, out module, request.Upper);
        }
        finally
        {
            if (module != Guid.Empty)
            {
                // Loading the new workplace is queued, the updated layout is sent to clients, and
                // the sound plays only if the placement record can be found.
                house.Workplaces.QueueLoad(module);
                PublishHouseLayout();
                if (house.Furnishings.TryGetPlacement(module, out LargeHouseModulePlacement placed)) ModuleTransferSound(placed, point, pickup: false);
            }
        }
    }

    /// <summary>Requests authoritative removal of a discovered-and-loaded resident workplace module.</summary>
    internal void RequestWorkplacePickup(Guid module)
    {
        // Client only. The request carries the layout revision read from the watched public layout
        // tree, or -1 when that tree or key is missing. With -1 nothing is sent, because the
        // server accepts only the exact current furnishings revision.
        if (Api is not ICoreClientAPI client || module == Guid.Empty || CabinIdentity == Guid.Empty) return;
        long revision = WatchedAttributes.GetTreeAttribute(PublicLayoutKey)?.GetLong("revision", -1L) ?? -1L;
        if (revision < 0) return;
        client.Network.SendEntityPacket(EntityId, LargeWorkplacePickupWire.Take, LargeWorkplacePickupWire.Encode(new LargeWorkplacePickupRequest(CabinIdentity, module, revision)));
    }

    private void HandleWorkplacePickup(IServerPlayer? player, byte[] data)
    {
        // Server check: this cabin, the current revision, workplace access for the player, and an
        // existing placement record for the module.
        if (Api is not ICoreServerAPI || house is null || player?.Entity is null || !LargeWorkplacePickupWire.TryRead(data, out LargeWorkplacePickupRequest request) || request.Cabin != CabinIdentity || request.LayoutRevision != house.Furnishings.Revision || !CanInteractWithWorkplace(player, request.Module) || !house.Furnishings.TryGetPlacement(request.Module, out LargeHouseModulePlacement placed)) return;
        // Silently preserve crouch's attachment/attack input while accepting the same control set for every reversible workplace.
        if (!LargeMoldFurniture.PickupControls(placed.Kind, player.Entity.Controls, player.InventoryManager.ActiveHotbarSlot?.Itemstack)) return;
        // The socket is computed from the stored placement (cell, upper, level), not from
        // client-supplied coordinates.
        Vec3d socket = WorkplacePosition(placed.Cell, placed.Upper, placed.Level);
        BlockPos block = LargeWorldCoordinates.Block(socket, Pos.Dimension);
        if (!Api.World.Claims.TryAccess(player, block, EnumBlockAccessFlags.BuildOrBreak)) return;
        // The out argument of each TryTake call sets changed. The finally block cleans up whenever
        // something was changed, even when a later step throws.
        bool changed = false;
        try
        {
            bool creative = player.WorldData.CurrentGameMode == EnumGameMode.Creative;
            // A non-creative player picking up a container tries each candidate target slot in
            // turn. The loop stops at the first slot that succeeds or reports a change, so the
            // module is taken at most once.
            if (placed.Kind == LargeHouseModuleKind.Container && !creative)
            {
                foreach (ItemSlot target in EmptyContainerReturn.PickupTargets(player, placed.BlockCode))
                {
                    // Empty unlabeled stacks merge; labeled, signed, or attached personal-container returns seed exact retained identity.
                    if (house.Pickup.TryTake(request.Module, request.LayoutRevision, target, creative, out changed) || changed) break;
                }
            }
            else if (!LargeMoldFurniture.IsFloorMold(placed.Kind))
            {
                // Modules that are neither containers (in survival) nor floor molds go straight
                // into the active hotbar slot.
                house.Pickup.TryTake(request.Module, request.LayoutRevision, player.InventoryManager.ActiveHotbarSlot!, creative, out changed);
            }
            else if (player.InventoryManager.ActiveHotbarSlot is { Empty: true })
            {
                // A floor mold goes into the hand only when the hand is empty.
                house.Pickup.TryTake(request.Module, request.LayoutRevision, player.InventoryManager.ActiveHotbarSlot!, creative, out changed);
            }
            else
            {
                // Preserve the player's stack and deterministically restore or merge into the smallest available empty inventory slot.
                foreach (ItemSlot target in SmallSpoolPayment.PlayerSlots(player))
                {
                    if (house.Pickup.TryTake(request.Module, request.LayoutRevision, target, creative, out changed) || changed) break;
                }
            }
        }
        finally
        {
            // Seat entries keyed by the removed module are dropped so that no bed or bench seat
            // survives its furniture. The layout is then republished.
            if (changed)
            {
                // Native claims, visible containers, exact slots, overflow, and consumable placement leases already completed.
                bedSeats.Remove(request.Module);
                houseSeats.Remove(request.Module);
                PublishHouseLayout();
                ModuleTransferSound(placed, socket, pickup: true);
            }
        }
    }

    /// <summary>
    /// Looks up the block's sound set from the stored block code. A null code or an unknown block
    /// passes null sounds to CabinModuleSounds.Play. Floor molds are flagged separately.
    /// </summary>
    private void ModuleTransferSound(LargeHouseModulePlacement placed, Vec3d point, bool pickup)
    {
        // Opaque placed-module codes resolve only to retained asset records; missing or malformed assets use the universal default.
        BlockSounds? sounds = placed.BlockCode is null ? null : Api.World.GetBlock(new AssetLocation(placed.BlockCode))?.Sounds;
        CabinModuleSounds.Play(Api.World, point, Pos.Dimension, sounds, pickup, LargeMoldFurniture.IsFloorMold(placed.Kind));
    }

    /// <summary>Returns the current client cabin-anvil state, or null when no loading request has begun.</summary>
    internal LargeAnvilClientView? AnvilView => clientAnvil;
    /// <summary>
    /// Set from the status of each workshop open reply that matches a pending request in
    /// OnReceivedServerPacket.
    /// </summary>
    internal LargeWorkshopOpenStatus LastWorkplaceOpenStatus { get; private set; }
    /// <summary>Requests the current cabin-anvil snapshot and defers any recipe choice until it is applied.</summary>
    internal void RequestAnvil(Guid module, LargeHouseCell cell, LargeAnvilAction? action = null, ItemSlot? held = null)
    {
        // Starting a new anvil request closes both anvil dialogs and drops pending hammer modes,
        // so no UI from an earlier snapshot can send commands.
        if (Api is not ICoreClientAPI client || module == Guid.Empty || CabinIdentity == Guid.Empty) return;
        anvilRecipeDialog?.Dispose();
        anvilRecipeDialog = null;
        anvilModeDialog?.Dispose();
        anvilModeDialog = null;
        pendingHammerModes = null;
        clientAnvilCell = cell;
        // Stack identity protects requested work from slot reuse while the authoritative anvil snapshot is waiting for the network.
        pendingAnvilClick = action is not null && held is not null ? new(held, client.World.ElapsedMilliseconds) : null;
        // Without an action this stays at default, and it is used only while pendingAnvilClick is
        // non-null.
        pendingAnvilAction = action ?? default;
        awaitingAnvilTakeReturn = false;
        // Replaces any previous view with a fresh one for this module. Its Inspect request is
        // answered by a LargeAnvilWire.State packet, which Apply consumes.
        clientAnvil = new(CabinIdentity, module);
        client.Network.SendEntityPacket(EntityId, LargeAnvilWire.Command, LargeAnvilWire.Encode(clientAnvil.Inspect()));
    }

    /// <summary>Uses matching applied revision immediately, or first refreshes the inspected anvil revision.</summary>
    internal void RequestAnvilClick(Guid module, LargeHouseCell cell, LargeAnvilAction action, ItemSlot held)
    {
        if (Api is not ICoreClientAPI) return;
        // If the current view is for the same module and has a non-negative revision, the action
        // is sent at once. Otherwise a fresh inspect is requested, and the click waits for the
        // reply.
        if (clientAnvil is { } view && view.Module == module && view.Revision >= 0)
        {
            SendAnvilAction(action);
            return;
        }
        RequestAnvil(module, cell, action, held);
    }

    /// <summary>Sends the cell's exact anvil command, choosing the matching action when only a selection was supplied.</summary>
    internal bool SendAnvilAction(LargeAnvilAction action, int x = 0, int y = 0, int z = 0, int recipe = 0)
    {
        // Returns false and sends nothing when no view exists or the view cannot build a command
        // for this action and its coordinates or recipe index.
        if (Api is not ICoreClientAPI client || clientAnvil is not { } view || !view.TryCommand(action, out LargeAnvilRequest request, x, y, z, recipe)) return false;
        // Only a Take arms this flag. An accepted reply then triggers the CollectReturn follow-up
        // in OnReceivedServerPacket.
        awaitingAnvilTakeReturn = action == LargeAnvilAction.Take;
        client.Network.SendEntityPacket(EntityId, LargeAnvilWire.Command, LargeAnvilWire.Encode(request));
        return true;
    }

    /// <summary>
    /// Rebuilds the recipe chooser from the applied snapshot. Any previous dialog is disposed
    /// first. No dialog is opened when there is no snapshot tree or no recipe choices.
    /// </summary>
    private void RefreshAnvilRecipes(ICoreClientAPI client)
    {
        anvilRecipeDialog?.Dispose();
        anvilRecipeDialog = null;
        if (clientAnvil?.Snapshot is not TreeAttribute snapshot) return;
        var dialogs = LargeAnvilRecipes.Choices(client, client.World.Player, snapshot);
        if (dialogs.Length == 0) return;
        var view = clientAnvil;
        long revision = view.Revision;
        // The view and revision are captured here. Each dialog callback checks them against the
        // current clientAnvil, so a dialog left over after a newer RequestAnvil or reply sends
        // nothing and reports itself stale.
        if (clientAnvil is not { } currentView || !ReferenceEquals(currentView, view) || currentView.Revision != revision) return;
        var dialog = new LargeAnvilRecipeDialog(client, dialogs, selected =>
        {
            if (clientAnvil is not { } activeView || !ReferenceEquals(activeView, view) || activeView.Revision != revision) return;
            SendAnvilAction(LargeAnvilAction.BeginDetail, 0, 0, 0, selected);
        }, () => LargeWorldCoordinates.Cell(clientAnvilCell, Pos), () => clientAnvil is { } activeView && ReferenceEquals(activeView, view) && activeView.Revision == revision);
        anvilRecipeDialog = dialog;
        // If the dialog fails to open, or throws while opening, it is disposed and the field
        // cleared; the exception is rethrown.
        try
        {
            if (!dialog.TryOpen())
            {
                dialog.Dispose();
                anvilRecipeDialog = null;
            }
        }
        catch
        {
            dialog.Dispose();
            anvilRecipeDialog = null;
            throw;
        }
    }

    /// <summary>Requests a cabin workplace, letting the server choose deterministically among unique endpoint candidates.</summary>
    internal void RequestWorkplace(Guid module)
    {
        // Acts as a toggle. A session that is still open is disposed and removed, and nothing more
        // is sent. A session that was already closed is discarded, and a new open request follows.
        if (Api is not ICoreClientAPI client || module == Guid.Empty || CabinIdentity == Guid.Empty) return;
        if (clientWorkplaces.TryGetValue(module, out ILargeInventoryClientSession? existing))
        {
            bool open = !existing.Closed;
            existing.Dispose();
            clientWorkplaces.Remove(module);
            if (open) return;
        }
        // Only one open request per module can be in flight. The new request id keys the reply
        // back to the module.
        if (pendingWorkplaceRequests.ContainsValue(module)) return;
        Guid request = Guid.NewGuid();
        pendingWorkplaceRequests.Add(request, module);
        client.Network.SendEntityPacket(EntityId, LargeWorkshopWire.Open, LargeWorkshopWire.EncodeOpen(new LargeWorkshopOpenRequest(CabinIdentity, module, request)));
    }

    /// <summary>
    /// Forwards a mouse interaction on this cabin to OnInteract. Index 410 and door indices always
    /// pass. Any other index needs a successful Picking.TryTarget that is not magnetic. The
    /// non-short-circuit | makes TryTarget run before magnetic is read, so a magnetic target still
    /// returns false.
    /// </summary>
    internal bool InteractMouse(EntitySelection selection)
    {
        if (Api is not ICoreClientAPI client || !ReferenceEquals(selection.Entity, this)) return false;
        bool magnetic;
        var player = client.World.Player.Entity;
        if (!(selection.SelectionBoxIndex == 410 || LargeHouseDoorGeometry.TryDoor(selection.SelectionBoxIndex, out _)) && (!Picking.TryTarget(selection.SelectionBoxIndex, out _, out _, out magnetic, AnvilVisual) | magnetic)) return false;
        player.EntitySelection = selection;
        // Reuse the native actionable; handle boxes and indices beyond stale raw sets are inert.
        OnInteract(player, client.World.Player.InventoryManager.ActiveHotbarSlot!, selection.HitPosition, EnumInteractMode.Interact);
        return true;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Owned by the elastic manager.")]
    public override void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data)
    {
        // While the cabin's interactions are locked, every client packet is dropped, including
        // those the base entity would handle.
        if (VirtualTransportInteractionLocks.IsLocked(this)) return;
        if (packetid == LargeCabinControlWire.Toggle)
        {
            HandleCabinControl(player, data);
            return;
        }
        if (packetid == LargeWorkplacePlacementWire.Place)
        {
            HandleWorkplacePlacement(player, data);
            return;
        }
        if (packetid == LargeWorkplacePickupWire.Take)
        {
            HandleWorkplacePickup(player, data);
            return;
        }
        if (packetid == LargeBellowsWire.Pump)
        {
            HandleBellowsPump(player, data);
            return;
        }
        if (packetid == LargeToolRackWire.Transfer)
        {
            HandleRackTool(player, data);
            return;
        }
        if (packetid == TorchHolderPacket)
        {
            HandleTorchHolder(player, data);
            return;
        }
        if (packetid == LargeChestLabelWire.Edit)
        {
            HandleChestLabel(player, data);
            return;
        }
        if (packetid == LargeTableWire.Transfer)
        {
            HandleTableItem(player, data);
            return;
        }
        if (packetid == LargeQuernWire.Grind)
        {
            HandleQuern(player, data);
            return;
        }
        if (packetid == LargeQuernWire.Stop)
        {
            StopQuern(player, data);
            return;
        }
        if (packetid == BedSleepPacket)
        {
            HandleBedSleep(player, data);
            return;
        }
        if (packetid == HouseSeatPacket)
        {
            HandleHouseSeat(player, data);
            return;
        }
        if (packetid == LargeSeatCushionWire.Change)
        {
            HandleSeatCushion(player, data);
            return;
        }
        if (packetid == LargeHouseDoorWire.Toggle)
        {
            HandleHouseDoor(player, data);
            return;
        }
        // All ids from IgnitionBegin to IgnitionCancel go to one handler, which receives the exact
        // packet id.
        if (packetid is >= IgnitionBegin and <= IgnitionCancel)
        {
            HandleIgnitionPacket(player, packetid, data);
            return;
        }
        // The forge uses the id range from Open to Command.
        if (packetid is >= LargeForgeWire.Open and <= LargeForgeWire.Command)
        {
            HandleForgePacket(player, packetid, data);
            return;
        }
        if (packetid == LargeAnvilWire.Command)
        {
            HandleAnvilPacket(player, data);
            return;
        }
        // Ids outside the workshop range fall through to the base entity. Only Open, Command and
        // Close are handled below.
        if (packetid is < LargeWorkshopWire.Open or > LargeWorkshopWire.Close)
        {
            base.OnReceivedClientPacket(player, packetid, data);
            return;
        }
        if (Api is not ICoreServerAPI api || house is null || player is null) return;
        switch (packetid)
        {
            case LargeWorkshopWire.Open:
                // A repeat of the same request from the same player object is ignored. Any other
                // open under the same key first closes the previous session, so a player holds at
                // most one viewer per module.
                if (!LargeWorkshopWire.TryOpen(data, out LargeWorkshopOpenRequest request) || request.Cabin != CabinIdentity) return;
                var key = (player.PlayerUID, request.Module);
                if (workshopViewers.TryGetValue(key, out WorkshopViewer existing))
                {
                    if (ReferenceEquals(existing.Player, player) && existing.Request == request.Request) return;
                    // Release stale acquisitions; never close its successor under that replacement key.
                    house.Sessions.Close(CabinIdentity, existing.Module, existing.Player, existing.Session);
                    workshopViewers.Remove(key);
                }
                // Pending workplace returns are delivered to the player before the session is
                // opened.
                DeliverWorkplaceReturns(player, request.Module);
                house.Sessions.TryOpen(CabinIdentity, request.Module, player, out LargeWorkshopOpenSnapshot? snapshot, out LargeWorkshopOpenStatus status);
                LargeHouseCell cell = default;
                // The reply carries the module's cell only when a snapshot was granted and the
                // placement exists; otherwise the cell stays at its default.
                if (snapshot is not null && house.Furnishings.TryGetPlacement(request.Module, out LargeHouseModulePlacement open)) cell = open.Cell;
                // The viewer is recorded only after the reply was sent. If sending throws, the
                // newly opened session is closed so that it is not left acquired.
                try
                {
                    api.Network.SendEntityPacket(player, EntityId, LargeWorkshopWire.Opened, LargeWorkshopWire.EncodeReply(new(request.Request, status, snapshot, cell)));
                    if (snapshot is not null) workshopViewers.Add(key, new(player, request.Request, request.Module, snapshot.Session));
                }
                catch
                {
                    if (snapshot is not null) house.Sessions.Close(CabinIdentity, request.Module, player, snapshot.Session);
                    throw;
                }

                break;
            // A command counts only if the session accepts it and a viewer exists. Returns are
            // then delivered before a fresh inventory and progress update is sent.
            case LargeWorkshopWire.Command:
                if (!LargeWorkshopWire.TryCommand(data, out LargeWorkshopClientCommand command) || command.Address.Cabin != CabinIdentity) return;
                if (house.Sessions.TryHandle(CabinIdentity, command.Address.Module, player, command.Address.Session, command.Sequence, command.PacketId, command.Data) &&
                    workshopViewers.TryGetValue((player.PlayerUID, command.Address.Module), out WorkshopViewer commandViewer))
                {
                    // Successful common commands may withdraw, split, or refund; deliver only the post-mutation snapshot.
                    DeliverWorkplaceReturns(player, command.Address.Module);
                    SendWorkshopUpdates(api, commandViewer);
                }

                break;
            case LargeWorkshopWire.Close:
                if (!LargeWorkshopWire.TryClose(data, out LargeWorkshopClientAddress address) || address.Cabin != CabinIdentity) return;
                house.Sessions.Close(CabinIdentity, address.Module, player, address.Session);
                // The viewer is removed only when it belongs to the same player object and
                // session. A newer session under the same key survives a late close.
                if (workshopViewers.TryGetValue((player.PlayerUID, address.Module), out WorkshopViewer current) && ReferenceEquals(current.Player, player) && current.Session == address.Session) workshopViewers.Remove((player.PlayerUID, address.Module));
                break;
        }
    }

    /// <summary>
    /// Returns false, delivering nothing, when the house is missing, the player lacks access, or
    /// the workplace does not load. Otherwise it returns the result of DeliverReturns.
    /// </summary>
    private bool DeliverWorkplaceReturns(IServerPlayer player, Guid module)
    {
        if (house is null || !CanInteractWithWorkplace(player, module) || !house.Workplaces.TryLoad(module, out _)) return false;
        return house.Workplaces.DeliverReturns(module, player);
    }

    private void SyncWorkshopViews()
    {
        // Throttles syncing to at most once every 250 ms of world time, and only while some viewer
        // exists.
        if (house is null || workshopViewers.Count == 0 || Api is not ICoreServerAPI api || api.World.ElapsedMilliseconds < nextWorkshopSync) return;
        nextWorkshopSync = api.World.ElapsedMilliseconds + 250;
        // Iterates over a copy, because invalid viewers are removed from the dictionary inside the
        // loop.
        foreach (WorkshopViewer viewer in workshopViewers.Values.ToArray())
        {
            // A viewer is dropped when its player object is no longer the online one (for example
            // after reconnecting), when access is lost, or when the session is no longer open. A
            // close packet is sent only to a player who is still the same object.
            if (api.World.PlayerByUid(viewer.Player.PlayerUID) != viewer.Player || !CanInteractWithWorkplace(viewer.Player, viewer.Module) || !house.Sessions.IsOpen(viewer.Module, viewer.Player, viewer.Session))
            {
                house.Sessions.Close(CabinIdentity, viewer.Module, viewer.Player, viewer.Session);
                workshopViewers.Remove((viewer.Player.PlayerUID, viewer.Module));
                if (api.World.PlayerByUid(viewer.Player.PlayerUID) == viewer.Player) api.Network.SendEntityPacket(viewer.Player, EntityId, LargeWorkshopWire.Close, LargeWorkshopWire.EncodeClose(new(CabinIdentity, viewer.Module, viewer.Session)));
                continue;
            }
            SendWorkshopUpdates(api, viewer);
        }
    }

    private void SendWorkshopUpdates(ICoreServerAPI api, WorkshopViewer viewer)
    {
        if (house is null) return;
        // viewer.Items and viewer.Progress hold the last revision sent to this viewer. They are
        // passed to the reads and updated only after a packet was actually sent.
        if (house.Sessions.TryReadInventory(CabinIdentity, viewer.Module, viewer.Player, viewer.Session, viewer.Items, out LargeWorkshopInventorySnapshot items))
        {
            api.Network.SendEntityPacket(viewer.Player, EntityId, LargeWorkshopWire.Inventory, LargeWorkshopWire.EncodeInventory(items));
            viewer.Items = items.Revision;
        }
        if (house.Sessions.TryReadDialogValues(CabinIdentity, viewer.Module, viewer.Player, viewer.Session, viewer.Progress, out long revision, out TreeAttribute progress))
        {
            api.Network.SendEntityPacket(viewer.Player, EntityId, LargeWorkshopWire.Progress, LargeWorkshopWire.EncodeProgress(new(new(CabinIdentity, viewer.Module, viewer.Session), revision, progress)));
            viewer.Progress = revision;
        }
    }

    private void CloseWorkshopViews()
    {
        // Closes every tracked session and then clears the map.
        foreach (WorkshopViewer viewer in workshopViewers.Values) house?.Sessions.Close(CabinIdentity, viewer.Module, viewer.Player, viewer.Session);
        workshopViewers.Clear();
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Owned by the elastic manager.")]
    public override void OnReceivedServerPacket(int packetid, byte[] data)
    {
        if (packetid == LargeBellowsWire.Pump)
        {
            ReadBellowsStroke(data);
            return;
        }
        if (packetid == LargeForgeWire.State)
        {
            ReadForgeState(data);
            return;
        }
        if (packetid == LargeAnvilWire.State)
        {
            // A reply is used only when a view exists and Apply accepts the reply. Pending hammer
            // modes and the pending click are then taken and cleared, so each is used at most
            // once. The order is hammer modes, then the pending click, then the Take follow-up,
            // then a recipe refresh.
            if (Api is not ICoreClientAPI clientAnvilApi || !LargeAnvilWire.TryReply(data, out LargeAnvilReply reply) || clientAnvil?.Apply(reply) != true) return;
            var clicked = pendingAnvilClick;
            pendingAnvilClick = null;
            var hammerModes = pendingHammerModes;
            pendingHammerModes = null;
            // Preserve the original legal workplace hit until its own status, including an exhausted material, is consumed.
            if (hammerModes?.Valid(clientAnvilApi.World.Player.InventoryManager.ActiveHotbarSlot!, clientAnvilApi.World.ElapsedMilliseconds) == true)
            {
                ShowAnvilHammerModes(clientAnvilApi, clientAnvilApi.World.Player.InventoryManager.ActiveHotbarSlot!);
                return;
            }
            if (clicked is not null && clicked.Valid(clientAnvilApi.World.Player.InventoryManager.ActiveHotbarSlot!, clientAnvilApi.World.ElapsedMilliseconds))
            {
                // Continue the exact legal workplace click only when its native stack identity still matches.
                SendAnvilAction(pendingAnvilAction);
                return;
            }
            // A completed legal collection requests its authoritative prior-session follow-up in the same input frame.
            if (awaitingAnvilTakeReturn && reply.Accepted)
            {
                awaitingAnvilTakeReturn = false;
                SendAnvilAction(LargeAnvilAction.CollectReturn);
                return;
            }
            RefreshAnvilRecipes(clientAnvilApi);
            return;
        }
        // On the client, handles Close plus the ids from Opened to Progress; all other ids go to
        // the base entity.
        if (packetid is LargeWorkshopWire.Close or >= LargeWorkshopWire.Opened and <= LargeWorkshopWire.Progress)
        {
            ICoreAPI api = Api!;
            if (api is not ICoreClientAPI client) return;
            if (packetid == LargeWorkshopWire.Close)
            {
                // A close from the server disposes the local session only when its full address
                // (cabin, module and session) matches.
                if (LargeWorkshopWire.TryClose(data, out LargeWorkshopClientAddress closeAddress) && clientWorkplaces.TryGetValue(closeAddress.Module, out ILargeInventoryClientSession? closed) && closed.Address == closeAddress)
                {
                    closed.Dispose();
                    clientWorkplaces.Remove(closeAddress.Module);
                }
                return;
            }
            if (packetid == LargeWorkshopWire.Inventory)
            {
                if (LargeWorkshopWire.TryInventory(data, out LargeWorkshopInventorySnapshot inventory) && clientWorkplaces.TryGetValue(inventory.Address.Module, out ILargeInventoryClientSession? open)) open.ApplyInventory(inventory);
                return;
            }
            if (packetid == LargeWorkshopWire.Progress)
            {
                if (LargeWorkshopWire.TryProgress(data, out LargeWorkshopProgress progress) && clientWorkplaces.TryGetValue(progress.Address.Module, out ILargeInventoryClientSession? open)) open.ApplyProgress(progress.Address, progress.Revision, progress.Values);
                return;
            }
            if (!LargeWorkshopWire.TryReply(data, out LargeWorkshopOpenReply reply)) return;
            // A reply with no pending request has no owner here. If it grants a session for this
            // cabin that no matching open local session holds, a close is sent to release it.
            if (!pendingWorkplaceRequests.Remove(reply.Request, out Guid module))
            {
                // Timed-out success has no UI owner; deterministic closure releases its offered acquisition.
                if (reply.Snapshot is { } stale && stale.Cabin == CabinIdentity && (!clientWorkplaces.TryGetValue(stale.Module, out ILargeInventoryClientSession? session) || session.Closed || session.Address != new LargeWorkshopClientAddress(stale.Cabin, stale.Module, stale.Session))) SendClose(new(stale.Cabin, stale.Module, stale.Session));
                return;
            }
            LastWorkplaceOpenStatus = reply.Status;
            if (reply.Snapshot is not { } opened || opened.Cabin != CabinIdentity) return;
            // A snapshot for a different module than the one requested is closed at once.
            if (opened.Module != module)
            {
                SendClose(new(opened.Cabin, opened.Module, opened.Session));
                return;
            }
            // A replacement is active; a full reply after a lifecycle requests the idempotent redundant close.
            if (clientWorkplaces.Remove(opened.Module, out ILargeInventoryClientSession? replaced)) replaced.Dispose();
            // Only containers, firepits, querns and cable extruders have client sessions; any
            // other kind is closed.
            if (opened.Kind is not (LargeHouseModuleKind.Container or LargeHouseModuleKind.Firepit or LargeHouseModuleKind.Quern or LargeHouseModuleKind.CableExtruder))
            {
                // One unsupported body must release its reply, member, and destination acquisition.
                SendClose(new(opened.Cabin, opened.Module, opened.Session));
                return;
            }
            LargeHouseCell cell = reply.Cell;
            // Querns and cable extruders share the quern session. Every session receives a
            // player-inventory count lookup, a command sender, a close sender, the cell's world
            // position, and a check that holds while client and server positions differ by less
            // than 0.25.
            ILargeInventoryClientSession view = opened.Kind is LargeHouseModuleKind.Quern or LargeHouseModuleKind.CableExtruder ? new LargeQuernClientSession(client, opened, key => (client.World.Player.InventoryManager.GetInventory(key) as InventoryBasePlayer)?.Count, send => SendWorkshop(send), SendClose, () => LargeWorldCoordinates.Cell(cell, Pos), () => client.World.Player.Entity.Pos.DistanceTo(client.World.Player.Entity.ServerPos) < .25)
                    : opened.Kind == LargeHouseModuleKind.Container ? new LargeContainerClientSession(client, opened, key => (client.World.Player.InventoryManager.GetInventory(key) as InventoryBasePlayer)?.Count, send => SendWorkshop(send), SendClose, () => LargeWorldCoordinates.Cell(cell, Pos), () => client.World.Player.Entity.Pos.DistanceTo(client.World.Player.Entity.ServerPos) < .25)
                    : new LargeFirepitClientSession(client, opened, Lang.Get("block-firepit-cold"), key => (client.World.Player.InventoryManager.GetInventory(key) as InventoryBasePlayer)?.Count, send => SendWorkshop(send), SendClose, () => LargeWorldCoordinates.Cell(cell, Pos), () => client.World.Player.Entity.Pos.DistanceTo(client.World.Player.Entity.ServerPos) < .25);
            clientWorkplaces.Add(opened.Module, view);
            // A session that fails to open is disposed and removed, so the module can be requested
            // again.
            if (!view.TryOpen())
            {
                view.Dispose();
                clientWorkplaces.Remove(opened.Module);
            }

            return;
        }

        base.OnReceivedServerPacket(packetid, data);
    }

    /// <summary>
    /// Client only; on the server this does nothing.
    /// </summary>
    private void SendWorkshop(LargeWorkshopClientCommand command)
    {
        if (Api is ICoreClientAPI client) client.Network.SendEntityPacket(EntityId, LargeWorkshopWire.Command, LargeWorkshopWire.EncodeCommand(command));
    }

    /// <summary>
    /// Client only; used by sessions and by stale or unsupported replies to release a server
    /// session.
    /// </summary>
    private void SendClose(LargeWorkshopClientAddress address)
    {
        if (Api is ICoreClientAPI client) client.Network.SendEntityPacket(EntityId, LargeWorkshopWire.Close, LargeWorkshopWire.EncodeClose(address));
    }
}
