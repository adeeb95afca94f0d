/*
 * Shared helpers for gondola code. They send a chat notice, store two per-player selections
 * (route, node, revision) in entity watched attributes, and resolve a clicked block to its cable
 * node block entity. The remaining helpers do grid math: snapping yaw to quarter turns, checking
 * horizontal span, and rotating or adding block offsets. Each Read/Write/Clear trio must use the
 * same attribute key, or selections written by one will not be found by the other.
 */
using System.Text.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal static class GondolaUtil
{
    /// <summary>
    /// Sends nothing unless the player is a server player.
    /// </summary>
    internal static void Notify(IPlayer player, string message)
    {
        if (player is IServerPlayer serverPlayer) serverPlayer.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
    }

    internal static PlannerSelection ReadPlannerSelection(EntityAgent entity)
    {
        var state = entity.WatchedAttributes.GetTreeAttribute("gondolacablecarPlanner");
        // Returns the struct default when no planner tree is stored.
        return state == null ? default : new PlannerSelection(state.GetString("routeId"), state.GetString("nodeId"), state.GetLong("revision"));
    }

    internal static void WritePlannerSelection(EntityAgent entity, PlannerSelection selection)
    {
        var state = new TreeAttribute();
        state.SetString("routeId", selection.RouteId);
        state.SetString("nodeId", selection.NodeId);
        state.SetLong("revision", selection.Revision);
        entity.WatchedAttributes.SetAttribute("gondolacablecarPlanner", state);
        // Marking the path dirty lets the watched-attribute change sync; without it the new value
        // is not flagged for sending.
        entity.WatchedAttributes.MarkPathDirty("gondolacablecarPlanner");
    }

    internal static void ClearPlannerSelection(EntityAgent entity)
    {
        entity.WatchedAttributes.RemoveAttribute("gondolacablecarPlanner");
        entity.WatchedAttributes.MarkPathDirty("gondolacablecarPlanner");
    }

    internal static CableSpoolSelection ReadSpoolSelection(EntityAgent entity)
    {
        var state = entity.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool");
        // Returns the struct default when no spool tree is stored.
        return state == null ? default : new CableSpoolSelection(state.GetString("routeId"), state.GetString("nodeId"), state.GetLong("revision"));
    }

    internal static void WriteSpoolSelection(EntityAgent entity, CableSpoolSelection selection)
    {
        var state = new TreeAttribute();
        state.SetString("routeId", selection.RouteId);
        state.SetString("nodeId", selection.NodeId);
        state.SetLong("revision", selection.Revision);
        entity.WatchedAttributes.SetAttribute("gondolacablecarSpool", state);
        entity.WatchedAttributes.MarkPathDirty("gondolacablecarSpool");
    }

    internal static void ClearSpoolSelection(EntityAgent entity)
    {
        entity.WatchedAttributes.RemoveAttribute("gondolacablecarSpool");
        entity.WatchedAttributes.MarkPathDirty("gondolacablecarSpool");
    }

    /// <summary>
    /// A structure part or station power port redirects through its MasterPosition, so clicking any
    /// piece of a multiblock yields its cable node. Anything else, or a master that is not a cable
    /// node, gives null.
    /// </summary>
    internal static BlockEntityCableNode?
        ResolveCableNode(IWorldAccessor world, BlockPos selectedPos) =>
        world.BlockAccessor.GetBlockEntity(selectedPos) switch
        {
            BlockEntityCableNode node => node,
            BlockEntityStructurePart part => world.BlockAccessor.GetBlockEntity(part.MasterPosition) as
                BlockEntityCableNode,
            BlockEntityStationPowerPort port => world.BlockAccessor.GetBlockEntity(port.MasterPosition) as
                BlockEntityCableNode,
            _ => null
        };

    /// <summary>
    /// Yaw is wrapped into 0..2π, divided by π/2 and rounded, and the outer Mod folds 4 back to 0.
    /// For example, 6.2 rad gives 3.95, which rounds to 4 and ends as 0.
    /// </summary>
    internal static int CardinalQuarterTurns(float yawRadians) =>
        GameMath.Mod((int)Math.Round(GameMath.Mod(yawRadians, GameMath.TWOPI) / (double)GameMath.PIHALF), 4);

    internal static bool ExceedsHorizontalSpan(RouteNodeRecord first, BlockPos second, double maximumDistance)
    {
        // Nodes in different dimensions always count as too far apart.
        if (first.Dimension != second.dimension) return true;
        double x = second.X - first.X;
        double z = second.Z - first.Z;
        // Compares only X and Z, using squared distances. The small tolerance lets a span exactly
        // at the limit pass: dx 3, dz 4 with limit 5 gives 25, which is not above 25.000001.
        return x * x + z * z > maximumDistance * maximumDistance + 0.000001;
    }

    internal static bool ExceedsHorizontalSpan(RouteNodeRecord first, RouteNodeRecord second, double maximumDistance) =>
        ExceedsHorizontalSpan(first, second.BlockPosition, maximumDistance);

    /// <summary>
    /// Mod normalises negative turns, so -1 acts as 3. One turn maps (x, z) to (-z, x). Y is never
    /// changed.
    /// </summary>
    internal static BlockPos RotateOffset(BlockPos offset, int quarterTurns, int dimension = 0) =>
        GameMath.Mod(quarterTurns, 4) switch
        {
            1 => new(-offset.Z, offset.Y, offset.X, dimension),
            2 => new(-offset.X, offset.Y, -offset.Z, dimension),
            3 => new(offset.Z, offset.Y, -offset.X, dimension),
            _ => new(offset.X, offset.Y, offset.Z, dimension)
        };

    /// <summary>
    /// The result keeps the origin's dimension and ignores the offset's.
    /// </summary>
    internal static BlockPos AddOffset(BlockPos origin, BlockPos offset) =>
        new(origin.X + offset.X, origin.Y + offset.Y, origin.Z + offset.Z, origin.dimension);
}
