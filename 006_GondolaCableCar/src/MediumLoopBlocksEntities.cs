/*
 * Ties a medium-loop station's power blocks into the mechanical power network and gives the
 * geometry their construction sites and built structures use. The power block draws its connector
 * faces, name, collision and selection from a `BlockEntityMediumLoopStructure` at its position; on
 * the server that entity samples its consumer every 250 ms and feeds the result into the medium
 * circuits, which return the resistance the consumer then applies. `MediumLoopModelGeometry`
 * filters a shape whose elements are each tagged with a stage code, and `MediumLoopSiteGeometry`
 * uses it to turn a site's plan revision and built stages into collision cells and reserved
 * positions. `MediumLoopPower` derives drive resistance and total power from a circuit's cabins
 * and station caches.
 */
namespace GondolaCableCar;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class BlockMediumLoopPower : BlockGondolaPower
{
    public override bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forblock) =>
        MediumLoopMechanicalPorts.InputFace(Variant["port"], face);

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        // With no structure entity, or when `MediumLoopControl.Cell` rejects this position, the
        // block falls back to the generic station-kit name.
        MediumLoopStructureRecord structure = (world.BlockAccessor.GetBlockEntity(pos) as BlockEntityMediumLoopStructure)?.Structure;
        return structure != null && MediumLoopControl.Cell(structure, pos) ?
            MediumLoopControl.Name(world, structure) :
            Lang.Get("gondolacablecar:item-kit-medium-loop-station");
    }

    /// <summary>
    /// A position without a structure entity gets no collision boxes at all.
    /// </summary>
    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor accessor, BlockPos pos) =>
        (accessor.GetBlockEntity(pos) as BlockEntityMediumLoopStructure)?.Boxes() ?? Array.Empty<Cuboidf>();

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor accessor, BlockPos pos) =>
        MediumLoopControl.Selection(
            (accessor.GetBlockEntity(pos) as BlockEntityMediumLoopStructure)?.Structure,
            pos,
            GetCollisionBoxes(accessor, pos));

    /// <summary>
    /// While the player holds the route planner this returns false, so the planner's own handling
    /// is not taken over by the station control.
    /// </summary>
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer player, BlockSelection selection) =>
        !ItemRoutePlanner.IsHeldBy(player) && MediumLoopControl.Interact(world, player, selection);

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        // Removal of unconnected structure parts runs only on the server.
        if (world.Side == EnumAppSide.Server)
            MediumLoopStructureRemoval.TryRemoveUnconnected(world, pos, byPlayer);
    }
}

public sealed class BlockEntityMediumLoopPower : BlockEntityMediumLoopStructure
{
    /// <summary>
    /// Zero means no tick listener is registered; `Cleanup` relies on this.
    /// </summary>
    long listener;
    StationPowerAxleRenderer lowerAxle, sideAxle;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Server)
        {
            // The server only samples power and returns early, so axle renderers exist only on the
            // client.
            listener = RegisterGameTickListener(Sample, 250);
            return;
        }
        if (api is ICoreClientAPI client && GetBehavior<BEBehaviorMediumLoopConsumer>() is { } consumer)
        {
            string port = Block.Variant["port"];
            // Every port except "roof" draws the lower axle.
            if (port != "roof")
                lowerAxle = new(client, Pos, consumer, false, 0, true,
                    "shapes/block/medium-loop-power-axle-bottom.json");
            // Only the four compass ports get a side axle; its rotation index is east 0, south 1,
            // west 2, north 3, so "west" reaches the default arm and gets 2.
            if (port is "north" or "east" or "south" or "west")
                sideAxle = new(
                    client,
                    Pos,
                    consumer,
                    true,
                    port switch { "north" => 3, "east" => 0, "south" => 1, _ => 2 },
                    false,
                    "shapes/block/small-poweraxle.json");
        }
    }

    void Sample(float dt)
    {
        // Sampling waits until both the structure record and the consumer behaviour are present.
        if (Structure is not { } structure ||
            GetBehavior<BEBehaviorMediumLoopConsumer>() is not { } consumer)
            return;
        var mod = GondolaCableCarModSystem.For(Api);
        // Circuit state is only sampled while the circuit store is writable.
        if (mod?.MediumCircuits?.Writable != true) return;
        // An unconnected consumer reports network id 0 and not fully loaded; the resistance
        // written to `resistance` becomes the consumer's resistance for the next network update.
        mod.MediumCircuits.SamplePower(
            structure.Id, Block.Variant["port"], mod.Config, consumer.Network != null,
            consumer.Network?.fullyLoaded ?? false, consumer.Network?.networkId ?? 0,
            consumer.TrueSpeed, Api.World.ElapsedMilliseconds, out float resistance);
        consumer.Resistance = resistance;
    }

    /// <summary>
    /// Zeroing the listener and nulling the renderers means a second call, such as unload followed
    /// by removal, does nothing again.
    /// </summary>
    void Cleanup()
    {
        if (listener != 0) { UnregisterGameTickListener(listener); listener = 0; }
        lowerAxle?.Dispose(); lowerAxle = null;
        sideAxle?.Dispose(); sideAxle = null;
    }
    public override void OnBlockUnloaded() { Cleanup(); base.OnBlockUnloaded(); }
    public override void OnBlockRemoved() { Cleanup(); base.OnBlockRemoved(); }
}

