/*
 * Runs a large gondola cabin's beds, bellows, captain lever, house doors and chest labels, and
 * keeps cached views of the anvil visual, the bed seats and the collision boxes. Client methods
 * send entity packets that carry the cabin identity, a module or door, and a revision number. The
 * matching server handlers check identity, revision, reach and land claims again before they
 * change anything. Most caches are keyed on the reference of the current layout list, so a new
 * list instance forces a rebuild. Bed rest lives in `sleeping`: `TrySleepInBed` fills it,
 * `AdvanceBedRest` drives it each tick and `StopBedRest` tears it all down.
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
using Vintagestory.GameContent;

namespace GondolaCableCar;

public sealed partial class EntityLargeGondolaCabin : Entity
{
    /// <summary>
    /// Cached client view of the selected anvil. It is rebuilt only when the anvil object, the
    /// layout list reference or the anvil revision changes, and -1 stands for "no anvil". It yields
    /// null when there is no snapshot tree or no layout module has the anvil's id.
    /// </summary>
    internal LargeAnvilVisual AnvilVisual
    {
        get
        {
            var current = clientAnvil; var layout = PublicHouseLayout;
            // Reference equality is used on purpose: a fresh layout list forces a rebuild even
            // when its contents are the same.
            if (ReferenceEquals(current, visualAnvilView) && ReferenceEquals(layout, visualAnvilLayout)
                && (current?.Revision ?? -1L) == visualAnvilRevision)
            {
                return visualAnvil;
            }

            // The keys are stored before the read, so a null result is cached too, and later calls
            // with unchanged inputs return null without scanning again.
            visualAnvilLayout = layout; visualAnvilView = current;
            visualAnvilRevision = current?.Revision ?? -1L; visualAnvil = null;
            if (current?.Snapshot is not TreeAttribute modules)
            {
                return null;
            }

            // The first module whose id matches the anvil's module is used.
            foreach (var module in layout)
            {
                if (module.Id == current.Module)
                {
                    visualAnvil = LargeAnvilVisual.Read(Api, module, modules);
                    break;
                }
            }

            return visualAnvil;
        }
    }
    /// <summary>
    /// Client-side, at most once every 250 ms of world time. It asks for an anvil only when the
    /// player aims at this cabin, is not sneaking, holds a hammer, picking resolves a module, and
    /// that module is an anvil that is not already the loaded one.
    /// </summary>
    void InspectSelectedAnvil()
    {
        if (Api is not ICoreClientAPI clientApi || clientApi.World.ElapsedMilliseconds < nextAnvilInspect)
        {
            return;
        }

        // The deadline is set before the checks, so failed attempts are throttled too. Example:
        // elapsed 10000 gives the next try at 10250.
        nextAnvilInspect = clientApi.World.ElapsedMilliseconds + 250L;
        var player = clientApi.World.Player;
        var selection = player.Entity.EntitySelection;
        if (selection?.Entity != this || player.Entity.Controls.ShiftKey
            || player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is not ItemHammer
            || !Picking.TryTarget(selection.SelectionBoxIndex, out var module, out var cell, out _, AnvilVisual))
        {
            return;
        }
        // The kind check matters because the pick can land on any module. The `clientAnvil` check
        // avoids requesting the anvil that is already shown.
        foreach (var candidate in PublicHouseLayout)
        {
            if (candidate.Id == module && candidate.Kind == LargeHouseModuleKind.Anvil
                && (clientAnvil == null || clientAnvil.Module != module))
            {
                RequestAnvil(module, cell, null);
                return;
            }
        }
    }
    /// <summary>
    /// Uses the server's house placements when a house exists, and otherwise the published layout
    /// that the client sees.
    /// </summary>
    internal bool IsCurrentBed(Guid id)
        => (house?.Furnishings.Placements ?? PublicHouseLayout).Any(
            m => m.Id == id && m.Kind == LargeHouseModuleKind.Bed);
    /// <summary>
    /// Bed seats are built lazily and kept in `bedSeats`. Cache entries for ids that are no longer
    /// beds are pruned whenever the layout reference changes.
    /// </summary>
    internal LargeBedSeat GetBedSeat(Guid id)
    {
        var layout = house?.Furnishings.Placements ?? PublicHouseLayout;
        if (!ReferenceEquals(layout, bedSeatLayout))
        {
            var ids = new HashSet<Guid>(layout.Where(m => m.Kind == LargeHouseModuleKind.Bed).Select(m => m.Id));
            // The keys are copied with ToArray because removing entries while enumerating the
            // dictionary's keys would throw.
            foreach (var stale in bedSeats.Keys.Where(key => !ids.Contains(key)).ToArray())
            {
                bedSeats.Remove(stale);
            }
            bedSeatLayout = layout;
        }
        // Ids that are not beds in the current layout return null without touching the cache.
        if (!layout.Any(m => m.Id == id && m.Kind == LargeHouseModuleKind.Bed))
        {
            return null;
        }
        if (bedSeats.TryGetValue(id, out var seat))
        {
            return seat;
        }
        foreach (var module in layout)
        {
            // A seat is built only when the module names a block code, that code resolves to a
            // BlockBed, and the bed parts give a head. Otherwise the method returns null and
            // caches nothing.
            if (module.Id == id && module.Kind == LargeHouseModuleKind.Bed && module.BlockCode != null
                && Api.World.GetBlock(new AssetLocation(module.BlockCode)) is BlockBed block
                && LargeBedFurniture.TryParts(Api, block, out var head, out _))
            {
                var built = new LargeBedSeat(this, module, head);
                bedSeats.Add(id, built);
                return built;
            }
        }
        return null;
    }
    /// <summary>
    /// The published layout revision is sent so the server can reject the request if the furniture
    /// has changed since the player clicked. Nothing is sent when no revision has been published
    /// yet (-1).
    /// </summary>
    internal void RequestBedSleep(Guid module)
    {
        if (Api is not ICoreClientAPI client || CabinIdentity == Guid.Empty || !IsCurrentBed(module))
        {
            return;
        }
        var revision = WatchedAttributes.GetTreeAttribute(PublicLayoutKey)?.GetLong("revision", -1L) ?? -1L;
        if (revision >= 0L)
        {
            client.Network.SendEntityPacket(EntityId, BedSleepPacket,
                LargeWorkplacePickupWire.Encode(new LargeWorkplacePickupRequest(CabinIdentity, module, revision)));
        }
    }
    /// <summary>
    /// A request whose revision differs from the server's furnishing revision is dropped, so a
    /// stale click after a rearrangement does nothing.
    /// </summary>
    void HandleBedSleep(IServerPlayer player, byte[] data)
    {
        if (!LargeWorkplacePickupWire.TryRead(data, out var request)
            || request.Cabin != CabinIdentity || house?.Furnishings.Revision != request.LayoutRevision)
        {
            return;
        }
        TrySleepInBed(player, request.Module);
    }
    /// <summary>
    /// Refuses when the player is already mounted, the bed is occupied, tiredness is 8 or less, or
    /// the world config "temporalStormSleeping" is "0" while a storm has positive strength. On
    /// success, `HouseUse.TrySleep` takes a lease, conditioned on the seat having no passenger, and
    /// returns the movement used later to release it.
    /// </summary>
    internal bool TrySleepInBed(IServerPlayer player, Guid module)
    {
        if (Api is not ICoreServerAPI || house == null || !CanInteractWithWorkplace(player, module)
            || player.Entity.MountedOn != null || sleeping.ContainsKey(module)
            || player.Entity.GetBehavior("tiredness") is not EntityBehaviorTiredness tiredness || tiredness.Tiredness <= 8f
            || (Api.World.Config.GetString("temporalStormSleeping", "0") == "0"
                && (Api.ModLoader.GetModSystem<SystemTemporalStability>(true)?.StormStrength ?? 0f) > 0f)
            || GetBedSeat(module) is not { } seat || !HouseUse.TrySleep(module, player.PlayerUID,
                () => seat.Passenger == null, out var movement))
        {
            return false;
        }
        // Every exit that is not accepted rolls back in `finally`: the session is disposed, the
        // lease released, and the player unmounted only if riding this seat or nothing, so another
        // mount stays untouched.
        LargeBedRestSession session = null;
        bool accepted = false;
        try
        {
            if (!player.Entity.TryMount(seat)
                || !LargeBedRestSession.TryBeginReserved(Api, CabinIdentity, module, seat.Block,
                    player.Entity, player.PlayerUID, seat, HouseUse, movement, out session))
            {
                return false;
            }

            // The rest is recorded only after both the mount and the reserved session succeed, and
            // `accepted` stops the rollback.
            sleeping.Add(module, new BedRest(player, seat, session));
            accepted = true;
            return true;
        }
        finally
        {
            if (!accepted)
            {
                session?.Dispose();
                HouseUse.ReleaseLease(module, player.PlayerUID, movement);
                if (player.Entity.MountedOn == null || ReferenceEquals(player.Entity.MountedOn, seat))
                {
                    player.Entity.TryUnmount();
                }
            }
        }
    }
    /// <summary>
    /// Ends the session only when the recorded sleeper is this passenger, so another entity leaving
    /// cannot end someone else's rest. It does not unmount; callers do that.
    /// </summary>
    internal void EndBedRest(Guid module, EntityAgent passenger)
    {
        if (sleeping.TryGetValue(module, out var rest)
            && ReferenceEquals(rest.Player.Entity, passenger))
        {
            sleeping.Remove(module);
            rest.Session.Dispose();
        }
    }
    /// <summary>
    /// A rest ends when the UID now maps to a different player object, the player is dead, or the
    /// session reports it cannot go on.
    /// </summary>
    void AdvanceBedRest(float seconds)
    {
        if (sleeping.Count == 0)
        {
            return;
        }
        // Iterates over a copy because EndBedRest removes entries from `sleeping`.
        foreach (var entry in sleeping.ToArray())
        {
            var rest = entry.Value;
            if (!ReferenceEquals(Api.World.PlayerByUid(rest.Player.PlayerUID), rest.Player)
                || !rest.Player.Entity.Alive || !rest.Session.Advance(seconds))
            {
                EndBedRest(entry.Key, rest.Player.Entity);
                if (ReferenceEquals(rest.Player.Entity.MountedOn, rest.Seat))
                {
                    rest.Player.Entity.TryUnmount();
                }
            }
        }
    }
    /// <summary>
    /// Ends every rest and unmounts sleepers still on their seat. It then empties both caches and
    /// resets the layout key, so seats are rebuilt on the next lookup, and confirms the stop to
    /// `HouseUse`.
    /// </summary>
    void StopBedRest()
    {
        foreach (var entry in sleeping.ToArray())
        {
            var rest = entry.Value;
            EndBedRest(entry.Key, rest.Player.Entity);
            if (ReferenceEquals(rest.Player.Entity.MountedOn, rest.Seat))
            {
                rest.Player.Entity.TryUnmount();
            }
        }
        sleeping.Clear();
        bedSeats.Clear();
        bedSeatLayout = null;
        HouseUse.ConfirmStopped();
    }
    /// <summary>
    /// Reuses the pickup wire format, with the published layout revision in its revision field.
    /// </summary>
    internal void RequestBellows(Guid module)
    {
        if (Api is not ICoreClientAPI client || module == Guid.Empty || CabinIdentity == Guid.Empty)
        {
            return;
        }
        var revision = WatchedAttributes.GetTreeAttribute(PublicLayoutKey)?.GetLong("revision", -1L) ?? -1L;
        if (revision < 0L)
        {
            return;
        }
        client.Network.SendEntityPacket(EntityId, LargeBellowsWire.Pump,
            LargeWorkplacePickupWire.Encode(new LargeWorkplacePickupRequest(CabinIdentity, module, revision)));
    }
    /// <summary>
    /// Sneaking players are ignored. `TryPump` gets the client's layout revision to check against.
    /// </summary>
    void HandleBellowsPump(IServerPlayer player, byte[] data)
    {
        if (Api is not ICoreServerAPI || house == null || player?.Entity == null
            || player.Entity.Controls.ShiftKey
            || !LargeWorkplacePickupWire.TryRead(data, out var request)
            || request.Cabin != CabinIdentity || !CanInteractWithWorkplace(player, request.Module))
        {
            return;
        }
        house.Bellows.TryPump(request.Module, request.LayoutRevision);
    }
    /// <summary>
    /// The geometry is rebuilt only when the layout reference changes. The boxes are requested on
    /// every call because they depend on the door states. When no geometry is available, the
    /// default house collision is used.
    /// </summary>
    internal IReadOnlyList<Cuboidd> HouseCollisionBoxes
    {
        get
        {
            var layout = house?.Furnishings.Placements ?? PublicHouseLayout;
            if (!ReferenceEquals(layout, collisionLayout))
            {
                collisionLayout = layout;
                LargeCabinCollisionGeometry.TryBuild(layout, Api, out houseGeometry);
            }
            return houseGeometry?.Boxes(HouseDoors) ?? LargeHouseCollision.Boxes(HouseDoors);
        }
    }
    /// <summary>
    /// Each watched attribute is written only when its value differs, so unchanged values are not
    /// rewritten.
    /// </summary>
    internal void PublishRouteControl(LargeSingleRouteRecord route)
    {
        if (!LargeSingleTransportIdentity.Matches(this, route))
        {
            return;
        }
        // Example: a suspension datum of 30 gives a grip extension of 19.25.
        var grip = route.SuspensionDatum - 10.75;
        if (WatchedAttributes.GetDouble("largeGripExtension", -1d) != grip)
        {
            WatchedAttributes.SetDouble("largeGripExtension", grip);
        }
        var direction = LargeSingleDrive.ControlDirection(route);
        if (WatchedAttributes.GetInt(RouteDirectionKey, 0) != direction)
        {
            WatchedAttributes.SetInt(RouteDirectionKey, direction);
        }
        if (WatchedAttributes.GetLong(RouteControlRevisionKey, 0L) != route.ControlRevision)
        {
            WatchedAttributes.SetLong(RouteControlRevisionKey, route.ControlRevision);
        }
        // A cabin with any direction other than neutral, or a positive speed, counts as moving and
        // reserves a start. Otherwise the stop is confirmed.
        if (route.Cabin.Direction != GondolaGearDirection.Neutral || route.Cabin.Speed > 0d)
        {
            HouseUse.TryReserveStart();
        }
        else
        {
            HouseUse.ConfirmStopped();
        }
    }
    /// <summary>
    /// Sends the last control revision this client saw, so the server can turn down a toggle based
    /// on old state.
    /// </summary>
    internal void RequestCabinControl()
    {
        if (Api is ICoreClientAPI client && CabinIdentity != Guid.Empty)
        {
            client.Network.SendEntityPacket(EntityId, LargeCabinControlWire.Toggle,
                LargeCabinControlWire.Encode(new LargeCabinControlRequest(
                    CabinIdentity, WatchedAttributes.GetLong(RouteControlRevisionKey, 0L))));
        }
    }
    internal void HandleCabinControl(IServerPlayer player, byte[] data)
    {
        if (!(Api is ICoreServerAPI api) || house == null
            || VirtualTransportInteractionLocks.IsLocked(this)
            || !LargeCabinControlWire.TryRead(data, out var request)
            || request.Cabin != CabinIdentity
            || player?.Entity is not { } actor || !actor.Alive || actor.Controls.ShiftKey
            || actor.Pos.Dimension != Pos.Dimension)
        {
            return;
        }
        var picking = player.WorldData.PickingRange;
        if (!double.IsFinite(picking) || picking <= 0d)
        {
            return;
        }
        var local = LargeCabinControlGeometry.Centre;
        var target = LargeHousePicking.ToWorld(local, Pos.XYZ, Pos.Yaw);
        var eye = actor.Pos.XYZ.Add(actor.LocalEyePos);
        // The reach is the picking range plus 0.25, compared squared. Example: a range of 5 allows
        // a squared distance up to 27.5625.
        if (eye.SquareDistanceTo(target) > (picking + 0.25) * (picking + 0.25))
        {
            return;
        }
        var relativeEye = LargeHousePicking.ToLocal(eye, Pos.XYZ, Pos.Yaw);
        // The ray runs from the eye to the lever centre in cabin-local space. The first box hit
        // must have index 410, so any nearer box blocks the lever.
        if (!Picking.TryPick(relativeEye, local - relativeEye, false, HouseDoors, out var pick)
            || pick.Index != 410)
        {
            return;
        }
        var controlBlock = LargeWorldCoordinates.Block(target, Pos.Dimension);
        var capabilityBlock = Pos.AsBlockPos;
        // Use access is needed both at the lever's block and at the cabin's own block.
        if (!api.World.Claims.TryAccess(player, controlBlock, EnumBlockAccessFlags.Use)
            || !api.World.Claims.TryAccess(player, capabilityBlock, EnumBlockAccessFlags.Use)
            || GondolaCableCarModSystem.For(api)?.LargeWorld is not { } world)
        {
            return;
        }
        try
        {
            // When refused, the stored route is published again, so watchers return to the
            // authoritative state before the reason is shown.
            if (!world.TryCabinControl(this, request.Revision, out var reason))
            {
                if (world.Store?.FindCabin(CabinIdentity) is { } current)
                {
                    PublishRouteControl(current);
                }
                player.SendIngameError("large-control", reason);
                return;
            }
            // The detent sound plays only after a change is accepted.
            api.World.PlaySoundAt(new AssetLocation(
                    "gondolacablecar", "sounds/gondola/lever-detent_1"),
                target.X, target.Y, target.Z, null, false, 16f, 0.45f);
        }
        catch (Exception exception)
        {
            // Exceptions are logged and reported to the player instead of propagating out of the
            // packet handler.
            api.Logger.Error(
                "[GondolaCableCar] Huge captain control retained its previous route command: {0}", exception);
            player.SendIngameError("large-control",
                "The Huge control change was not completed. See the server log.");
        }
    }
    internal void RequestHouseDoor(LargeHouseDoor door)
    {
        // Door values above 10 are never sent.
        if (Api is ICoreClientAPI client && CabinIdentity != Guid.Empty && (byte)door <= 10)
        {
            client.Network.SendEntityPacket(EntityId, LargeHouseDoorWire.Toggle,
                LargeHouseDoorWire.Encode(new LargeHouseDoorRequest(
                    CabinIdentity, door, WatchedAttributes.GetLong("largeDoorRevision", 0L))));
        }
    }
    /// <summary>
    /// Toggles a door only when the request's door revision equals the current one. The match is
    /// checked again after picking and claims, right before the write.
    /// </summary>
    internal void HandleHouseDoor(IServerPlayer player, byte[] bytes)
    {
        if (!(Api is ICoreServerAPI api) || house == null
            || !LargeHouseDoorWire.TryRead(bytes, out var request)
            || request.Cabin != CabinIdentity
            || request.Revision != WatchedAttributes.GetLong("largeDoorRevision", 0L)
            || player?.Entity is not { } actor || !actor.Alive
            || actor.Pos.Dimension != Pos.Dimension)
        {
            return;
        }
        var picking = player.WorldData.PickingRange;
        if (!double.IsFinite(picking) || picking <= 0d)
        {
            return;
        }
        var eye = actor.Pos.XYZ.Add(actor.LocalEyePos);
        var relativeEye = LargeHousePicking.ToLocal(eye, Pos.XYZ, Pos.Yaw);
        Vec3d contact = null;
        // The first handle whose centre is within reach, and whose pick ray hits that door's own
        // index first, becomes the contact point.
        foreach (var handle in LargeHouseDoorGeometry.Handles(request.Door, HouseDoors))
        {
            // The centre is the midpoint of each axis. Example: X1 = 0 and X2 = 0.2 give 0.1.
            var local = new Vec3d((handle.X1 + handle.X2) / 2d,
                (handle.Y1 + handle.Y2) / 2d, (handle.Z1 + handle.Z2) / 2d);
            var world = LargeHousePicking.ToWorld(local, Pos.XYZ, Pos.Yaw);
            if (eye.SquareDistanceTo(world) <= (picking + 0.25) * (picking + 0.25)
                && Picking.TryPick(relativeEye, local - relativeEye, false,
                    HouseDoors, out var pick)
                && pick.Index == LargeHouseDoorGeometry.Index(request.Door))
            {
                contact = world;
                break;
            }
        }
        if (contact == null)
        {
            return;
        }
        var contactBlock = LargeWorldCoordinates.Block(contact, Pos.Dimension);
        var capabilityBlock = Pos.AsBlockPos;
        if (!api.World.Claims.TryAccess(player, contactBlock, EnumBlockAccessFlags.Use)
            || !api.World.Claims.TryAccess(player, capabilityBlock, EnumBlockAccessFlags.Use)
            || request.Revision != WatchedAttributes.GetLong("largeDoorRevision", 0L))
        {
            return;
        }
        // Flips the stored door state and raises the revision by one, for example 4 to 5. Any
        // later request that still carries 4 is then dropped.
        var key = DoorKeys[(byte)request.Door];
        var opened = !WatchedAttributes.GetBool(key, false);
        WatchedAttributes.SetBool(key, opened);
        WatchedAttributes.SetLong("largeDoorRevision", request.Revision + 1L);
        // Both paths are marked dirty so the door state and its revision are synced together.
        WatchedAttributes.MarkPathDirty(key);
        WatchedAttributes.MarkPathDirty("largeDoorRevision");
        var sound = new AssetLocation("game", "sounds/block/door");
        api.World.PlaySoundAt(sound, this, null, false, 24f, 0.58f);
    }
    /// <summary>
    /// Only one label dialog is kept. Opening a new one disposes the old one.
    /// </summary>
    void RequestChestLabel(LargeHouseModulePlacement module)
    {
        if (!(Api is ICoreClientAPI client) || CabinIdentity == Guid.Empty)
        {
            return;
        }
        chestLabelDialog?.Dispose();
        var dialog = new GuiDialogTextInput(Lang.Get("Edit Label text"), module.LabelText ?? "",
            client, new TextAreaConfig { MaxWidth = 200, MaxHeight = 96, FontSize = module.LabelFont });
        chestLabelDialog = dialog;
        dialog.OnSave = text =>
        {
            // The text, font size and label revision are checked on the client before anything is
            // sent. The label revision goes along for a server-side match.
            if (LargeLabeledChest.Valid(text, dialog.FontSize, module.LabelRevision))
            {
                client.Network.SendEntityPacket(EntityId, LargeChestLabelWire.Edit,
                    LargeChestLabelWire.Encode(new LargeChestLabelCommand(
                        CabinIdentity, module.Id, module.LabelRevision, text, dialog.FontSize)));
            }
        };
        try
        {
            // A dialog that fails to open, or throws while opening, is disposed and cleared. The
            // exception is then rethrown.
            if (!dialog.TryOpen())
            {
                dialog.Dispose();
                chestLabelDialog = null;
            }
        }
        catch
        {
            dialog.Dispose();
            chestLabelDialog = null;
            throw;
        }
    }
    void HandleChestLabel(IServerPlayer player, byte[] bytes)
    {
        // `editingChestLabel` stops re-entry while a transfer is running. BuildOrBreak access is
        // needed at the chest's workplace block and at the cabin block.
        if (editingChestLabel || !(Api is ICoreServerAPI api) || house == null
            || !LargeChestLabelWire.TryRead(bytes, out var request)
            || request.Cabin != CabinIdentity || !CanInteractWithWorkplace(player, request.Module)
            || !house.Furnishings.TryGetPlacement(request.Module, out var module)
            || !api.World.Claims.TryAccess(player,
                LargeWorldCoordinates.Block(WorkplacePosition(module.Cell, module.Upper, module.Level), Pos.Dimension),
                EnumBlockAccessFlags.BuildOrBreak)
            || !api.World.Claims.TryAccess(player, Pos.AsBlockPos, EnumBlockAccessFlags.BuildOrBreak))
        {
            return;
        }
        editingChestLabel = true;
        bool placementChanged = false;
        try
        {
            if (house.Workplaces.TryLoad(request.Module, out var workplace, false)
                && workplace.Owner.Native is LargeNativeContainer container)
            {
                // The transfer gets a callback that checks interaction again, so access can be
                // re-checked during the edit.
                LargeLabeledChest.TryTransfer(api, house.Furnishings, container, request, player.InventoryManager.ActiveHotbarSlot,
                    () => CanInteractWithWorkplace(player, request.Module), out placementChanged);
            }
        }
        catch (Exception exception)
        {
            // Only the first failure on this cabin instance is logged. Later ones are silent.
            if (!warnedChestLabel)
            {
                api.Logger.Warning("[GondolaCableCar] Native mobile chest label rejected for cabin {0}: {1}",
                    EntityId, exception);
            }
            warnedChestLabel = true;
        }
        finally
        {
            // The guard is always cleared. The layout is republished whenever the placement
            // changed, even if an exception followed.
            editingChestLabel = false;
            if (placementChanged)
            {
                PublishHouseLayout();
            }
        }
    }
    /// <summary>
    /// The display view is created once and then re-read against the published layout and firepit
    /// tree on every access.
    /// </summary>
    internal IReadOnlyList<LargeFirepitVisual> DisplayedFirepits
        => (displayedFirepitContents ??= new LargeFirepitDisplayView())
            .Read(Api, PublicHouseLayout, WatchedAttributes.GetTreeAttribute(PublicFirepitsKey));
    void PlayBellowsSound(Guid module, bool outflow)
    {
        // The forge display is published first, even when the module is not found.
        PublishForgeDisplay();
        if (house == null || !house.Furnishings.TryGetPlacement(module, out var placement))
        {
            return;
        }
        var position = WorkplacePosition(placement.Cell, false, -1);
        // `Rand.Next(3)` gives 0 to 2, so the variant is 1 to 3. Example: an outflow stroke with
        // roll 2 picks "bellowlarge-out3".
        var sound = new AssetLocation("game",
            "sounds/block/bellowslarge/bellowlarge-"
            + (outflow ? "out" : "in") + (Api.World.Rand.Next(3) + 1));
        Api.World.PlaySoundAt(sound, position.X, position.Y, position.Z,
            null, true, 15f, 1f);
    }
    void PublishBellowsStroke(Guid module)
    {
        if (Api is not ICoreServerAPI server)
        {
            return;
        }
        // The stored sequence grows by one per stroke and travels in the request's revision field,
        // so clients can drop repeated or out-of-order strokes.
        var sequence = WatchedAttributes.GetLong("largeBellowsSequence", 0L) + 1L;
        WatchedAttributes.SetLong("largeBellowsSequence", sequence);
        server.Network.BroadcastEntityPacket(EntityId, LargeBellowsWire.Pump,
            LargeWorkplacePickupWire.Encode(new LargeWorkplacePickupRequest(CabinIdentity, module, sequence)));
    }
    /// <summary>
    /// The tool-break sound plays at the bellows cell's workplace position with a range of 32.
    /// </summary>
    void PlayBellowsBreak(LargeHouseCell cell)
    {
        var position = WorkplacePosition(cell, false, -1);
        Api.World.PlaySoundAt(HeldSounds.ToolBreak, position.X, position.Y, position.Z,
            null, true, 32f, 1f);
    }
    void ReadBellowsStroke(byte[] bytes)
    {
        // Strokes whose sequence is not greater than the last one seen are ignored.
        if (Api is not ICoreClientAPI
            || !LargeWorkplacePickupWire.TryRead(bytes, out var request)
            || request.Cabin != CabinIdentity || request.LayoutRevision <= clientBellowsSequence)
        {
            return;
        }
        // The sequence is recorded before the module lookup, so a stroke for a missing or
        // non-bellows module is still treated as consumed.
        clientBellowsSequence = request.LayoutRevision;
        foreach (var module in PublicHouseLayout)
        {
            if (module.Id == request.Module && module.Kind == LargeHouseModuleKind.Bellows)
            {
                workplaceRenderer?.StartBellows(module.Id);
                return;
            }
        }
    }
}
