/*
 * Exposes one bed module inside a cabin as a mountable that is also its own single seat, so the
 * game's mount system can place a player on it. A private unplaced BlockEntityBed, set to face
 * east and given the bed block's height, supplies the pose, animation, eye position and angle
 * mode. SeatPosition recomputes that pose from module space through cabin space into the world on
 * every read. Mounting is gated by the cabin's current-bed and server occupancy checks, and
 * unmounting ends bed rest and may move the player to the module's exit. MountableToTreeAttributes
 * stores cabin and module ids that Resolve reads back to find the same seat.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar
{
    // Presents each bed module of a cabin as a distinct mountable target.
    internal sealed class LargeBedSeat : EntitySeat, IMountable, IMountableSeat
    {
        /// <summary>
        /// Written as the class name by MountableToTreeAttributes and required by Resolve.
        /// </summary>
        internal const string MountClass = "gondolacablecar-large-bed";
        private readonly EntityLargeGondolaCabin cabin;
        private readonly IMountableSeat[] seats;
        /// <summary>
        /// A single instance reused by every SeatPosition read, so a returned position changes on
        /// the next read.
        /// </summary>
        private readonly EntityPos position = new EntityPos();
        private static readonly AccessTools.FieldRef<BlockEntityBed, BlockFacing> Facing =
            AccessTools.FieldRefAccess<BlockEntityBed, BlockFacing>("facing");
        private static readonly AccessTools.FieldRef<BlockEntityBed, float> BedHeight =
            AccessTools.FieldRefAccess<BlockEntityBed, float>("y2");
        internal readonly LargeHouseModulePlacement Placement;
        internal readonly BlockBed Block;
        private readonly BlockEntityBed native;

        internal LargeBedSeat(EntityLargeGondolaCabin cabin, LargeHouseModulePlacement placement, BlockBed block)
            : base(null, "large-bed-" + placement.Id.ToString("N"), new SeatConfig { Controllable = false })
        {
            this.cabin = cabin;
            Placement = placement;
            Block = block;
            mountedEntity = this;
            seats = new IMountableSeat[] { this };
            native = new BlockEntityBed { Block = block };
            native.Pos = new BlockPos(0, 0, 0);
            // A fixed east facing gives a stable module-local pose that SeatPosition then turns by
            // the placement and cabin yaw.
            Facing(native) = BlockFacing.EAST;
            BedHeight(native) = LargeBedFurniture.Height(block);
        }

        public override Entity Entity => cabin;
        public override EntityPos SeatPosition
        {
            get
            {
                // The native pose is relative to a block at the origin; subtracting 0.5 on X and Z
                // centres it on the cell, and the cell's floor height is added to Y.
                var pose = native.SeatPosition;
                double floor = LargeHouseWallFixtures.Floor(Placement.Cell);
                var pitched = new Vec3d(pose.X - .5, pose.Y + floor, pose.Z - .5);
                // ToWorld is applied twice: first with the cell's layout X/Z and the placement's
                // quarter turns (rotation 1 gives π/2), then with the cabin position and yaw.
                var rolled = LargeHousePicking.ToWorld(pitched, new Vec3d(LargeHouseLayout.X(Placement.Cell), 0,
                    LargeHouseLayout.Z(Placement.Cell)), Placement.Rotation * GameMath.PI * .5f);
                var pelvis = LargeHousePicking.ToWorld(rolled, cabin.Pos.XYZ, cabin.Pos.Yaw);
                position.Dimension = cabin.Pos.Dimension;
                LargeWorldCoordinates.SetInternal(position, pelvis);
                // Both rotations are subtracted from the native yaw and the result wrapped into
                // [0, 2π); native yaw π with rotation 1 and cabin yaw 0 gives π/2.
                position.Yaw = (float)GameMath.Mod(pose.Yaw - cabin.Pos.Yaw - Placement.Rotation * GameMath.PI * .5f, GameMath.TWOPI);
                position.Pitch = position.Roll = 0;
                return position;
            }
        }
        public override Matrixf RenderTransform => null;
        public override AnimationMetaData SuggestedAnimation => native.SuggestedAnimation;
        public override Vec3f LocalEyePos => native.LocalEyePos;
        public override EnumMountAngleMode AngleMode => native.AngleMode;
        public override float FpHandPitchFollow => native.FpHandPitchFollow;
        bool IMountableSeat.SkipIdleAnimation => native.SkipIdleAnimation;

        public override bool CanMount(EntityAgent passenger)
        {
            // Needs a living, unmounted player, an empty seat and the cabin's current bed; only
            // the server also requires house-use state to record this player on the module.
            return passenger is EntityPlayer player && player.Alive && Passenger == null
                && player.MountedOn == null && cabin.IsCurrentBed(Placement.Id)
                && (cabin.Api.Side != EnumAppSide.Server || cabin.HouseUse.IsOccupiedBy(Placement.Id, player.PlayerUID));
        }

        public override void DidMount(EntityAgent passenger)
        {
            base.DidMount(passenger);
            // Body, position and server yaw all take the seat yaw so that the player lies along
            // the bed.
            passenger.Pos.Yaw = passenger.BodyYaw = SeatPosition.Yaw;
            passenger.BodyYawServer = SeatPosition.Yaw;
            cabin.Api.Event.TriggerEntityMounted(passenger, this);
        }

        public override void DidUnmount(EntityAgent passenger)
        {
            // Captured before the base call so that the comparison sees the passenger as it was on
            // entry; bed rest ends only for that passenger.
            bool wasPassenger = Passenger == passenger;
            if (wasPassenger) cabin.EndBedRest(Placement.Id, passenger);
            base.DidUnmount(passenger);
            if (!wasPassenger) return;
            // Server only, and only for a living player: the exit is the cell's X, just above the
            // floor, at the layout's dismount Z, turned into world space by the cabin pose.
            if (DoTeleportOnUnmount && cabin.Api.Side == EnumAppSide.Server && passenger.Alive)
            {
                double floor = LargeHouseWallFixtures.Floor(Placement.Cell);
                Vec3d exit = LargeHousePicking.ToWorld(new Vec3d(LargeHouseLayout.X(Placement.Cell), floor + .01,
                    LargeHouseLayout.DismountZ(Placement.Cell)), cabin.Pos.XYZ, cabin.Pos.Yaw);
                passenger.TeleportToDouble(exit.X, exit.Y, exit.Z);
            }
            cabin.Api.Event.TriggerEntityUnmounted(passenger, this);
        }

        public override void MountableToTreeAttributes(TreeAttribute tree)
        {
            base.MountableToTreeAttributes(tree);
            tree.SetString("className", MountClass);
            tree.SetLong("entityIdMount", cabin.EntityId);
            // Cabin identity and module id are written in "N" form because Resolve parses them
            // with that exact format.
            tree.SetString("cabin", cabin.CabinIdentity.ToString("N"));
            tree.SetString("module", Placement.Id.ToString("N"));
        }

        internal static IMountableSeat Resolve(IWorldAccessor world, TreeAttribute tree)
        {
            // Returns null on a wrong class name, unparsable or empty ids, a missing or non-cabin
            // entity, or a cabin whose identity differs, so a reused entity id is rejected.
            if (tree.GetString("className") != MountClass
                || !Guid.TryParseExact(tree.GetString("cabin"), "N", out var cabin)
                || cabin == Guid.Empty
                || !Guid.TryParseExact(tree.GetString("module"), "N", out var module)
                || module == Guid.Empty
                || !(world.GetEntityById(tree.GetLong("entityIdMount", 0)) is EntityLargeGondolaCabin bearer)
                || bearer.CabinIdentity != cabin) return null;
            return bearer.GetBedSeat(module);
        }

        IMountableSeat[] IMountable.Seats => seats;
        EntityPos IMountable.Position => SeatPosition;
        /// <summary>
        /// There is no pitch step, controller or controls; AnyMounted reports only whether
        /// Passenger is set.
        /// </summary>
        double IMountable.StepPitch => 0;
        bool IMountable.AnyMounted() => Passenger != null;
        Entity IMountable.Controller => null;
        Entity IMountable.OnEntity => cabin;
        EntityControls IMountable.ControllingControls => null;
    }
}