/// <summary>
/// Filtered views of one shape where every element belongs to exactly one construction stage.
/// </summary>
internal sealed class MediumLoopModelGeometry
{
    readonly Shape source;
    readonly ConstructionProfile profile;
    readonly Dictionary<string, string> groups;
    readonly HashSet<string> wheelGroups;

    internal MediumLoopModelGeometry(
        Shape source, ConstructionProfile profile, IReadOnlyDictionary<string, string> groups)
    {
        this.source = source.Clone();
        this.profile = profile;
        this.groups = new(groups, StringComparer.Ordinal);
        var valid = profile.Stages.Select(s => s.Code).ToHashSet(StringComparer.Ordinal);
        // Stages with a roller code count as wheel groups, which `Built` leaves out when
        // `staticOnly` is set.
        wheelGroups = profile.Stages.Where(s => s.RollerCode != null).Select(s => s.Code)
            .ToHashSet(StringComparer.Ordinal);
        var names = this.source.Elements.Select(e => e.Name).ToArray();
        // Requires non-blank, unique element names, exactly one mapping entry per element, each
        // naming a known stage, and every stage used by at least one element; a profile with three
        // stages whose elements use only two fails the `SetEquals` check.
        if (names.Any(string.IsNullOrWhiteSpace) || names.Distinct(StringComparer.Ordinal).Count() != names.Length ||
            this.groups.Count != names.Length || names.Any(n => !this.groups.TryGetValue(n, out string g) || !valid.Contains(g)) ||
            !this.groups.Values.ToHashSet(StringComparer.Ordinal).SetEquals(valid))
            throw new ArgumentException("Medium structure has incomplete or inconsistent build-group mapping.");
    }

    internal Shape Built(IReadOnlySet<string> completed, bool staticOnly = false)
    {
        ValidateCompleted(completed);
        return Select(stage => completed.Contains(stage) && (!staticOnly || !wheelGroups.Contains(stage)));
    }

    internal Shape Assembly(string stageCode, bool includeControlPreview = false)
    {
        if (!profile.Stages.Any(s => s.Code == stageCode))
            throw new ArgumentException("Unknown medium build stage.", nameof(stageCode));
        // Only the given stage is included, except that previewing "control-axle" also shows the
        // "control-body" and "control" elements.
        return Select(stage => stage == stageCode || (includeControlPreview && stageCode == "control-axle" &&
            (stage == "control-body" || stage == "control")));
    }

