/*
 * Measures and creates small-system cables between two structures' rollers, and handles the
 * two-click player flow that picks those rollers. TryMeasure resolves both port positions and runs
 * the shared span calculation with sag limits halved. TryCreate builds on it to produce the cable
 * record. Handle records the first roller on the player's watched attributes and, on a second
 * roller, asks the server construction system to toggle the cable.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class SmallCableGeometry
{
    /// <summary>
    /// On success the record gets a fresh 32-hex-digit id, the measured sag, and a spool count from
    /// the approximate length; on failure cable stays null and reason comes from TryMeasure.
    /// </summary>
    internal static bool TryCreate(
        SmallStructureRecord first, string firstPort, SmallStructureRecord second, string secondPort,
        GondolaCableCarConfig config, out SmallCableRecord? cable, out string? reason)
    {
        cable = null;
        if (!TryMeasure(first, firstPort, second, secondPort, config, out var geometry, out reason)) return false;
        cable = new SmallCableRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            StructureA = first.Id, PortA = firstPort, StructureB = second.Id, PortB = secondPort,
            Sag = geometry.Sag, PaidSpools = SmallCircuitRules.Spools(geometry.ApproximateLength)
        };
        return true;
    }

    internal static bool TryMeasure(
        SmallStructureRecord first, string firstPort, SmallStructureRecord second, string secondPort,
        GondolaCableCarConfig config, out RouteEdgeRecord geometry, out string? reason)
    {
        geometry = new RouteEdgeRecord();
        if (first.Id == second.Id || first.Dimension != second.Dimension)
        {
            reason = "Choose different structures in the same dimension.";
            return false;
        }

        Vec3d a, b;
        try
        {
            a = SmallStructureGeometry.Port(first, firstPort);
            b = SmallStructureGeometry.Port(second, secondPort);
        }
        catch (ArgumentException)
        {
            // Port throws ArgumentException for a name that is not one of the structure's rollers.
            reason = "Select a small-system roller.";
            return false;
        }
        // Copies the span, grade and sample settings, but halves the sag ratio and sag bounds for
        // the smaller system.
        var smallConfig = new GondolaCableCarConfig
        {
            MinSpanBlocks = config.MinSpanBlocks, MaxSpanBlocks = config.MaxSpanBlocks,
            MaxGrade = config.MaxGrade, SagRatio = config.SagRatio * .5,
            MinSagBlocks = config.MinSagBlocks * .5, MaxSagBlocks = config.MaxSagBlocks * .5,
            CableSampleSpacing = config.CableSampleSpacing
        };
        // Linking a station to its own entry or turnaround, in either order, lowers the minimum
        // span to at most 1.5 and passes the approach flag to the span check.
        bool approach = MatchesStationApproach(first, second) || MatchesStationApproach(second, first);
        if (approach) smallConfig.MinSpanBlocks = Math.Min(smallConfig.MinSpanBlocks, 1.5);
        return CableGeometry.TryCalculateSpan(a, b, smallConfig, out geometry, out reason, approach);
    }

    private static bool MatchesStationApproach(SmallStructureRecord station, SmallStructureRecord other)
        => station.Kind == SmallStructureKind.Station && other.StationId == station.Id &&
           other.Kind is SmallStructureKind.Entry or SmallStructureKind.Turnaround;

    /// <summary>
    /// Eight corners of the cabin box around a cable point, same sizes as the corridor body;
    /// negative margin counts as 0 and lifts the top by at most 0.125. Index = side × 4 + forward ×
    /// 2 + level, so even indices are bottom corners.
    /// </summary>
    internal static Vec3d[] CabinCorners(Vec3d cable, double yaw, double margin)
    {
        double half = .75 + Math.Max(0, margin);
        double bottom = cable.Y - 3.625 - Math.Max(0, margin);
        double top = cable.Y - 1.125 + Math.Min(.125, Math.Max(0, margin));
        var corners = new Vec3d[8];
        int i = 0;
        foreach (double side in new[] { -half, half })
        foreach (double forward in new[] { -1.125 - Math.Max(0, margin), 1.125 + Math.Max(0, margin) })
        foreach (double y in new[] { bottom, top })
            corners[i++] = new Vec3d(
                cable.X + side * Math.Cos(yaw) - forward * Math.Sin(yaw),
                y,
                cable.Z + side * Math.Sin(yaw) + forward * Math.Cos(yaw));
        return corners;
    }
}

internal static class SmallCableInteraction
{
    /// <summary>
    /// Returns false only when the block is not a small structure and no small selection is
    /// pending; every other case is consumed, with rejections reported only to server players.
    /// </summary>
    internal static bool Handle(EntityPlayer player, BlockPos pos, BlockSelection? hit)
    {
        var world = player.World;
        var blockEntity = world.BlockAccessor.GetBlockEntity(pos) as BlockEntitySmallStructure;
        var selection = GondolaUtil.ReadSpoolSelection(player);
        var selectedMarker = player.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool");
        // A pending selection belongs to the small system only when its marker has system = 1.
        bool selectedSmall = selection.IsSet && selectedMarker?.GetInt("system", 0) == 1;
        if (blockEntity?.Structure == null && !selectedSmall) return false;
        if (blockEntity?.Structure == null)
        {
            if (GondolaUtil.ResolveCableNode(world, pos) != null) Reject("Small and large cable systems cannot be connected.");
            return true;
        }
        if (selection.IsSet && !selectedSmall)
        {
            Reject("Small and large cable systems cannot be connected.");
            return true;
        }
        string? port = hit?.HitPosition == null ? null : SmallCircuitConnections.PickRoller(
            blockEntity.Structure, hit.HitPosition.AddCopy(pos.X, pos.Y, pos.Z));
        if (port == null) { Reject("Attach the cable directly to the roller."); return true; }
        var system = GondolaCableCarModSystem.For(world);
        var circuit = system?.SmallCircuits?.FindStructure(blockEntity.Structure.Id)
            ?? system?.ClientSmallCircuits.FindStructure(blockEntity.Structure.Id);
        if (!selection.IsSet)
        {
            // The first click stores circuit id, structure id and revision, falling back to the
            // block entity's circuit id and revision 0, then marks the roller port on the marker
            // and dirties the path so it syncs.
            GondolaUtil.WriteSpoolSelection(player,
                new CableSpoolSelection(circuit?.CircuitId ?? blockEntity.CircuitId, blockEntity.Structure.Id, circuit?.Revision ?? 0));
            var marker = player.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool")!;
            marker.SetInt("system", 1);
            marker.SetString("port", port);
            player.WatchedAttributes.MarkPathDirty("gondolacablecarSpool");
            GondolaUtil.Notify(player.Player, "First cable connector selected.");
            ConstructionSounds.Cable(world, pos);
        }
        else if (selection.NodeId == blockEntity.Structure.Id)
        {
            Reject("Select a roller on a different small structure.");
        }
        else
        {
            ConstructionSounds.Cable(world, pos);
            // Only the server toggles the cable, reading the first port back from the marker.
            if (player.Player is Vintagestory.API.Server.IServerPlayer server)
                system?.SmallConstruction?.Toggle(server,
                    new SmallPortId(selection.NodeId!, selectedMarker?.GetString("port", string.Empty) ?? string.Empty),
                    new SmallPortId(blockEntity.Structure.Id, port));
        }
        return true;

        void Reject(string reason)
        {
            if (player.Player is Vintagestory.API.Server.IServerPlayer server)
                server.SendIngameError("small-cable", reason);
        }
    }
}
