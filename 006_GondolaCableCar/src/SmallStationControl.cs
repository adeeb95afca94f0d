using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar;

/// <summary>
/// Where a small floor station puts its control lever and its power port, and which side they
/// face. Stations turn in quarter turns (heading / 2); the lever stands beside the platform and the
/// power port one block further out, both on the station's right.
/// </summary>
internal static class SmallStationControl
{
    private static readonly string[] Sides = { "east", "south", "west", "north" };

    internal static string Side(int heading) => Sides[GameMath.Mod(heading / 2, 4)];

    internal static CollisionCell Offset(int heading) => Rotate(new BlockPos(-2, 0, 2), heading);

    internal static CollisionCell PowerOffset(int heading) => Rotate(new BlockPos(-3, 0, 2), heading);

    private static CollisionCell Rotate(BlockPos local, int heading)
    {
        BlockPos turned = GondolaUtil.RotateOffset(local, heading / 2);
        return new CollisionCell(turned.X, turned.Y, turned.Z);
    }

    /// <summary>The station record behind a floor lever or port, or a ceiling control.</summary>
    internal static SmallStructureRecord? Station(IBlockAccessor accessor, BlockPos pos) =>
        accessor.GetBlockEntity(pos) switch
        {
            BlockEntitySmallStructure floor => floor.Structure,
            BlockEntitySmallStationControl ceiling => ceiling.Structure,
            _ => null
        };
}

/// <summary>The lever of a small floor station; also the interaction of the ceiling control.</summary>
public sealed class BlockSmallStationControl : BlockGondolaStructure
{
    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor accessor, BlockPos pos)
        => ControlSelectionTolerance.Expand(base.GetSelectionBoxes(accessor, pos));

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        var station = SmallStationControl.Station(world.BlockAccessor, pos);
        var system = GondolaCableCarModSystem.For(world);
        var circuit = world.Side == EnumAppSide.Server ? system?.SmallCircuits?.FindStructure(station?.Id ?? "") : system?.ClientSmallCircuits.FindStructure(station?.Id ?? "");
        string direction = circuit is null ? Variant["state"] : circuit.Direction > 0 ? "forward" : circuit.Direction < 0 ? "reverse" : "neutral";
        return Lang.Get("gondolacablecar:block-stationcontrollever-north-" + direction);
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer player, BlockSelection selection) => HandleInteraction(world, player, selection);

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        // The lever is a cell of its station, so breaking it removes the station.
        if (world.Side == EnumAppSide.Server) SmallStructurePlacement.TryRemove(world, pos, byPlayer);
    }

    /// <summary>
    /// Moves the circuit's lever one step: a running circuit stops, a stopped one starts opposite
    /// to the way it last ran (forward the first time). Route planners and spools keep the click.
    /// </summary>
    internal static bool HandleInteraction(IWorldAccessor world, IPlayer player, BlockSelection selection)
    {
        var station = SmallStationControl.Station(world.BlockAccessor, selection.Position);
        var system = GondolaCableCarModSystem.For(world);
        if (station is null || system is null || !world.Claims.TryAccess(player, selection.Position, EnumBlockAccessFlags.Use)
            || ItemRoutePlanner.IsHeldBy(player) || ItemCableSpool.IsHeldBy(player)) return false;
        if (player is not IServerPlayer serverPlayer) return true;
        var circuit = system.SmallCircuits?.FindStructure(station.Id);
        var entity = player.Entity;
        if (circuit is null || entity.Pos.Dimension != selection.Position.dimension
            || entity.Pos.XYZ.AddCopy(entity.LocalEyePos).SquareDistanceTo(selection.Position.ToVec3d().Add(.5, .5, .5)) > Math.Pow(player.WorldData.PickingRange + 1f, 2)
            || VirtualTransportInteractionLocks.IsRouteLocked(world, true, circuit.CircuitId)) return true;
        int next = circuit.Direction != 0 ? 0 : circuit.LastNonNeutralDirection == 1 ? -1 : 1;
        string reason = string.Empty;
        if (system.SmallRuntime is null || !system.SmallRuntime.SetDirection(circuit.CircuitId, next, out reason))
            serverPlayer.SendIngameError("small-circuit-control", string.IsNullOrEmpty(reason) ? "The small circuit is not ready." : reason);
        else
            world.PlaySoundAt(new AssetLocation("gondolacablecar", "sounds/gondola/lever-detent_1"), selection.Position.X + .5, selection.Position.Y + .5, selection.Position.Z + .5, (IPlayer)null, false, 16f, .45f);
        RefreshLever(world, selection.Position, circuit.Direction);
        return true;
    }

    /// <summary>Shows the circuit's direction on the lever block's state variant.</summary>
    internal static void RefreshLever(IWorldAccessor world, BlockPos pos, int direction)
    {
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntitySmallStationControl ceiling) { ceiling.RefreshDirection(); return; }
        Block block = world.BlockAccessor.GetBlock(pos);
        string state = direction > 0 ? "forward" : direction < 0 ? "reverse" : "neutral";
        if (block is not BlockSmallStationControl || block.Variant["state"] == state) return;
        Block exact = world.GetBlock(block.CodeWithVariant("state", state));
        if (exact is not null) world.BlockAccessor.ExchangeBlock(exact.Id, pos);
    }
}