    internal Dictionary<CollisionCell, Cuboidf[]> BuiltCollision(IReadOnlySet<string> completed, int heading)
    {
        // Heading counts eighths of a turn, so 0 to 7.
        if (heading is < 0 or > 7) throw new ArgumentOutOfRangeException(nameof(heading));
        var elements = Built(completed).Elements;
        // For the station profile, control-axle elements get no collision.
        if (profile.Code == "medium-loop-station")
            elements = elements.Where(e => groups[e.Name] != "control-axle").ToArray();
        return SmallStructureAssets.BuildMap(elements, heading);
    }

    void ValidateCompleted(IReadOnlySet<string> completed)
    {
        if (completed.Any(code => !profile.Stages.Any(s => s.Code == code)))
            throw new ArgumentException("Unknown completed medium construction stage.", nameof(completed));
    }

    Shape Select(Func<string, bool> include)
    {
        var shape = source.Clone();
        // The include test receives each element's stage code, not its name.
        shape.Elements = shape.Elements.Where(e => include(groups[e.Name])).ToArray();
        return shape;
    }
}

internal static class MediumLoopSiteGeometry
{
    /// <summary>
    /// A turnaround whose station side is negative is turned half around; heading 6 with side -1
    /// gives (6 + 4) % 8 = 2.
    /// </summary>
    internal static int VisualHeading(ConstructionSiteState site) =>
        (site.Heading + (site.ProfileCode == "medium-loop-turnaround" && site.StationSide < 0 ? 4 : 0)) % 8;

    internal static MediumLoopStructureRecord Record(ConstructionSiteState site)
    {
        if (!MediumLoopConstructionProfiles.TryKind(site.ProfileCode, out var kind))
            throw new ArgumentException("Not a medium-loop construction site.");
        return new() {
            Id = site.SiteId, Kind = kind, X = site.X, Y = site.Y, Z = site.Z, Dimension = site.Dimension,
            Heading = site.Heading, StationId = site.StationId, StationSide = site.StationSide,
            PlannedPreviousStructureId = site.PlannedPreviousId,
        };
    }

    internal static MediumLoopModelGeometry Model(ConstructionSiteState site, Func<string, Shape> load)
    {
        var profile = MediumLoopConstructionProfiles.For(site);
        // The shape key is the profile code plus "-legacy" for plate-mount profiles before plan
        // revision 4 or the high tower before revision 3, so a high tower at revision 2 loads the
        // legacy shape.
        var original = load(profile.Code + (
            MediumLoopConstructionProfiles.UsesPlateMounts(site.ProfileCode) && site.PlanRevision < 4 ? "-legacy" : site.ProfileCode == "medium-loop-high-tower" && site.PlanRevision < 3 ? "-legacy" : ""));
        var shape = original.Clone();
        // From revision 3 on, the station shape drops all control parts and the high tower drops
        // its maintenance platform.
        if (site.ProfileCode == "medium-loop-station" && site.PlanRevision >= 3)
            shape.Elements = shape.Elements.Where(e =>
                !e.Name.StartsWith("control/", StringComparison.Ordinal) &&
                !e.Name.StartsWith("control-body/", StringComparison.Ordinal) &&
                !e.Name.StartsWith("control-axle/", StringComparison.Ordinal)).ToArray();
        if (site.ProfileCode == "medium-loop-high-tower" && site.PlanRevision >= 3)
            shape.Elements = shape.Elements.Where(e => !e.Name.StartsWith(
                "maintenance-platform/", StringComparison.Ordinal)).ToArray();
        // For these profiles the part of each element name before the first '/' is replaced by the
        // group `ConstructionShapeGroups.Group` picks, so every name needs a '/'.
        if (site.ProfileCode is "medium-loop-entry" or "medium-loop-tower" or "medium-loop-high-tower")
        {
            profile = MediumLoopConstructionProfiles.For(site);
            shape = shape.Clone();
            foreach (var element in shape.Elements)
            {
                string group = ConstructionShapeGroups.Group(site, element.Name);
                int first = element.Name.IndexOf('/');
                element.Name = group + element.Name[first..];
            }
        }
        // An element's stage is its name up to the first '/', so a name like "base/leg" maps to
        // "base".
        return new(shape, profile,
            shape.Elements.ToDictionary(e => e.Name, e => e.Name[..e.Name.IndexOf('/')], StringComparer.Ordinal));
    }

