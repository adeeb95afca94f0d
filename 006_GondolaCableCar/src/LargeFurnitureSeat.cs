/*
 * Lets a player sit on a seat furniture module placed inside a large gondola cabin, with the cabin
 * entity acting as the mount. The seat position and the rider's facing are worked out from the
 * module's cell and quarter-turn rotation and the cabin's position and yaw. They are recomputed
 * each time SeatPosition is read. Mounting saves the player's yaw limits and unmounting restores
 * them, and on the server a live rider is then teleported to the cell's dismount point.
 * MountableToTreeAttributes stores the cabin and module identity, and Resolve finds the same seat
 * again from that data.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
namespace GondolaCableCar;

internal sealed class LargeFurnitureSeat(EntityLargeGondolaCabin cabin, LargeHouseModulePlacement placement)
    : EntitySeat, IMountable
{
    internal const string MountClass = "gondolacablecar-large-seat";
    internal const double SittingPoseOffset = 0.3875;

    private readonly EntityLargeGondolaCabin cabin = cabin;
    internal readonly LargeHouseModulePlacement Placement = placement;
    private readonly EntityPos position = new();
    private readonly IMountableSeat[] seats = [];
    /// <summary>
    /// The seat height comes from the resolved seat furniture. If none resolves, it falls back to
    /// 10/16 = 0.625 blocks.
    /// </summary>
    private readonly double height = LargeSeatFurniture.Resolve(cabin.Api, placement.ItemCode ?? placement.BlockCode) is { } seat
        ? LargeSeatFurniture.Height(seat) : 10d / 16d;
    private AngleConstraint? previousBody;
    private AngleConstraint? previousHead;

    public override Entity Entity => cabin;
    /// <summary>
    /// Faces the rider opposite the cabin yaw, turned by the module's quarter-turns, wrapped to [0,
    /// 2π). Example: cabin yaw 0 and rotation 1 give π − π/2 = π/2.
    /// </summary>
    internal float RiderYaw => (float)GameMath.Mod(
        MathF.PI - cabin.Pos.Yaw - Placement.Rotation * (MathF.PI / 2), 2 * MathF.PI);
    public override EntityPos SeatPosition
    {
        get
        {
            // The cell centre at floor plus seat height is moved back by SittingPoseOffset in the
            // seat's own frame. That point is then rotated and moved into world space by the
            // cabin's yaw and position.
            var floor = LargeHouseWallFixtures.Floor(Placement.Cell);
            var local = new Vec3d(LargeHouseLayout.X(Placement.Cell), floor + height, LargeHouseLayout.Z(Placement.Cell));
            var sitting = new Vec3d(0, 0, -SittingPoseOffset);
            var facing = LargeHousePicking.ToWorld(sitting,
                local, Placement.Rotation * (MathF.PI / 2));
            var absolute = LargeHousePicking.ToWorld(
                facing, cabin.Pos.XYZ, cabin.Pos.Yaw);
            // The same EntityPos instance is filled and returned on every read, so callers share
            // one object.
            position.Dimension = cabin.Pos.Dimension;
            LargeWorldCoordinates.SetInternal(position, absolute);
            position.Yaw = RiderYaw;
            position.Pitch = 0;
            position.Roll = 0;
            // Reading the position also re-applies the rider's yaw, so the rider keeps facing
            // along the seat as the cabin turns.
            if (Passenger is EntityPlayer player)
                EntityGondolaCabin.ApplyRiderYaw(player, RiderYaw);
            return position;
        }
    }
    public override Vintagestory.API.Client.Matrixf? RenderTransform => null;
    public override EnumMountAngleMode AngleMode => EnumMountAngleMode.FixateYaw;
    public override float FpHandPitchFollow => 1;
    public override AnimationMetaData SuggestedAnimation =>
        Passenger?.Properties?.Client?.AnimationsByMetaCode is { } animations
        && animations.TryGetValue("sitboatidle", out var animation) ? animation : null;

    /// <summary>
    /// The cabin must report this module as its current house seat. This stops mounting on a module
    /// the cabin no longer treats as a seat.
    /// </summary>
    public override bool CanMount(EntityAgent passenger) =>
        passenger is EntityPlayer player && player.Alive && Passenger is null
        && player.MountedOn is null && cabin.IsCurrentHouseSeat(Placement.Id);

    /// <summary>
    /// The dismount point sits 0.01 above the cell's floor, at the cell's dismount Z offset.
    /// </summary>
    internal Vec3d DismountLocal =>
        new(LargeHouseLayout.X(Placement.Cell),
            LargeHouseWallFixtures.Floor(Placement.Cell) + 0.01,
            LargeHouseLayout.DismountZ(Placement.Cell));

    public override void DidMount(EntityAgent passenger)
    {
        if (passenger is EntityPlayer player)
        {
            // The limits are captured before base.DidMount, and DidUnmount restores them.
            previousBody = player.BodyYawLimits;
            previousHead = player.HeadYawLimits;
        }
        base.DidMount(passenger);
        if (passenger is EntityPlayer player2) EntityGondolaCabin.ApplyRiderYaw(player2, RiderYaw);
        // Only the local player's client sets the mouse yaw, so the camera starts out facing along
        // the seat.
        if (passenger.Api is ICoreClientAPI client && client.World.Player!.Entity == passenger)
            client.Input.MouseYaw = RiderYaw;
        cabin.Api.Event.TriggerEntityMounted(passenger, this);
    }

    public override void DidUnmount(EntityAgent passenger)
    {
        // This is checked before base.DidUnmount runs. A passenger that was not seated here gets
        // no restore, teleport or unmount event.
        var wasMounted = Passenger == passenger;
        base.DidUnmount(passenger);
        if (!wasMounted) return;
        if (passenger is EntityPlayer player)
        {
            player.BodyYawLimits = previousBody;
            player.HeadYawLimits = previousHead;
        }
        previousBody = null;
        previousHead = null;
        // The teleport runs only on the server and only for a living passenger.
        if (DoTeleportOnUnmount && cabin.Api.Side == EnumAppSide.Server && passenger.Alive)
        {
            var target = LargeHousePicking.ToWorld(DismountLocal, cabin.Pos.XYZ, cabin.Pos.Yaw);
            passenger.TeleportToDouble(target.X, target.Y, target.Z);
        }
        cabin.Api.Event.TriggerEntityUnmounted(passenger, this);
    }

    public override void MountableToTreeAttributes(TreeAttribute tree)
    {
        base.MountableToTreeAttributes(tree);
        tree.SetString("className", MountClass);
        tree.SetLong("entityIdMount", cabin.EntityId);
        // The identifiers are written in "N" format, which is the format Resolve parses with
        // TryParseExact.
        tree.SetString("cabin", cabin.CabinIdentity.ToString("N"));
        tree.SetString("module", Placement.Id.ToString("N"));
    }

    internal static IMountableSeat? Resolve(IWorldAccessor world, TreeAttribute tree)
    {
        // Any mismatch returns null: the class name, a malformed or empty cabin or module Guid, a
        // missing entity or one of the wrong type, or a cabin whose identity differs from the
        // stored one.
        if (tree.GetString("className", null) != MountClass
            || !Guid.TryParseExact(tree.GetString("cabin", null), "N", out var cabinId)
            || cabinId == Guid.Empty
            || !Guid.TryParseExact(tree.GetString("module", null), "N", out var moduleId)
            || moduleId == Guid.Empty
            || world.GetEntityById(tree.GetLong("entityIdMount")) is not EntityLargeGondolaCabin cabin
            || cabin.CabinIdentity != cabinId) return null;
        return cabin.GetHouseSeat(moduleId);
    }

    /// <summary>
    /// The seat exposes no sub-seats, no controller and no controls, so it only carries a rider and
    /// never steers the cabin.
    /// </summary>
    IMountableSeat[] IMountable.Seats => seats;
    EntityPos IMountable.Position => SeatPosition;
    double IMountable.StepPitch => 0;
    bool IMountable.AnyMounted() => Passenger is not null;
    Entity IMountable.Controller => null!;
    Entity IMountable.OnEntity => cabin;
    EntityControls IMountable.ControllingControls => null!;
}
