/*
 * Mechanical-power consumer behavior for the lower extruder cell. It tells the network which way
 * the cell faces, reports a load that depends on whether the extruder can work, and sets its spin
 * axis from the block's side variant. The block entity's server tick uses DrivePresent to decide
 * whether the sampled speed counts. UpdateAxis runs here on Initialize and again each time the
 * block entity reads saved attributes.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar;

public sealed class BEBehaviorCableExtruderConsumer : BEBehaviorMPConsumer
{
    public BEBehaviorCableExtruderConsumer(BlockEntity entity) : base(entity)
    {
    }

    // A drive is present on a valid network with finite speed and torque and a
    // non-zero torque.
    internal static bool DrivePresent(MechanicalNetwork? network) =>
        network is { Valid: true } &&
        float.IsFinite(network.Speed) &&
        float.IsFinite(network.NetworkTorque) &&
        Math.Abs(network.NetworkTorque) > 1e-8f;

    /// <summary>
    /// Points at an empty model, so the behavior adds no mesh of its own.
    /// </summary>
    protected override CompositeShape GetShape() => new() { Base = new("gondolacablecar", "block/empty") };
    public override BlockFacing OutFacingForNetworkDiscovery
    {
        // For example, with side north DriveSide gives east, so toolward is the east neighbour and
        // opposite is the west neighbour. If the east block has a connector facing back at this
        // cell, east is returned; otherwise the west block is checked for a connector pointing
        // east.
        get
        {
            var toolward = BlockCableExtruder.DriveSide(Blockentity.Block);
            var opposite = Position.AddCopy(toolward.Opposite);
            // A drive at the tool connector wins; never create competing
            // directed networks. Otherwise only the required opposite drive
            // records a healthy lower-block link.
            if (Api.World.BlockAccessor.GetBlock(Position.AddCopy(toolward)) is not IMechanicalPowerBlock tool ||
                !tool.HasMechPowerConnectorAt(
                    Api.World, Position.AddCopy(toolward), toolward.Opposite, (BlockMPBase)Blockentity.Block))
                return Api.World.BlockAccessor.GetBlock(opposite) is IMechanicalPowerBlock drive &&
                    drive.HasMechPowerConnectorAt(Api.World, opposite, toolward, (BlockMPBase)Blockentity.Block)
                    ? toolward : toolward.Opposite;
            return toolward;
        }
    }
    /// <summary>
    /// While the extruder can work the load is the configured active resistance, otherwise the idle
    /// one; 0.2 and 0.0005 apply when the mod system or its config is unavailable.
    /// </summary>
    public override float GetResistance()
    {
        var extruder = (BlockEntityCableExtruder)Blockentity;
        var config = Api?.ModLoader?.GetModSystem<GondolaCableCarModSystem>()?.Config;
        return extruder.CanWork
            ? config?.CableExtruderActiveResistance ?? 0.2f
            : config?.CableExtruderIdleResistance ?? 0.0005f;
    }

    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);
        UpdateAxis();
    }
    /// <summary>
    /// Each horizontal component becomes its negative magnitude and Y is zero. An east drive side
    /// (1,0,0) and a west one (-1,0,0) both give [-1,0,0], so opposite sides spin with the same
    /// sign.
    /// </summary>
    internal void UpdateAxis()
    {
        var axis = BlockCableExtruder.DriveSide(Blockentity.Block).Normali;
        AxisSign = [-Math.Abs(axis.X), 0, -Math.Abs(axis.Z)];
    }
}