    internal static Dictionary<CollisionCell, Cuboidf[]> Built(ConstructionSiteState site, Func<string, Shape> load) =>
        Model(site, load).BuiltCollision(
            site.Built.Select(r => r.StageCode).ToHashSet(StringComparer.Ordinal), VisualHeading(site));

    internal static Dictionary<CollisionCell, Cuboidf[]> Assembly(ConstructionSiteState site, Func<string, Shape> load)
    {
        // With no stage left to build there is no assembly to collide with.
        if (site.NextStage() is not { } stage)
            return new Dictionary<CollisionCell, Cuboidf[]>();
        return SmallStructureAssets.BuildMap(
            Model(site, load).Assembly(stage.Code, true).Elements,
            VisualHeading(site));
    }

    internal static BlockPos[] Reserved(ConstructionSiteState site, Func<string, Shape> load)
    {
        if (!MediumLoopGeometry.ValidHeading(Record(site))) throw new ArgumentException("Invalid medium-loop heading.");
        var stages = ConstructionProfiles.For(site).Stages.Select(s => s.Code).ToHashSet(StringComparer.Ordinal);
        // Reservation covers the cells of every stage, built or not, plus the origin cell even
        // where it holds no box, with duplicates removed.
        return Model(site, load).BuiltCollision(stages, VisualHeading(site)).Keys
            .Append(new CollisionCell(0, 0, 0)).Distinct()
            .Select(c => new BlockPos(site.X + c.X, site.Y + c.Y, site.Z + c.Z, site.Dimension))
            .ToArray();
    }
}

internal static class MediumLoopPower
{
    /// <summary>
    /// The load multiplier is clamped to at least 1, so a multiplier of 0.3 still yields the full
    /// active resistance.
    /// </summary>
    internal static float DriveResistance(GondolaCableCarConfig config, MediumCircuitRecord circuit) =>
        (float)(config.ActiveStationResistance * Math.Max(1, MediumCircuitRules.LoadMultiplier(circuit.Cabins)));

    internal static float Resistance(GondolaCableCarConfig config, MediumCircuitRecord circuit)
    {
        if (!Driving(circuit)) return config.IdleStationResistance;
        return SharedMechanicalDriveLoad.Resistance(DriveResistance(config, circuit), Caches(circuit));
    }

    /// <summary>
    /// A circuit drives only with a non-zero direction, at least one cabin, no pending
    /// redistribution and motion not paused; otherwise stations see idle resistance.
    /// </summary>
    static bool Driving(MediumCircuitRecord circuit) => circuit.Direction != 0 &&
        circuit.Cabins.Count > 0 && !circuit.NeedsRedistribution && !circuit.MotionPaused;

    /// <summary>
    /// Passes the torque for the current speed and the driving flag to the port cache and returns
    /// its result.
    /// </summary>
    internal static bool Sample(
        StationPowerCache cache, string port, GondolaCableCarConfig config, MediumCircuitRecord circuit,
        bool connected, bool fullyLoaded, long network, float speed, long now) =>
        cache.SampleDrivePort(port, connected, fullyLoaded, network, speed,
            SharedMechanicalDriveLoad.Torque(DriveResistance(config, circuit), speed), Driving(circuit), now);

    internal static double Total(MediumCircuitRecord circuit) => SharedMechanicalDriveLoad.Power(Caches(circuit));

    /// <summary>
    /// Only stations supply caches; a ceiling station contributes just its control caches, while
    /// other stations add their own `Power` cache first.
    /// </summary>
    static IEnumerable<StationPowerCache> Caches(MediumCircuitRecord circuit) =>
        circuit.Structures.Where(s => MediumLoopGeometry.IsStation(s.Kind))
            .SelectMany(s => s.Kind == MediumLoopStructureKind.CeilingStation ? s.ControlPower.Values :
                s.ControlPower.Values.Prepend(s.Power));
}