/// <summary>The power port of a small floor station: takes mechanical power from its side or from below.</summary>
public sealed class BlockSmallStationPower : BlockGondolaPower
{
    public override bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forblock)
        => face == BlockFacing.DOWN || face.Code == Variant["side"];

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        if (world.Side == EnumAppSide.Server) SmallStructurePlacement.TryRemove(world, pos, byPlayer);
    }
}

/// <summary>The ceiling control of a small station: its station and the lever state it shows.</summary>
public sealed class BlockEntitySmallStationControl : BlockEntity
{
    internal string CircuitId { get; private set; } = string.Empty;
    internal SmallStructureRecord? Structure { get; private set; }

    internal void Configure(string circuitId, SmallStructureRecord station)
    {
        CircuitId = circuitId;
        Structure = station;
        MarkDirty(true);
    }

    internal void RefreshDirection()
    {
        if (Api is null || Api.Side != EnumAppSide.Server || Structure is null ||
            GondolaCableCarModSystem.For(Api)?.SmallCircuits?.FindStructure(Structure.Id) is not { } circuit) return;
        string state = circuit.Direction > 0 ? "forward" : circuit.Direction < 0 ? "reverse" : "neutral";
        if (Block.Variant["state"] == state) return;
        Block exact = Api.World.GetBlock(Block.CodeWithVariant("state", state));
        if (exact is null) return;
        Api.World.BlockAccessor.ExchangeBlock(exact.Id, Pos);
        MarkDirty(true);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetString("circuitId", CircuitId);
        if (Structure is not null) tree.SetBytes("structure", Vintagestory.API.Util.SerializerUtil.Serialize(Structure));
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        CircuitId = tree.GetString("circuitId", string.Empty);
        byte[]? bytes = tree.GetBytes("structure");
        Structure = bytes is null ? null : Vintagestory.API.Util.SerializerUtil.Deserialize<SmallStructureRecord>(bytes);
    }
}

/// <summary>
/// The mechanical consumer of a small station's power port or ceiling control. Every 250 ms the
/// server samples it into the station's power record (the port into Power, a ceiling control into
/// ControlPower under its position), and the shared drive share becomes its resistance.
/// </summary>
public sealed class BEBehaviorSmallStationConsumer : BEBehaviorMPConsumer
{
    private float lastContribution = -1;

    public BEBehaviorSmallStationConsumer(BlockEntity entity) : base(entity) { }

    public override float GetResistance() => SharedMechanicalDriveLoad.Torque(Resistance, TrueSpeed);

    protected override CompositeShape GetShape() => new() { Base = new AssetLocation("gondolacablecar", "block/empty") };

    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);
        // A port takes power at its side, a ceiling control from below; the axis points away from
        // the input face.
        BlockFacing input = Blockentity.Block.Variant.TryGetValue("side", out string? side) && BlockFacing.FromCode(side) is { } face ? face : BlockFacing.DOWN;
        var normal = input.Opposite.Normali;
        AxisSign = new[] { normal.X, normal.Y, normal.Z };
        if (api.Side == EnumAppSide.Server) Blockentity.RegisterGameTickListener(Sample, 250);
    }

    private void Sample(float dt)
    {
        var system = GondolaCableCarModSystem.For(Api);
        var station = SmallStationControl.Station(Api.World.BlockAccessor, Pos);
        if (system?.SmallCircuits is not { } store || station is null || store.FindStructure(station.Id) is not { } circuit ||
            VirtualTransportInteractionLocks.IsRouteLocked(Api.World, true, circuit.CircuitId)) return;
        var live = circuit.Structures.FirstOrDefault(s => s.Id == station.Id);
        if (live is null) return;
        string key = SmallCeilingAddons.PowerKey(Pos);
        StationPowerCache cache = live.CeilingMounted
            ? live.ControlPower.TryGetValue(key, out var existing) ? existing : live.ControlPower[key] = new StationPowerCache()
            : live.Power;
        bool driving = circuit.Direction != 0 && circuit.Cabins.Count > 0 && !circuit.NeedsRedistribution && !circuit.MotionPaused;
        float drive = system.Config.ActiveStationResistance;
        cache.SampleDrivePort(key, Network != null, Network?.fullyLoaded == true, Network?.networkId ?? 0, TrueSpeed,
            SharedMechanicalDriveLoad.Torque(drive, TrueSpeed), driving, Api.World.ElapsedMilliseconds);
        var all = circuit.Structures.Where(s => s.Kind == SmallStructureKind.Station)
            .SelectMany(s => s.CeilingMounted ? s.ControlPower.Values.AsEnumerable() : new[] { s.Power });
        Resistance = driving ? SharedMechanicalDriveLoad.Resistance(drive, all) : system.Config.IdleStationResistance;
        // A changed contribution may start or stop the circuit, so its runtime is woken.
        if (Math.Abs(cache.Contribution - lastContribution) > 1e-9)
        {
            lastContribution = (float)cache.Contribution;
            system.SmallRuntime?.Wake(circuit.CircuitId);
        }
    }
}
