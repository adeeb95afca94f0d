/*
 * Rideable seat for the gondola cabin entity. Right after a rider mounts, it restores the cabin's
 * animated pose and turns the rider to the seat's facing. On dismount it places the passenger just
 * outside the seat, toward the cabin's own position. It reports a sitting animation only if the
 * passenger defines one.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>
/// Rideable seat that handles seat push-out, default mount anim, and posture preservation.
/// </summary>
internal sealed class GondolaCabinSeat : EntityRideableSeat
{
    private const string SittingAnimation = "sitboatidle";

    internal GondolaCabinSeat(IMountable mountable, string seatId, SeatConfig config)
        : base(mountable, seatId, config)
    {
    }

    public override void DidMount(EntityAgent entityAgent)
    {
        base.DidMount(entityAgent);

        if (Entity is EntityGondolaCabin cabin)
        {
            cabin.RestoreAnimatedPoseAfterMount();
        }

        // The rider's yaw comes from the cabin's yaw and the seat's configured mount rotation.
        float riderYaw = EntityGondolaCabin.RiderYaw(Entity.Pos.Yaw, config.MountRotation.Y);

        if (entityAgent is EntityPlayer player)
        {
            EntityGondolaCabin.ApplyRiderYaw(player, riderYaw);
        }

        // Only the client that controls this rider also gets its mouse yaw set, so that client's
        // view starts at the new yaw.
        if (entityAgent.Api is ICoreClientAPI capi
            && capi.World.Player.Entity.EntityId == entityAgent.EntityId)
        {
            capi.Input.MouseYaw = riderYaw;
        }
    }

    protected override void tryTeleportToFreeLocation()
    {
        Entity passenger = Passenger;
        if (passenger == null)
        {
            base.tryTeleportToFreeLocation();
            return;
        }

        Vec3d seatPos = SeatPosition.XYZ;
        Vec3d bucketPos = Entity.Pos.XYZ;
        double dx = bucketPos.X - seatPos.X;
        double dz = bucketPos.Z - seatPos.Z;
        double horizontalLength = System.Math.Sqrt(dx * dx + dz * dz);

        // When the seat is directly over the cabin origin there is no horizontal direction to
        // normalize, so the base placement is used.
        if (horizontalLength < 0.001)
        {
            base.tryTeleportToFreeLocation();
            return;
        }

        // Example: seat at X 0, Z 0 and cabin at X 3, Z 4 gives length 5, so the passenger lands
        // at X 0.39, Z 0.52, just above the cabin's Y.
        passenger.TeleportToDouble(
            seatPos.X + ((dx / horizontalLength) * 0.65),
            bucketPos.Y + 0.01,
            seatPos.Z + ((dz / horizontalLength) * 0.65));
    }

    public override AnimationMetaData? SuggestedAnimation
    {
        get
        {
            Dictionary<string, AnimationMetaData>? byMetaCode = Passenger?.Properties?.Client?.AnimationsByMetaCode;
            // Returns null when there is no passenger or it has no "sitboatidle" animation.
            if (byMetaCode != null && byMetaCode.TryGetValue(SittingAnimation, out AnimationMetaData? sitting) && sitting != null)
            {
                return sitting;
            }
            return null;
        }
    }
}
