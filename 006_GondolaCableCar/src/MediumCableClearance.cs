/*
 * Works out which block cells a medium-loop cable span and the cabins hanging from it pass
 * through, and traces the cable's sampled path between two structure ports. It also gates cable
 * installation on a corridor obstacle scan, spool payment and loop revision checks.
 * MediumCableInstallation builds its corridor through MediumCableCorridor.ForPlan and works on a
 * private copy of the circuit. Refresh must be called until the scan reports no remaining work and
 * no obstacles before TryInstall can succeed. Any Changed call forces another clean Refresh.
 * MediumCableInteraction.Handle runs the two-click spool flow: the first click stores the chosen
 * roller port in the player's watched attributes, and the second click starts construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal static class MediumCableCorridor
{
    /// <summary>
    /// Lower bound for the cable's radius in ForPlan. With CableDiameterBlocks 0.25, half the
    /// diameter is 0.125, so 0.18 is used instead.
    /// </summary>
    internal const double CableAbove = 0.18;

    internal static IReadOnlyList<BlockPos> ForPlan(
        MediumCablePlan plan,
        GondolaCableCarConfig config)
    {
        // ToDictionary throws if two structures share an Id, and the indexers below throw if
        // either cable end is missing from the circuit.
        var structures = plan.Circuit.Structures.ToDictionary(s => s.Id);
        MediumLoopStructureRecord a = structures[plan.Cable.StructureA],
            b = structures[plan.Cable.StructureB];
        var segment = MediumCircuitSectionGeometry.Cable(plan.Cable, a, b);
        // The corridor filter uses the second point and the second-to-last point as inward
        // directions, so the segment needs at least two points. With exactly two, each end's
        // inward point is the opposite end.
        Vec3d start = segment.Points[0], end = segment.Points[^1];
        // Cells are trimmed at both ends so the swept boxes do not spill behind the cable's
        // endpoints into the structures themselves.
        return Build(
                segment,
                a.Dimension,
                config.CabinClearanceMargin,
                config.ClearanceSampleSpacing,
                Math.Max(CableAbove, config.CableDiameterBlocks * 0.5))
            .Where(p => InsideEndpoint(p, start, segment.Points[1]) &&
                InsideEndpoint(p, end, segment.Points[^2]))
            .ToArray();
    }

    /// <summary>
    /// Only X and Z are used. The test is the dot product of the cell-centre offset with the inward
    /// direction, plus half the L1 length of that direction as slack. For an endpoint at (0,0) and
    /// inward (2,0): cell X=0 gives 0.5·2+1=2 (kept), and cell X=-1 gives -1+1=0 (dropped). If
    /// inward equals endpoint in XZ, every cell is dropped.
    /// </summary>
    internal static bool InsideEndpoint(BlockPos cell, Vec3d endpoint, Vec3d inward)
    {
        double x = inward.X - endpoint.X, z = inward.Z - endpoint.Z;
        return (cell.X + 0.5 - endpoint.X) * x +
            (cell.Z + 0.5 - endpoint.Z) * z + 0.5 *
            (Math.Abs(x) + Math.Abs(z)) > 1e-9;
    }

    internal static IReadOnlyList<BlockPos> Build(
        SmallPathSegment segment,
        int dimension,
        double margin,
        double spacing = 0.5,
        double cableRadius = CableAbove)
    {
        // Accepted ranges are margin 0 to 2, spacing strictly positive, and cableRadius zero or
        // more, all finite, so NaN and infinities are rejected.
        if (!double.IsFinite(margin) || margin is < 0 or > 2 ||
            !double.IsFinite(spacing) || spacing <= 0 ||
            !double.IsFinite(cableRadius) || cableRadius < 0)
            throw new ArgumentOutOfRangeException(nameof(margin));

        var hanger = GondolaCorridorProfiles.HangerEnvelope(margin);
        var cabin = GondolaCorridorProfiles.CurrentCabinVerticalEnvelope(margin);
        var result = new List<BlockPos>();
        var seen = new HashSet<BlockPos>();
        // Each polyline leg is sampled at s=0..step inclusive, so the joint between two legs is
        // sampled twice. The seen set removes the duplicate cells. Example: a leg of length 2.1
        // with spacing 0.5 gives ceil(4.2)=5 steps, which is six samples at t=0, 0.2, …, 1.
        for (int p = 1; p < segment.Points.Length; p++)
        {
            var a = segment.Points[p - 1];
            var b = segment.Points[p];
            int step = Math.Max(1, (int)Math.Ceiling(a.DistanceTo(b) / spacing));
            for (int s = 0; s <= step; s++)
            {
                double t = (double)s / step;
                var center = new Vec3d(
                    a.X + (b.X - a.X) * t,
                    a.Y + (b.Y - a.Y) * t,
                    a.Z + (b.Z - a.Z) * t);
                // Each sample adds three axis-aligned boxes: a cube of half-size cableRadius
                // around the cable point, the hanger envelope box, and the cabin envelope box
                // whose horizontal half-width is 1.5 plus the margin.
                Add(
                    center,
                    cableRadius,
                    cableRadius,
                    ref result,
                    ref seen,
                    dimension);
                Add(
                    center.AddCopy(0, hanger.MinimumRelative, 0),
                    hanger.MaximumHorizontal,
                    hanger.MaximumRelative,
                    ref result,
                    ref seen,
                    dimension);
                Add(
                    center.AddCopy(0, cabin.MinimumRelative, 0),
                    1.5 + margin,
                    cabin.MaximumRelative,
                    ref result,
                    ref seen,
                    dimension);
            }
        }
        return result;
    }

    /// <summary>
    /// Covers every integer cell whose floored coordinate lies between the floors of centre−extent
    /// and centre+extent, inclusive. With centre X 3.4 and extent 0.18 this is only column 3; with
    /// X 3.9 it is columns 3 and 4. Result keeps first-insertion order.
    /// </summary>
    private static void Add(
        Vec3d center,
        double horizontal,
        double vertical,
        ref List<BlockPos> result,
        ref HashSet<BlockPos> seen,
        int dimension)
    {
        for (int x = (int)Math.Floor(center.X - horizontal);
            x <= (int)Math.Floor(center.X + horizontal);
            x++)
            for (int y = (int)Math.Floor(center.Y - vertical);
                y <= (int)Math.Floor(center.Y + vertical);
                y++)
                for (int z = (int)Math.Floor(center.Z - horizontal);
                    z <= (int)Math.Floor(center.Z + horizontal);
                    z++)
                {
                    var cell = new BlockPos(x, y, z, dimension);
                    if (seen.Add(cell)) result.Add(cell);
                }
    }
}

internal static class MediumCableGeometry
{
    /// <summary>
    /// Each raw port is replaced by its tower guide contact, aimed at the other end's raw port, and
    /// kept as is when Contact returns null.
    /// </summary>
    internal static (Vec3d A, Vec3d B) FreeEnds(
        MediumLoopStructureRecord a,
        string portA,
        MediumLoopStructureRecord b,
        string portB)
    {
        Vec3d rawA = MediumLoopGeometry.Port(a, portA), rawB = MediumLoopGeometry.Port(b, portB);
        return (MediumTowerGuides.Contact(a, portA, rawB) ?? rawA,
            MediumTowerGuides.Contact(b, portB, rawA) ?? rawB);
    }

    /// <summary>
    /// Two checks run in order. The span between raw ports is first validated with the full config.
    /// It is then recomputed between the guided free ends, which replaces span, using a config
    /// where only the listed fields are copied and MinSpanBlocks is lowered to 0.2.
    /// </summary>
    internal static bool Measure(
        MediumLoopStructureRecord a,
        string portA,
        MediumLoopStructureRecord b,
        string portB,
        GondolaCableCarConfig config,
        out RouteEdgeRecord span,
        out string reason)
    {
        if (!CableGeometry.TryCalculateSpan(
                MediumLoopGeometry.Port(a, portA),
                MediumLoopGeometry.Port(b, portB),
                config,
                out span,
                out reason)) return false;
        (Vec3d freeA, Vec3d freeB) = FreeEnds(a, portA, b, portB);
        var transitionConfig = new GondolaCableCarConfig
        {
            MinSpanBlocks = .2,
            MaxSpanBlocks = config.MaxSpanBlocks,
            MaxGrade = config.MaxGrade,
            SagRatio = config.SagRatio,
            MinSagBlocks = config.MinSagBlocks,
            MaxSagBlocks = config.MaxSagBlocks,
            CableSampleSpacing = config.CableSampleSpacing,
        };
        if (!CableGeometry.TryCalculateSpan(
                freeA,
                freeB,
                transitionConfig,
                out span,
                out reason)) return false;
        // GeometryRevision 1 makes Samples take the guided path, so the measured length includes
        // the straight transitions from each raw port to its free end. The length is the sum of
        // chords between samples 0.25 apart and overwrites span.ApproximateLength.
        Vec3d[] points = Samples(
            new MediumLoopCableRecord
            {
                PortA = portA,
                PortB = portB,
                Sag = span.Sag,
                GeometryRevision = 1,
            },
            a,
            b,
            .25);
        span.ApproximateLength = points.Zip(
            points.Skip(1),
            (p, q) => p.DistanceTo(q)).Sum();
        return true;
    }

    /// <summary>
    /// Cables with revision 0 or marked BuiltIn use one sagging span between the raw ports. Other
    /// cables are built from a straight raw A to free A leg, the sagging free A to free B span, and
    /// a straight free B to raw B leg.
    /// </summary>
    internal static Vec3d[] Samples(
        MediumLoopCableRecord cable,
        MediumLoopStructureRecord a,
        MediumLoopStructureRecord b,
        double spacing)
    {
        Vec3d rawA = MediumLoopGeometry.Port(a, cable.PortA),
            rawB = MediumLoopGeometry.Port(b, cable.PortB);
        if (cable.GeometryRevision == 0 || cable.BuiltIn)
            return CableGeometry.SampleSpan(rawA, rawB, cable.Sag, spacing).ToArray();
        (Vec3d freeA, Vec3d freeB) = FreeEnds(a, cable.PortA, b, cable.PortB);
        var result = new List<Vec3d>();
        // A point within 1e-6 blocks of the previous point (squared 1e-12) is skipped, so the
        // shared joints between legs appear once.
        void Append(IEnumerable<Vec3d> points)
        {
            foreach (Vec3d p in points)
                if (result.Count == 0 || result[^1].SquareDistanceTo(p) > 1e-12) result.Add(p);
        }
        // A transition leg is added only when the guide moved the end by more than 1e-6 blocks.
        if (rawA.SquareDistanceTo(freeA) > 1e-12)
            Append(CableGeometry.SampleSpan(rawA, freeA, 0, spacing));
        Append(CableGeometry.SampleSpan(freeA, freeB, cable.Sag, spacing));
        if (rawB.SquareDistanceTo(freeB) > 1e-12)
            Append(CableGeometry.SampleSpan(freeB, rawB, 0, spacing));
        return result.ToArray();
    }
}

/// <summary>
/// The store is not touched until TryInstall. Until then all changes go to a deep copy of the
/// plan's circuit. The expected map holds circuit ids and the revisions that must still match when
/// the replacement is written.
/// </summary>
internal sealed class MediumCableInstallation
{
    private readonly MediumCircuitStore store;
    private readonly MediumCircuitRecord candidate;
    private readonly MediumLoopCableRecord cable;
    private readonly Dictionary<string, long> expected;
    private readonly CableObstacleScan scan;
    private bool scanned, clear;
    internal bool Completed { get; private set; }
    internal int RequiredSpools => cable.PaidSpools;
    /// <summary>
    /// Stays true until the first Refresh, and afterwards while the scan still has queued work or
    /// missing columns.
    /// </summary>
    internal bool HasMoreWork => !scanned || scan.HasMoreWork ||
        scan.MissingColumns.Count > 0;

    internal MediumCableInstallation(
        MediumCircuitStore store,
        MediumCablePlan plan,
        GondolaCableCarConfig config) : this(
            store,
            plan,
            MediumCableCorridor.ForPlan(plan, config))
    { }

    internal MediumCableInstallation(
        MediumCircuitStore store,
        MediumCablePlan plan,
        IEnumerable<BlockPos> corridor)
    {
        this.store = store;
        // Serializer.DeepClone copies the record through protobuf-net. Single throws if the plan's
        // cable id is absent or appears twice.
        candidate = Serializer.DeepClone(plan.Circuit);
        cable = candidate.Cables.Single(c => c.Id == plan.Cable.Id);
        cable.ClearanceValid = false;
        expected = new(plan.Expected);
        scan = new(cable.Id, cable.StructureA, cable.Sag, corridor);
        // An empty corridor is rejected, because the scan could never prove that a real path is
        // clear.
        if (scan.CandidateCount == 0) throw new ArgumentException(
            "Cable clearance requires a nonempty corridor.",
            nameof(corridor));
    }

    /// <summary>
    /// A block change inside the corridor goes to the scan and clears the clear flag, so a fresh
    /// Refresh must pass again before installing. Once installed, changes are ignored.
    /// </summary>
    internal void Changed(BlockPos position)
    {
        if (Completed) return;
        scan.Changed(position);
        clear = false;
    }

    internal IReadOnlyList<BlockPos> Refresh(
        Func<BlockPos, bool?> obstacle,
        int budget = 512)
    {
        if (Completed) return [];
        var found = scan.Refresh(obstacle, budget);
        scanned = true;
        // The corridor counts as clear only when this pass found no obstacles and nothing remains
        // to scan. A budget-limited partial pass never sets it.
        clear = found.Count == 0 && !HasMoreWork;
        return found;
    }

    /// <summary>
    /// Checks run in a fixed order. Scan state comes first, then loop locks and revisions, then
    /// authorization, then spool reservation. Everything is rechecked while the reservation is
    /// held. The store replacement comes last. Commit runs only after the store accepts the new
    /// circuit, and every earlier return leaves the using block without Commit.
    /// </summary>
    internal bool TryInstall(
        IEnumerable<ItemSlot> slots,
        bool creative,
        Func<bool> authorized,
        Func<string, bool> locked,
        out string reason)
    {
        reason = "The medium cable corridor has not been cleared.";
        if (Completed || !scanned || !clear || HasMoreWork) return false;
        // Holds only if the store is writable and every expected circuit is unlocked, still
        // present, at the same revision, and either has no cabins or has direction 0 and a
        // stationary speed. With an empty expected map, only Writable matters.
        bool LoopLocked()
        {
            return store.Writable && expected.All(pair =>
                !locked(pair.Key) &&
                    store.Find(pair.Key) is { } c &&
                    c.Revision == pair.Value &&
                    (c.Cabins.Count == 0 ||
                        (c.Direction == 0 &&
                            GondolaLiftingRules.Stationary(c.Speed))));
        }
        if (!LoopLocked())
        {
            reason = "The medium loop changed. Please select the cable again.";
            return false;
        }
        if (!authorized())
        {
            reason = "The cable is outside your reach or build permissions.";
            return false;
        }
        // Creative players pay nothing, and the cable then records 0 paid spools.
        int required = creative ? 0 : cable.PaidSpools;
        if (!SmallSpoolPayment.TryReserve(slots, required, out var payment))
        {
            reason = $"This span requires {required} gondola cable spools.";
            return false;
        }
        using (payment)
        {
            if (!LoopLocked() || !authorized() || !clear || HasMoreWork)
            {
                reason = "The medium loop changed during cable installation.";
                return false;
            }
            // A fresh clone is marked valid, so candidate stays unchanged if TryReplace fails and
            // the install is tried again.
            var next = Serializer.DeepClone(candidate);
            MediumLoopCableRecord selected = next.Cables.Single(c => c.Id == cable.Id);
            selected.ClearanceValid = true;
            selected.PaidSpools = required;
            if (!store.TryReplace(expected, [next], out reason)) return false;
            payment.Commit();
            Completed = true;
            return true;
        }
    }
}

internal static class MediumCableInteraction
{
    /// <summary>
    /// Stored under "system" in the spool attribute tree to mark a selection as belonging to the
    /// medium loop.
    /// </summary>
    internal const int SystemCode = 2;

    /// <summary>
    /// A medium structure block entity is used first. Otherwise the cable node is looked up in the
    /// client or server circuit store for this side, and only a structure with AdoptedNode set is
    /// returned.
    /// </summary>
    internal static MediumLoopStructureRecord Resolve(IWorldAccessor world, BlockPos pos)
    {
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityMediumLoopStructure medium)
            return medium.Structure;
        if (GondolaUtil.ResolveCableNode(world, pos) is not { } node) return null;
        var system = GondolaCableCarModSystem.For(world);
        MediumCircuitRecord circuit = world.Side != EnumAppSide.Server
            ? system?.ClientMediumCircuits?.FindStructure(node.NodeId)
            : system?.MediumCircuits?.FindStructure(node.NodeId);
        return circuit?.Structures.SingleOrDefault(s =>
            s.Id == node.NodeId && s.AdoptedNode != null);
    }

    /// <summary>
    /// Adoption only applies to a route with exactly one node, no edges and no cabin, where that
    /// node has the given id and passes the eligibility check. Otherwise the result is null.
    /// </summary>
    internal static MediumLoopStructureRecord Candidate(RouteRecord source, string id)
        => source is
        {
            Nodes.Count: 1,
            Edges.Count: 0,
            Cabin: { Exists: false, EntityId: 0 }
        } && source.Nodes[0].NodeId == id &&
            MediumSingleSupportAdoption.Eligible(source.Nodes[0])
            ? MediumSingleSupportAdoption.Convert(source.Nodes[0])
            : null;

    /// <summary>
    /// Stations and turnarounds offer no roller choice. Otherwise the port whose nearest roller
    /// centre is closest to the hit wins, within 0.8 blocks (0.64 squared). The strict comparison
    /// keeps the earlier port on a tie. Example: distances 0.5 and 0.7 pick the first port.
    /// </summary>
    internal static string PickRoller(MediumLoopStructureRecord structure, Vec3d hit)
    {
        if (MediumLoopGeometry.IsStation(structure.Kind) || MediumLoopGeometry.IsTurnaround(structure.Kind))
            return null;
        string result = null;
        double best = 0.8 * 0.8;
        foreach (string port in MediumLoopGeometry.Ports(structure.Kind))
        {
            double distance = RollerCenters(structure, port).Min(p => p.SquareDistanceTo(hit));
            if (distance < best)
            {
                best = distance;
                result = port;
            }
        }
        return result;
    }

    internal static IEnumerable<Vec3d> RollerCenters(
        MediumLoopStructureRecord structure,
        string port)
    {
        // The entry roller sits 0.25 below the port point. Guide-supported kinds add two more
        // rollers at local X −4 for "left" (4 otherwise), 3/16 below cable height, and ±1.35 to
        // the side.
        yield return MediumLoopGeometry.Port(structure, port).AddCopy(0, -0.25, 0);
        if (MediumTowerGuides.Supported(structure.Kind))
        {
            foreach (int side in new[] { -1, 1 })
                yield return MediumLoopGeometry.LocalToWorld(
                    structure,
                    port == "left" ? -4 : 4,
                    MediumLoopGeometry.CableHeight(structure.Kind) - 3.0 / 16,
                    side * 1.35);
        }
    }

    /// <summary>
    /// Returns false only when the block is no medium structure and no medium spool selection is
    /// active, so other handlers can take the click. Every other path returns true, including
    /// silent refusals.
    /// </summary>
    internal static bool Handle(
        EntityPlayer player,
        BlockPos pos,
        BlockSelection hit)
    {
        void Error(string text)
        {
            if (player.Player is IServerPlayer server)
                server.SendIngameError("medium-loop-cable", text);
        }

        IWorldAccessor world = player.World;
        MediumLoopStructureRecord structure = Resolve(world, pos);
        var parsed = GondolaUtil.ReadSpoolSelection(player);
        ITreeAttribute attr = player.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool");
        bool systemSelected = parsed.IsSet && attr?.GetInt("system") == SystemCode;
        if (structure == null && !systemSelected) return false;
        var system = GondolaCableCarModSystem.For(world);
        bool adopts = false;
        // A plain single-support route node becomes an adoption candidate only while a medium
        // selection is active and the planner is available.
        if (structure == null && systemSelected && MediumLoopAvailability.Planner &&
            GondolaUtil.ResolveCableNode(world, pos) is { } node)
        {
            RouteRecord source = world.Side != EnumAppSide.Server
                ? system?.ClientRoutes.FindNode(node.NodeId) is { } found ? found.Item1 : null
                : system?.RouteManager?.GetRouteForNode(node.RouteId, node.NodeId);
            structure = Candidate(source, node.NodeId);
            adopts = structure != null;
        }
        // A structure was found but the active spool selection belongs to a different cable
        // system.
        if (structure == null || parsed.IsSet && !systemSelected)
        {
            Error("Medium loop, back-and-forth and small cables cannot be mixed.");
            return true;
        }
        if (hit?.HitPosition == null) return true;
        Vec3d abs = hit.HitPosition.AddCopy(pos.X, pos.Y, pos.Z);
        string port = PickRoller(structure, abs);
        if (port == null)
        {
            Error("Attach the cable directly to an entry or support roller.");
            return true;
        }
        // A wrong dimension, a hit beyond picking range plus 0.25 from the eye, or no build access
        // ends the click without a message.
        if (player.Pos.Dimension != structure.Dimension ||
            player.Pos.XYZ.AddCopy(player.LocalEyePos).SquareDistanceTo(abs) >
                Math.Pow(player.Player.WorldData.PickingRange + .25, 2) ||
            !world.Claims.TryAccess(player.Player, pos,
                EnumBlockAccessFlags.BuildOrBreak))
            return true;
        if (!parsed.IsSet)
        {
            MediumCircuitRecord circuit = system?.MediumCircuits?.FindStructure(structure.Id) ??
                system?.ClientMediumCircuits?.FindStructure(structure.Id);
            if (circuit == null)
            {
                Error("This medium loop connector is not registered yet.");
                return true;
            }
            // The selection is written before the tree is read back, so the system code and port
            // are added to the tree it created. MarkPathDirty then syncs them to the client.
            GondolaUtil.WriteSpoolSelection(player, new CableSpoolSelection(
                circuit.CircuitId,
                structure.Id,
                circuit.Revision));
            var tree = player.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool");
            tree.SetInt("system", SystemCode);
            tree.SetString("port", port);
            player.WatchedAttributes.MarkPathDirty("gondolacablecarSpool");
            GondolaUtil.Notify(player.Player, "First cable connector selected.");
        }
        else if (player.Player is IServerPlayer manager)
        {
            // The selection is set here, and set selections of another system already returned
            // above, so attr holds this system's data and is non-null.
            string first = attr.GetString("port", string.Empty);
            if (adopts)
            {
                MediumCircuitRecord circuit = system?.MediumCircuits?.FindStructure(
                    parsed.NodeId);
                if (circuit == null || circuit.Structures.Count >=
                        system.Config.MaxNodesPerRoute)
                {
                    Error("The selected medium loop is unavailable or full.");
                    return true;
                }
                // The candidate structure must be in the first structure's circuit before
                // TryPrepare can validate a connection to it. Route adoption is attempted only
                // after that check passes.
                circuit.Structures.Add(structure);
                if (!MediumCircuitConnections.TryPrepare(
                        circuit,
                        new(parsed.NodeId, first),
                        new(structure.Id, port),
                        system.Config,
                        out _,
                        out string reason))
                {
                    Error(reason);
                    return true;
                }
                if (system.RouteManager == null ||
                    !system.RouteManager.TryAdoptSingleSupport(
                        manager,
                        structure.Id,
                        circuit.CircuitId,
                        out reason))
                {
                    Error(reason ?? "The support cannot be adopted yet.");
                    return true;
                }
            }
            system?.MediumConstruction?.Begin(
                manager,
                new(parsed.NodeId, first),
                new(structure.Id, port));
        }
        // The sound plays after both the first selection and a server-side second click.
        ConstructionSounds.Cable(world, pos);
        return true;
    }
}
