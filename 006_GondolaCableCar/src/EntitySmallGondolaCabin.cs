/*
 * Drives a small gondola cabin entity: its two doors, the sway and bank angles of its model, its
 * selection box, interaction routing and its seats. Door targets live in synced watched attributes
 * that the server writes. Clients listen for changes and replay each door as a timed transition,
 * shown as the matching animation and frame. Each client frame, BeginVisualFrame tilts the
 * renderer from the cabin's circuit and raises the selection box, and EndVisualFrame must follow
 * to restore the box height. Ticks, client packets and interactions stop early while the
 * interaction lock is held, and SmallCabinSeat handles dismount placement and rider facing for the
 * seats this cabin supplies.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

public sealed class EntitySmallGondolaCabin : Entity, ISeatInstSupplier, IMountableListener
{
    /// <summary>
    /// One transition per door, index 0 left and 1 right; left unset for rustic cabins, so every
    /// door read here is guarded by Rustic.
    /// </summary>
    private readonly SmallDoorTransition[] doors = new SmallDoorTransition[2];
    /// <summary>
    /// Client-only change handlers per door, kept so despawn can unregister them.
    /// </summary>
    private readonly Action?[] listeners = new Action[2];
    /// <summary>
    /// Watched attribute names holding each door's open target, indexed like doors.
    /// </summary>
    private static readonly string[] DoorKeys =
    {
        "smallLeftDoorOpen", "smallRightDoorOpen",
    };
    /// <summary>
    /// Each follower is fed the raw angle and the elapsed milliseconds every frame and returns the
    /// smoothed angle that the renderer gets.
    /// </summary>
    private readonly CabinAngleFollower longitudinalSway = new();
    private readonly CabinAngleFollower lateralSway = new();

    /// <summary>
    /// Pitch comes from the circuit's longitudinal sway at the current calendar time and time
    /// speed, turned into a local pitch for the direction the circuit is shown moving. Bank comes
    /// from the cabin's place on the visual path (circuit progress plus its offset) and the circuit
    /// speed, which counts as zero while motion is paused. Both fall to 0 without a circuit.
    /// </summary>
    internal void BeginVisualFrame()
    {
        RestoreDoorPose();
        if (Properties?.Client?.Renderer is not EntityShapeRenderer renderer) return;
        var gameplay = GondolaCableCarModSystem.For(Api);
        var circuit = gameplay?.ClientSmallCircuits.Circuits.GetValueOrDefault(CircuitId);
        double hours = Api.World.Calendar.TotalHours;
        double speed = Api.World.Calendar.SpeedOfTime * Api.World.Calendar.CalendarSpeedMul;
        var (longitudinal, _) = circuit is null
            ? (0, 0) : SmallCabinSway.At(circuit, hours, speed);
        int direction = circuit is null ? 0
            : GondolaCableCarModSystem.For(Api)!.ClientSmallCircuits.VisualDirection(circuit);
        double rawPitch = circuit is null ? 0
            : CabinAngleFollower.LocalPitch(longitudinal, direction);
        long at = Api.World.ElapsedMilliseconds;
        renderer.xangle = (float)longitudinalSway.Step(rawPitch, at);
        var cabin = circuit?.Cabins.FirstOrDefault(c => c.EntityId == EntityId);
        double raw = cabin is null ? 0 : CabinAngleFollower.Bank(
            GondolaCableCarModSystem.For(Api)!.ClientSmallCircuits.VisualPath(circuit!), circuit!.Progress + cabin.Offset,
            circuit.MotionPaused ? 0 : circuit.Speed);
        renderer.zangle = (float)lateralSway.Step(raw, at);
        // The height is saved only on the first call of a Begin/End pair, so a repeated call
        // cannot overwrite the saved value with 7.25.
        if (visualPivot) return;
        oldSelectionHeight = SelectionBox.Y2;
        SelectionBox.Y2 = 7.25f;
        visualPivot = true;
    }

    /// <summary>
    /// Undoes the selection box change of BeginVisualFrame; a no-op when it was not applied.
    /// </summary>
    internal void EndVisualFrame()
    {
        if (!visualPivot) return;
        SelectionBox.Y2 = oldSelectionHeight;
        visualPivot = false;
    }

    bool visualPivot;
    float oldSelectionHeight;

    /// <summary>
    /// Ray tests on the client use the 7.25 box height; finally restores the previous height even
    /// if the base test throws.
    /// </summary>
    public override bool IntersectsRay(
        Ray ray, AABBIntersectionTest tester, out double distance, ref int index)
    {
        float savedHeight = SelectionBox.Y2;
        if (Api.Side == EnumAppSide.Client)
            SelectionBox.Y2 = 7.25f;
        try { return base.IntersectsRay(ray, tester, out distance, ref index); }
        finally { SelectionBox.Y2 = savedHeight; }
    }

    /// <summary>
    /// Stored in watched attributes so the value reaches clients; reads as an empty string when
    /// unset.
    /// </summary>
    internal string CircuitId
    {
        get => WatchedAttributes.GetString("smallCircuitId", "");
        set => WatchedAttributes.SetString("smallCircuitId", value);
    }

    internal string CabinId
    {
        get => WatchedAttributes.GetString("smallCabinId", "");
        set => WatchedAttributes.SetString("smallCabinId", value);
    }

    internal bool Rustic => Code?.Path == "cabin-small-rustic";
    /// <summary>How far the left (true) or right door is open, 0 to 1; rustic cabins have no doors.</summary>
    internal double DoorProgress(bool left) => Rustic || Api is null ? 0 : doors[left ? 0 : 1].Progress(Api.World.ElapsedMilliseconds);
    internal string CabinVariant => Rustic ? "rustic" : "";

    public override bool ApplyGravity => false;
    public override bool IsInteractable => true;
    public override double FrustumSphereRadius => 4;

    /// <summary>
    /// Server and client register with different runtimes here, and OnEntityDespawn removes the
    /// same registrations. Doors start at rest, fully open or fully closed per their attribute,
    /// defaulting to open.
    /// </summary>
    public override void Initialize(
        EntityProperties properties, ICoreAPI api, long inChunkIndex3d)
    {
        base.Initialize(properties, api, inChunkIndex3d);
        if (api.Side == EnumAppSide.Server)
            GetBehavior<EntityBehaviorSmallCabinSelection>()?.OnTesselated();
        if (api.Side == EnumAppSide.Client)
        {
            GondolaCabinVisualRuntime.Register(this);
            SmallCabinMovingFrame.Register(this);
        }
        else GondolaCableCarModSystem.For(api)?.SmallRuntime?.Register(this);
        var seats = GetBehavior<EntityBehaviorSeatable>();
        // Guarantees a non-null seat list, which OnGameTick iterates.
        if (seats is not null) seats.Seats ??= [];
        for (int side = 0; !Rustic && side < doors.Length; side++)
        {
            // Copy of the loop variable: a C# for-loop variable is shared by all iterations, so
            // the closure must capture this copy instead.
            int index = side;
            bool open = WatchedAttributes.GetBool(DoorKeys[side], true);
            doors[side] = new SmallDoorTransition(open ? 1 : 0,
                open, api.World.ElapsedMilliseconds);
            // Only the server writes the default, so a missing key becomes an explicit true that
            // clients receive.
            if (api.Side == EnumAppSide.Server &&
                !WatchedAttributes.HasAttribute(DoorKeys[side]))
                WatchedAttributes.SetBool(DoorKeys[side], true);
            if (api.Side == EnumAppSide.Client)
            {
                // On a synced change the client restarts the door from its current position toward
                // the new target.
                listeners[side] = () => SetDoorTarget(index,
                    WatchedAttributes.GetBool(DoorKeys[index], true));
                WatchedAttributes.RegisterModifiedListener(DoorKeys[side], listeners[side]!);
            }
        }
    }

    /// <summary>
    /// Reversing mid-swing starts the new transition from the current progress, so a door closing
    /// at 0.4 turns back and opens from 0.4 instead of jumping to an end.
    /// </summary>
    private void SetDoorTarget(int side, bool open)
    {
        // Same target: keep the running transition so its start time is not reset.
        if (doors[side].Open == open) return;
        long now = Api.World.ElapsedMilliseconds;
        doors[side] = new SmallDoorTransition(doors[side].Progress(now), open, now);
    }

    public override void OnGameTick(float dt)
    {
        if (VirtualTransportInteractionLocks.IsLocked(this))
            return;
        base.OnGameTick(dt);
        // Rider facing is re-applied every tick from the cabin yaw and each seat's mount rotation,
        // so riders turn with the cabin.
        foreach (var mountSeat in GetBehavior<EntityBehaviorSeatable>()?.Seats ?? [])
            if (mountSeat.Passenger is EntityPlayer rider)
                EntityGondolaCabin.ApplyRiderYaw(rider, EntityGondolaCabin.RiderYaw(
                    Pos.Yaw, mountSeat.Config.MountRotation.Y));

        if (Api.Side == EnumAppSide.Client)
        {
            RestoreDoorPose();
            return;
        }
        // Rustic cabins never report closed doors; the flag is written only when it changes, so
        // unchanged ticks leave the watched attributes untouched.
        bool doorsClosed = !Rustic &&
            doors[0].FullyClosed(Api.World.ElapsedMilliseconds) &&
            doors[1].FullyClosed(Api.World.ElapsedMilliseconds);
        if (WatchedAttributes.GetBool("bothDoorsClosed", false) != doorsClosed)
            WatchedAttributes.SetBool("bothDoorsClosed", doorsClosed);
    }

    /// <summary>
    /// Keeps the animator matching each door's transition: a door at rest plays its opened or
    /// closed animation, and a moving door plays its open or close animation, seeked to its
    /// progress.
    /// </summary>
    internal void RestoreDoorPose()
    {
        if (Rustic || Api?.Side != EnumAppSide.Client ||
            Properties?.Client is null || AnimManager is null) return;
        for (int side = 0; side < 2; side++)
        {
            double progress = doors[side].Progress(Api.World.ElapsedMilliseconds);
            string part = side == 0 ? "left" : "right";
            string state = progress >= 1 ? "opened" : progress <= 0 ? "closed"
                : doors[side].Open ? "open" : "close";
            string code = "door-" + part + "-" + state;
            // An animation already playing is left alone, so calling this every tick and frame
            // does not restart it.
            if (AnimManager.IsAnimationActive(code)) continue;
            foreach (var stale in new[] { "open", "close", "opened", "closed" })
                StopAnimation("door-" + part + "-" + stale);
            StartAnimation(code);
            var current = AnimManager.Animator?.GetAnimationState(code);
            if (current is not null && state is "open" or "close")
                current.CurrentFrame = (float)((doors[side].Open ? progress : 1 - progress) * 27);
        }
    }

    public override void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data)
    {
        if (VirtualTransportInteractionLocks.IsLocked(this))
            return;
        base.OnReceivedClientPacket(player, packetid, data);
    }

    public override void OnInteract(
        EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode)
    {
        if (VirtualTransportInteractionLocks.IsLocked(this))
            return;
        // Cabins on a circuit held by small placement ignore interaction.
        if (GondolaCableCarModSystem.For(Api)?.SmallPlacement?.IsLocked(CircuitId) == true)
            return;
        if (mode != EnumInteractMode.Interact || byEntity is not EntityPlayer) return;
        if (itemslot?.Itemstack?.Collectible is ItemGondolaLiftingTool)
        {
            ItemGondolaLiftingTool.TryUseSmall(byEntity, this);
            return;
        }

        var behavior = GetBehavior<EntityBehaviorSmallCabinSelection>();
        // The hit selection box index picks the part; without a selection, box 0 is used.
        string? code = behavior?.CodeAt((byEntity as EntityPlayer)?.EntitySelection?.SelectionBoxIndex ?? 0);
        if (code is "small-left-door-ap" or "small-right-door-ap")
        {
            if (Rustic) return;
            // Only the server toggles; the attribute write reaches clients, whose listener
            // animates the door, and the sound plays once from the server with range 24.
            if (Api.Side == EnumAppSide.Server)
            {
                int side = code == "small-left-door-ap" ? 0 : 1;
                bool open = !doors[side].Open;
                SetDoorTarget(side, open);
                WatchedAttributes.SetBool(DoorKeys[side], open);
                Api.World.PlaySoundAt(new AssetLocation("gondolacablecar", "sounds/entity/cabin/" +
                    (open ? "dooropen" : "doorshut")), this, null, false, 24, 0.58f);
            }
            return;
        }
        // Only module slot boxes reach the base interaction; any other part is ignored.
        if (SmallCabinModules.InventorySlot(code) >= 0)
            base.OnInteract(byEntity, itemslot, hitPosition, mode);
    }

    public override string GetName()
    {
        // Names the selected part only when the local player is looking at this cabin: a filled
        // module slot shows its item's name, either door shows the door label, and an empty module
        // slot a generic module label.
        if (Api is ICoreClientAPI client && client.World.Player?.CurrentEntitySelection is { } selection &&
            selection.Entity?.EntityId == EntityId)
        {
            string? code = GetBehavior<EntityBehaviorSmallCabinSelection>()
                ?.CodeAt(selection.SelectionBoxIndex);
            var inventory = GetBehavior<EntityBehaviorSmallCabinAccessories>()?.Inventory;
            int moduleSlot = SmallCabinModules.InventorySlot(code);
            if (moduleSlot >= 0 && inventory is not null && moduleSlot < inventory.Count &&
                inventory[moduleSlot].Itemstack is { } moduleStack)
                return moduleStack.GetName();
            if (code is "small-left-door-ap" or "small-right-door-ap")
                return Lang.GetMatching("gondolacablecar:creature-cabin-selectionbox-leftDoorAP");
            if (moduleSlot >= 0)
                return Lang.Get("gondolacablecar:creature-cabin-selectionbox-module");
        }

        // Otherwise the entity name for this cabin's variant.
        return Lang.Get("gondolacablecar:entity-" + SmallCabinLayout.EntityCodeFor(CabinVariant));
    }

    public override string GetInfoText() => string.Empty;

    public override void OnTesselation(ref Shape entityShape, string shapePathForLogging)
    {
        // Materials are applied before the base tessellation, and glass is reordered after it.
        CabinSmallMaterialRenderer.Apply(this, ref entityShape);
        base.OnTesselation(ref entityShape, shapePathForLogging);
        if (entityShape.Elements is not null)
            entityShape.Elements = OrderGlassLast(entityShape.Elements);
    }

    /// <summary>
    /// Glass is any element with a resolved face texture of glass, #glass or a cabin-build-glass-
    /// name, or with a glass descendant. Children are sorted first, then this level; OrderBy on a
    /// bool puts false first and is stable, so [frame, glass pane, seat] becomes [frame, seat,
    /// glass pane].
    /// </summary>
    internal static ShapeElement[] OrderGlassLast(ShapeElement[] elements)
    {
        bool IsGlass(ShapeElement element) =>
            element.FacesResolved?.Any(face => face is not null &&
                (face.Texture == "glass" || face.Texture == "#glass" ||
                 (face.Texture?.TrimStart('#').StartsWith(
                     "cabin-build-glass-", StringComparison.Ordinal) ?? false))) == true ||
            element.Children?.Any(IsGlass) == true;
        foreach (var element in elements)
            element.Children = element.Children is null ? null : OrderGlassLast(element.Children);
        return elements.OrderBy(IsGlass).ToArray();
    }

    public IMountableSeat CreateSeat(IMountable mountable, string seatId, SeatConfig config) =>
        new SmallCabinSeat(mountable, seatId, config);

    public void DidMount(EntityAgent passenger) => RestoreDoorPose();
    public void DidUnmount(EntityAgent passenger) => RestoreDoorPose();

    public override void OnEntityDespawn(EntityDespawnData despawn)
    {
        GondolaCabinVisualRuntime.Unregister(this);
        SmallCabinMovingFrame.Unregister(this);
        if (Api.Side == EnumAppSide.Server)
            GondolaCableCarModSystem.For(Api)?.SmallRuntime?.Unregister(this);
        // Clearing the array keeps a second despawn from unregistering again.
        foreach (var listener in listeners) if (listener is not null) WatchedAttributes.UnregisterListener(listener);
        Array.Clear(listeners);
        base.OnEntityDespawn(despawn);
    }
}

internal sealed class SmallCabinSeat(
    IMountable mountable, string seatId, SeatConfig config)
    : EntityRideableSeat(mountable, seatId, config)
{
    /// <summary>
    /// Dismount puts the passenger at a fixed cabin-local point, turned by the cabin's collision
    /// yaw and moved to the cabin's position.
    /// </summary>
    protected override void tryTeleportToFreeLocation()
    {
        if (Passenger is null) return;
        var exit = GondolaCabinPlatformPhysics.ToWorldPoint(
            Entity.Pos.XYZ, SmallCabinLayout.CollisionYaw(Entity.Pos.Yaw),
            SmallCabinCollision.DismountPosition);
        Passenger.TeleportToDouble(exit.X, exit.Y, exit.Z, null);
    }

    public override void DidMount(EntityAgent passenger)
    {
        base.DidMount(passenger);
        (Entity as EntitySmallGondolaCabin)?.RestoreDoorPose();
        float yaw = EntityGondolaCabin.RiderYaw(Entity.Pos.Yaw, Config.MountRotation.Y);
        if (passenger is EntityPlayer rider)
            EntityGondolaCabin.ApplyRiderYaw(rider, yaw);
        // For the local player the mouse yaw is set too, so the camera faces the seat direction at
        // once.
        if (passenger.Api is ICoreClientAPI client &&
            client.World.Player.Entity.EntityId == passenger.EntityId)
            client.Input.MouseYaw = yaw;
    }

    /// <summary>
    /// Uses the passenger's sitboatidle animation when it has one, otherwise none.
    /// </summary>
    public override AnimationMetaData? SuggestedAnimation =>
        Passenger?.Properties?.Client?.AnimationsByMetaCode.TryGetValue(
            "sitboatidle", out var sitting) == true ? sitting : null;
}
