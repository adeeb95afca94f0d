/*
 * Keeps the cabin's workshop interactions in step between client and server. A hold-to-ignite
 * gesture starts on the client, which sends a begin packet carrying a fresh address. The server
 * records it as a gesture and later honours or drops the finish or cancel packet. Placing or
 * moving furnishings makes the server encode the layout into watched attributes. Clients decode
 * that layout lazily through PublicHouseLayout, and Picking rebuilds its pick structure from it
 * for ray tests, selection checks and utility hit coordinates. Forge sessions and ignition
 * gestures live in per-player dictionaries that are pruned at most every 250 ms of world time.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.IO;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;

namespace GondolaCableCar;

public sealed partial class EntityLargeGondolaCabin : Entity
{
    /// <summary>
    /// Removes a server forge session when its owner is released, when its UID now resolves to a
    /// different player object, or when ValidForgePlayer rejects it. Returns at once on the client,
    /// when no sessions exist, or before the next 250 ms prune time.
    /// </summary>
    void PruneForgeSessions()
    {
        if (forgeSessions!.Count == 0 || Api is not ICoreServerAPI server ||
            server.World.ElapsedMilliseconds < nextForgePrune) return;
        nextForgePrune = server.World.ElapsedMilliseconds + 250;
        // Iterates a ToArray copy so entries can be removed from the dictionary inside the loop.
        foreach (KeyValuePair<string, ForgeSession> item in forgeSessions.ToArray())
            if (item.Value.Owner.Released || server.World.PlayerByUid(item.Key) != item.Value.Player ||
                !ValidForgePlayer(item.Value.Player, item.Value.Module))
                forgeSessions.Remove(item.Key);
    }

    /// <summary>
    /// Client handler for a workshop open reply; a reply whose Request differs from forgeRequest
    /// belongs to an older request and is ignored.
    /// </summary>
    void ReadForgeState(byte[] data)
    {
        if (Api is not ICoreClientAPI client || !LargeWorkshopWire.TryReply(data, out LargeWorkshopOpenReply reply) ||
            reply.Request != forgeRequest) return;
        LastForgeStatus = reply.Status;
        LargeWorkshopOpenSnapshot? snapshot = reply.Snapshot;
        // A missing snapshot, one for another cabin, or a module kind outside these seven clears
        // the client view and drops any queued click.
        if (snapshot == null || snapshot.Cabin != CabinIdentity || snapshot.Kind is not
            (LargeHouseModuleKind.Container or LargeHouseModuleKind.Forge or LargeHouseModuleKind.Bloomery
                or LargeHouseModuleKind.Oven or LargeHouseModuleKind.MoldRack or LargeHouseModuleKind.ToolMold or
                LargeHouseModuleKind.IngotMold))
        {
            clientForge = null;
            pendingForgeClick = null;
            return;
        }
        // Same session with a sequence no newer than the held one is a repeat or late update and
        // is ignored; a missing sequence reads as -1. Example: held 5, incoming 5 is dropped,
        // incoming 6 replaces it.
        if (clientForge != null && snapshot.Session == clientForge.Session &&
            snapshot.DialogValues.GetLong("sequence", -1) <= clientForge.DialogValues.GetLong("sequence", -1))
            return;
        clientForge = snapshot;
        // The queued click is taken exactly once and replayed only if the hotbar slot still passes
        // Valid and the modifier state matches what was recorded when it was queued.
        LargePendingWorkplaceClick? click = pendingForgeClick;
        pendingForgeClick = null;
        if (click?.Valid(client.World.Player.InventoryManager.ActiveHotbarSlot, client.World.ElapsedMilliseconds) ==
                true && pendingForgeModifiers == ForgeModifiers(client.World.Player.Entity)) SendForgeAction(pendingForgeAction);
    }

    /// <summary>
    /// The latch stops a held right mouse from restarting ignition every tick; only
    /// AdvanceClientIgnition clears it on release. Forges need 1.6 s of holding, the other
    /// workplaces 3.2 s.
    /// </summary>
    void StartClientIgnition(LargeHouseModulePlacement placement, ItemSlot held)
    {
        if (Api is not ICoreClientAPI client || ignitionHeldUntilRelease) return;
        ignitionHeldUntilRelease = true;
        BeginWorkplaceIgnition(placement.Id);
        clientIgnitionTool = new LargePendingWorkplaceClick(held, client.World.ElapsedMilliseconds);
        clientIgnitionStarted = client.World.ElapsedMilliseconds;
        clientIgnitionSeconds = placement.Kind == LargeHouseModuleKind.Forge ? 1.6f : 3.2f;
    }

    void AdvanceClientIgnition()
    {
        if (Api is not ICoreClientAPI client) return;
        IClientPlayer player = client.World.Player;
        // Releasing the button cancels the gesture and clears the latch, so the next press may
        // start a new one.
        if (!player.Entity.Controls.RightMouseDown)
        {
            EndWorkplaceIgnition(false);
            ignitionHeldUntilRelease = false;
            clientIgnitionTool = null;
            return;
        }
        // After a finish or cancel the latch remains set, so nothing happens until the button is
        // released.
        if (clientIgnition is not LargeWorkshopClientAddress address) return;
        EntitySelection? selection = player.Entity.EntitySelection;
        // Losing aim on the same module, pressing shift, dying, changing dimension or switching
        // the held item cancels without clearing the latch, so the player must release and press
        // again.
        if (selection?.Entity != this ||
            !Picking.TryTarget(selection.SelectionBoxIndex, out Guid module, out _, out bool _) ||
                module != address.Module || player.Entity.Controls.ShiftKey || !player.Entity.Alive ||
                player.Entity.Pos.Dimension != Pos.Dimension ||
                clientIgnitionTool?.Valid(player.InventoryManager.ActiveHotbarSlot, client.World.ElapsedMilliseconds) !=
                    true)
        {
            EndWorkplaceIgnition(false);
            clientIgnitionTool = null;
            return;
        }
        // Example: started at 10000 ms with 1.6 s for a forge; at 11600 ms (1600 / 1000 = 1.6) the
        // finish packet is sent.
        if ((client.World.ElapsedMilliseconds - clientIgnitionStarted) / 1000f >= clientIgnitionSeconds)
        {
            EndWorkplaceIgnition(true);
            clientIgnitionTool = null;
        }
    }

    /// <summary>
    /// Cancels any previous gesture first, then creates an address with a new random Guid so the
    /// server can tell this gesture from an earlier one on the same module. Nothing is sent when
    /// the module or cabin id is empty.
    /// </summary>
    internal void BeginWorkplaceIgnition(Guid module)
    {
        if (Api is not ICoreClientAPI client || module == Guid.Empty || CabinIdentity == Guid.Empty) return;
        EndWorkplaceIgnition(false);
        clientIgnition = new LargeWorkshopClientAddress(CabinIdentity, module, Guid.NewGuid());
        client.Network.SendEntityPacket(EntityId, IgnitionBegin,
            LargeWorkshopWire.EncodeClose(clientIgnition.Value));
    }

    internal void EndWorkplaceIgnition(bool complete)
    {
        // The field is cleared before sending, so repeated calls send at most one finish or cancel
        // per gesture.
        LargeWorkshopClientAddress? address = clientIgnition;
        clientIgnition = null;
        if (address != null && Api is ICoreClientAPI client)
            client.Network.SendEntityPacket(EntityId, complete ? IgnitionFinish : IgnitionCancel,
                LargeWorkshopWire.EncodeClose(address.Value));
    }

    /// <summary>
    /// A non-empty stack counts when it is a firestarter item or a block carrying the can-ignite
    /// block behavior.
    /// </summary>
    static bool IgnitionTool(ItemStack? stack) => stack is { StackSize: > 0 } &&
                                                 (stack.Collectible is ItemFirestarter ||
                                                  stack.Block?.GetBehavior(typeof(BlockBehaviorCanIgnite), true) !=
                                                      null);

    /// <summary>
    /// Server side of the ignition gesture. A begin packet records a gesture after checking access,
    /// tool and a loaded forge, firepit, bloomery or oven. A finish or cancel packet must match the
    /// stored address and player; the gesture is removed either way, and only a still-valid finish
    /// can ignite.
    /// </summary>
    void HandleIgnitionPacket(IServerPlayer? player, int packet, byte[] data)
    {
        if (Api is not ICoreServerAPI server || house == null || player == null ||
            !LargeWorkshopWire.TryClose(data, out LargeWorkshopClientAddress address) ||
            address.Cabin != CabinIdentity) return;
        long now = server.World.ElapsedMilliseconds;
        if (packet == IgnitionBegin)
        {
            // A repeated begin for the same still-valid gesture is a no-op, so it keeps its
            // original start time.
            if (ignitionGestures!.TryGetValue(player.PlayerUID, out LargeIgnitionGesture? previous) &&
                previous.Address == address && previous.Valid(player, now)) return;
            // Any other earlier gesture is dropped before the new one is checked, even if the new
            // one is rejected.
            ignitionGestures!.Remove(player.PlayerUID);
            ItemSlot slot = player.InventoryManager.ActiveHotbarSlot;
            if (!CanInteractWithWorkplace(player, address.Module) || !IgnitionTool(slot?.Itemstack) ||
                !house.Workplaces.TryLoad(address.Module, out LargeLiveWorkplace workplace, false) ||
                workplace.Owner.Native is not BlockEntityForge and not BlockEntityFirepit and not
                    BlockEntityBloomery and not BlockEntityOven) return;
            ignitionGestures![player.PlayerUID] = new LargeIgnitionGesture(address, player, slot!, workplace, now);
            return;
        }
        if (!ignitionGestures!.TryGetValue(player.PlayerUID, out LargeIgnitionGesture? gesture) ||
            gesture.Address != address || gesture.Player != player) return;
        ignitionGestures!.Remove(player.PlayerUID);
        if (packet != IgnitionFinish || !gesture.Valid(player, now) || !CanInteractWithWorkplace(player, address.Module))
            return;
        bool firestarter = gesture.Stack.Collectible is ItemFirestarter;
        // NextDouble above 0.25 returns, so a firestarter finish ignites on only about one attempt
        // in four; the gesture is already gone, so a retry needs a fresh hold.
        if (firestarter && server.World.Rand.NextDouble() > 0.25) return;
        // The held duration from gesture.Seconds reaches TryIgnite, and a refused ignite returns
        // before any tool damage.
        if (!house.Workplaces.TryIgnite(address.Module, gesture.Seconds(now))) return;
        // The finally block publishes the forge display after a successful ignite even if damaging
        // the tool throws.
        try
        {
            // Only firestarters take damage, and only outside creative mode.
            if (firestarter && player.WorldData.CurrentGameMode != EnumGameMode.Creative)
                gesture.Stack.Collectible.DamageItem(server.World, player.Entity, gesture.Slot);
        }
        finally
        {
            PublishForgeDisplay();
        }
    }

    /// <summary>
    /// Uses the same 250 ms throttle as the forge prune. It drops gestures whose UID now maps to
    /// another player object, that Valid rejects at the current time, or whose player lost access
    /// to the module.
    /// </summary>
    void PruneIgnitionGestures()
    {
        if (ignitionGestures!.Count == 0 || Api is not ICoreServerAPI server ||
            server.World.ElapsedMilliseconds < nextIgnitionPrune) return;
        long now = server.World.ElapsedMilliseconds;
        nextIgnitionPrune = now + 250;
        foreach (KeyValuePair<string, LargeIgnitionGesture> item in ignitionGestures.ToArray())
            if (server.World.PlayerByUid(item.Key) != item.Value.Player || !item.Value.Valid(item.Value.Player, now) ||
                !CanInteractWithWorkplace((IServerPlayer)item.Value.Player, item.Value.Address.Module))
                ignitionGestures.Remove(item.Key);
    }

    internal void PublishHouseLayout()
    {
        // && binds tighter than ||, so this returns when there is no house or when both the layout
        // and visual revisions already match what was published.
        if (house == null || publishedLayoutRevision == house.Furnishings.Revision &&
            publishedVisualRevision == house.Furnishings.VisualRevision) return;
        WatchedAttributes[PublicLayoutKey] = LargeHouseLayoutView.Encode(house.Furnishings);
        // Marking the path dirty makes the replaced tree sync to clients; the revisions are stored
        // afterwards so an unchanged layout is not re-encoded.
        WatchedAttributes.MarkPathDirty(PublicLayoutKey);
        publishedLayoutRevision = house.Furnishings.Revision;
        publishedVisualRevision = house.Furnishings.VisualRevision;
        lanternLight = LargeLampFurniture.Light(Api, house.Furnishings.Placements);
        PublishLargeRadios();
        PublishHouseAnvils();
        PublishForgeDisplay();
    }

    /// <summary>
    /// Decodes the synced layout only when the tree instance or either revision changes and
    /// otherwise returns the cached list. A missing tree gives revision -1 and visual revision 0; a
    /// failed decode yields an empty list and recomputes lantern light from it.
    /// </summary>
    internal IReadOnlyList<LargeHouseModulePlacement> PublicHouseLayout
    {
        get
        {
            ITreeAttribute? tree = WatchedAttributes.GetTreeAttribute(PublicLayoutKey);
            long revision = tree?.GetLong("revision", -1) ?? -1;
            long visualRevision = tree?.GetLong("visualRevision") ?? 0;
            if (!ReferenceEquals(tree, readLayoutTree) || revision != readLayoutRevision ||
                visualRevision != readVisualRevision)
            {
                readLayoutTree = tree;
                readLayoutRevision = revision;
                readVisualRevision = visualRevision;
                clientLayout = LargeHouseLayoutView.TryRead(tree, out _, out IReadOnlyList<LargeHouseModulePlacement>
                    layout)
                    ? layout : Array.Empty<LargeHouseModulePlacement>();
                if (Api != null) lanternLight = LargeLampFurniture.Light(Api, clientLayout);
            }
            return clientLayout;
        }
    }

    internal void MoveLampLights() => houseLampLights?.Move(this);

    /// <summary>
    /// Client request to swap a torch in a holder. A revision of -1 means no layout has been
    /// received yet, so nothing is sent. Both the layout revision and the module's lamp revision
    /// travel with the request and reach TryTransfer on the server.
    /// </summary>
    void RequestTorchHolder(LargeHouseModulePlacement module)
    {
        if (Api is not ICoreClientAPI client || CabinIdentity == Guid.Empty) return;
        long revision = WatchedAttributes.GetTreeAttribute(PublicLayoutKey)?.GetLong("revision", -1) ?? -1;
        if (revision < 0) return;
        client.Network.SendEntityPacket(EntityId, TorchHolderPacket,
            LargeToolRackWire.Encode(new LargeToolRackRequest(CabinIdentity, module.Id, revision,
                module.LampRevision)));
    }

    void HandleTorchHolder(IServerPlayer player, byte[] bytes)
    {
        // torchTransfer blocks re-entry while a transfer runs. Slot must be -1 because the tool
        // rack wire format is shared. Claims are checked at the module's block position with
        // build-or-break access.
        if (torchTransfer || Api is not ICoreServerAPI || house == null || player?.Entity == null ||
            player.Entity.Controls.ShiftKey || !LargeToolRackWire.TryRead(bytes, out LargeToolRackRequest request) ||
            request.Slot != -1 || request.Cabin != CabinIdentity || !CanInteractWithWorkplace(player, request.Module) ||
            !house.Furnishings.TryGetPlacement(request.Module, out LargeHouseModulePlacement module) ||
            !Api.World.Claims.TryAccess(player,
                LargeWorldCoordinates.Block(WorkplacePosition(module.Cell, false, -1), Pos.Dimension),
                EnumBlockAccessFlags.BuildOrBreak)) return;
        torchTransfer = true;
        bool changed = false;
        SoundAttributes? sound = null;
        try
        {
            LargeTorchHolderFurniture.TryTransfer(Api, house.Furnishings, request.Module, request.Layout,
                request.Revision, player.InventoryManager.ActiveHotbarSlot,
                player.WorldData.CurrentGameMode == EnumGameMode.Creative, out changed, out sound);
        }
        catch (Exception error)
        {
            if (!warnedTorchTransfer)
                Api.Logger.Warning("[GondolaCableCar] Native wall torch transfer rejected for cabin {0}: {1}",
                    EntityId, error);
            warnedTorchTransfer = true;
        }
        finally
        {
            torchTransfer = false;
            // Publishing and the sound run only when the transfer reports a change, so a rejected
            // request leaves the synced layout untouched.
            if (changed)
            {
                PublishHouseLayout();
                if (sound is SoundAttributes played)
                    Api.World.PlaySoundAt(played,
                        LargeWorldCoordinates.Block(WorkplacePosition(module.Cell, false, -1), Pos.Dimension), 0, null);
            }
        }
    }

    Vec3d UtilityHit(LargeHouseModulePlacement module, Vec3d relative)
    {
        // Upper modules sit on the container below, so that container's support height is
        // subtracted from the hit height.
        double height = module.Upper
            ? LargeContainerFurniture.SupportHeight(PublicHouseLayout, Api, module.Cell, module.Level) : 0;
        return UtilityHit(module, relative, Pos.Yaw, height);
    }

    /// <summary>
    /// Maps a cabin-relative hit to module-local coordinates in 0..1. It undoes the cabin yaw,
    /// subtracts the cell centre and rotates by minus the module's quarter turns, then shifts by
    /// 0.5 and clamps. Example: rotation 1 gives cos 0 and sin -1, so local (0.25, y, 0) becomes
    /// (0.5, y, 0.25).
    /// </summary>
    internal static Vec3d UtilityHit(LargeHouseModulePlacement module, Vec3d relative, double yaw, double height)
    {
        Vec3d local = LargeHousePicking.ToLocal(relative, new Vec3d(), yaw);
        double x = local.X - LargeHouseLayout.X(module.Cell), z = local.Z - LargeHouseLayout.Z(module.Cell);
        double angle = -module.Rotation * Math.PI / 2;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        return new Vec3d(Math.Clamp(x * cos - z * sin + .5, 0, 1),
            Math.Clamp(local.Y - LargeHouseWallFixtures.Floor(module.Cell) - height, 0, 1),
            Math.Clamp(x * sin + z * cos + .5, 0, 1));
    }

    /// <summary>
    /// While right mouse stays down on the same module with a crucible held, this sends a pour
    /// action at most every 100 ms. Any loss of aim, button or crucible clears pouringModule.
    /// </summary>
    void AdvanceMoldInteraction()
    {
        if (pouringModule == Guid.Empty || Api is not ICoreClientAPI client) return;
        var player = client.World.Player.Entity;
        EntitySelection selection = player.EntitySelection;
        if (!player.Controls.RightMouseDown || selection?.Entity != this || selection.HitPosition == null ||
            !LargeMoldPouring.IsCrucible(client.World.Player.InventoryManager.ActiveHotbarSlot?.Itemstack) ||
            !Picking.TryTarget(selection.SelectionBoxIndex, out Guid module, out _, out _) || module != pouringModule)
        {
            pouringModule = Guid.Empty;
            return;
        }
        // With no forge snapshot yet the gesture waits rather than cancelling; a snapshot for
        // another module cancels it.
        if (clientForge == null) return;
        if (clientForge.Module != module)
        {
            pouringModule = Guid.Empty;
            return;
        }
        if (client.World.ElapsedMilliseconds < nextPourRequest) return;
        IReadOnlyList<LargeHouseModulePlacement>? layout = PublicHouseLayout;
        // forgeHit is refreshed only when the module is found in the layout; otherwise the
        // previous hit is sent with the pour.
        if (layout != null)
            foreach (LargeHouseModulePlacement item in layout)
                if (item.Id == module)
                {
                    forgeHit = UtilityHit(item, selection.HitPosition);
                    break;
                }
        nextPourRequest = client.World.ElapsedMilliseconds + 100;
        SendForgeAction(LargeForgeAction.Pour);
    }

    internal LargeHousePick? CurrentHousePick { get; private set; }
    internal IEnumerable<(LargeHouseCell Cell, Cuboidd Outline)> WallSlotOutlines(int kind) =>
        Picking.WallSlotOutlines(kind);
    internal MeshData WallSlotOutlineMesh(int kind) => Picking.WallSlotOutlineMesh(kind);
    /// <summary>
    /// Builds a fresh door state on each access; a key absent from watched attributes reads as
    /// closed.
    /// </summary>
    internal LargeHouseCollision.Doors HouseDoors => new(
        WatchedAttributes.GetBool("largeLeftDoorOpen"),
        WatchedAttributes.GetBool("largeRightDoorOpen"),
        WatchedAttributes.GetBool("largeCaptainDoorOpen"),
        WatchedAttributes.GetBool("largeHatchOpen"),
        WatchedAttributes.GetBool("largeBalconyDoorOpen"),
        WatchedAttributes.GetBool("largeForeBalconyDoorOpen"),
        WatchedAttributes.GetBool("largeForeHatchOpen"),
        WatchedAttributes.GetBool("largeAtticLeftForeOpen"),
        WatchedAttributes.GetBool("largeAtticLeftRearOpen"),
        WatchedAttributes.GetBool("largeAtticRightForeOpen"),
        WatchedAttributes.GetBool("largeAtticRightRearOpen"));

    /// <summary>
    /// The server picks against its live furnishings and the client against the decoded public
    /// layout. The pick structure is rebuilt only when the list reference differs from the one it
    /// was built from.
    /// </summary>
    LargeHousePicking Picking
    {
        get
        {
            IReadOnlyList<LargeHouseModulePlacement> layout = house?.Furnishings.Placements ?? PublicHouseLayout;
            if (picking == null || !ReferenceEquals(layout, pickingLayout))
            {
                picking = LargeHousePicking.Build(layout, Api);
                pickingLayout = layout;
            }
            return picking;
        }
    }

    /// <summary>
    /// Package, seat, container, lamp, rack and radio items are accepted from any domain, radios
    /// only when radio compatibility is available. Anvils, forges and the other listed furniture
    /// must come from the game domain. Anvil and forge blocks must match those exact types, and
    /// firewood only the path firewood.
    /// </summary>
    internal static bool WorkplaceItem(ItemStack? stack) => stack is { StackSize: > 0 } &&
                                                              (LargeWorkplaceCarry.IsPackage(stack) ||
                                                               LargeSeatFurniture.IsSeat(stack) ||
                                                               LargeContainerFurniture.IsContainer(stack) ||
                                                               LargeLampFurniture.IsLamp(stack) ||
                                                               LargeToolRackFurniture.IsRack(stack) ||
                                                               (GondolaRadioCompatibility.Available &&
                                                                LargeRadioFurniture.IsRadio(stack)) ||
                                                               (stack.Collectible.Code?.Domain == "game" &&
                                                                (stack.Block?.GetType() ==
                                                                     typeof(global::Vintagestory.GameContent.
                                                                         BlockAnvil) ||
                                                                 stack.Block?.GetType() ==
                                                                     typeof(global::Vintagestory.GameContent.
                                                                         BlockForge) ||
                                                                 LargeBedFurniture.IsBed(stack) ||
                                                                 LargeBellowsFurniture.IsBellows(stack) ||
                                                                 LargeTableFurniture.IsTable(stack) ||
                                                                 LargeBloomeryFurniture.IsBase(stack) ||
                                                                 LargeBloomeryFurniture.IsChimney(stack) ||
                                                                 LargeUtilityFurniture.TryKind(stack, out _) ||
                                                                 stack.Collectible is
                                                                     global::Vintagestory.GameContent.ItemFirewood
                                                                     { Code.Path: "firewood" })));

    /// <summary>
    /// Matches the selection index against each container's cell index and returns true on the
    /// first hit.
    /// </summary>
    internal bool StorageSelection(int index)
    {
        foreach (LargeHouseModulePlacement item in PublicHouseLayout)
            if (item.Kind == LargeHouseModuleKind.Container &&
                LargeHousePicking.CellIndex(item.Cell, item.Level) == index) return true;
        return false;
    }

    internal bool MoldSelection(int index)
    {
        // The index is resolved to a module id first, and only a floor mold kind counts.
        if (!Picking.TryTarget(index, out Guid module, out _, out bool _)) return false;
        foreach (LargeHouseModulePlacement item in PublicHouseLayout)
            if (item.Id == module) return LargeMoldFurniture.IsFloorMold(item.Kind);
        return false;
    }

    internal bool OvenFoodSelection(int index, ItemStack? held)
    {
        // Held stacks without baking properties never select an oven cell.
        if (Vintagestory.API.Common.BakingProperties.ReadFrom(held) == null) return false;
        foreach (LargeHouseModulePlacement module in PublicHouseLayout)
            if (module.Kind == LargeHouseModuleKind.Oven &&
                LargeHousePicking.CellIndex(module.Cell, module.Level) == index) return true;
        return false;
    }

    internal bool SelectedAnvil(int index)
    {
        // The anvil visual takes part in targeting, so indices of its voxel boxes also resolve to
        // the anvil module.
        if (!Picking.TryTarget(index, out Guid module, out _, out bool _, AnvilVisual)) return false;
        foreach (LargeHouseModulePlacement placement in PublicHouseLayout)
            if (placement.Id == module) return placement.Kind == LargeHouseModuleKind.Anvil;
        return false;
    }

    /// <summary>
    /// The strike is sent only when the index maps to an anvil voxel, and the result reports
    /// whether the send succeeded.
    /// </summary>
    internal bool StrikeSelectedAnvil(int index) =>
        AnvilVisual?.TryVoxel(index, out LargeAnvilVoxel voxel) == true &&
        SendAnvilAction(LargeAnvilAction.Strike, voxel.X, voxel.Y, voxel.Z, 0);

    public override bool IntersectsRay(Ray ray, AABBIntersectionTest tester, out double distance, ref int index)
    {
        // The ray origin and direction are moved into the cabin-local frame; the last flag treats
        // the direction as a vector, not a point.
        Vec3d origin = LargeHousePicking.ToLocal(ray.origin, Pos.XYZ, Pos.Yaw, false);
        Vec3d direction = LargeHousePicking.ToLocal(ray.dir, Pos.XYZ, Pos.Yaw, true);
        ICoreClientAPI? client = Api as ICoreClientAPI;
        ItemStack? held = client?.World.Player?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
        // Shift with a workplace item held switches picking to placement mode; lamps and racks
        // turn on one pick option and turn off the other.
        bool place = client?.World.Player?.Entity.Controls.ShiftKey == true && WorkplaceItem(held);
        bool lamp = LargeLampFurniture.IsLamp(held) || LargeToolRackFurniture.IsRack(held);
        if (Picking.TryPick(origin, direction, place, HouseDoors, out LargeHousePick pick, AnvilVisual,
                LargeContainerFurniture.Stackable(held) || LargeBloomeryFurniture.IsChimney(held), lamp, !lamp,
                LargeContainerFurniture.Stackable(held)
                    ? LargeContainerFurniture.StackHeight(held!.Block, LargeContainerFurniture.IsContainer(held)
                        ? LargeContainerFurniture.Type(held) : null) : 0,
                LargeTorchHolderFurniture.IsHolder(held) ? 2 : LargeLampFurniture.IsLantern(held) ? 1 :
                LargeToolRackFurniture.IsRack(held) ? 3 : 0))
        {
            distance = pick.Distance;
            index = pick.Index;
            tester.hitPosition = LargeHousePicking.ToWorld(pick.Point, Pos.XYZ, Pos.Yaw);
            // Only the server keeps the pick and aim direction for later placement handling.
            if (Api.Side == EnumAppSide.Server)
            {
                CurrentHousePick = pick;
                placementAim = direction.Clone();
            }
            return true;
        }
        // A miss reports infinite distance and index -1, and the server forgets its last pick.
        distance = double.MaxValue;
        index = -1;
        if (Api.Side == EnumAppSide.Server) CurrentHousePick = null;
        return false;
    }
}
