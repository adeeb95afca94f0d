using System;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar;

/// <summary>
/// Controller block of a cable-node structure. Its collision, selection, interaction and break
/// handling all route through shared helpers. On the server, its break path runs a chain of guards
/// before the base break. Any guard can stop the removal or hand it to another process.
/// </summary>
public sealed class BlockCableNode : BlockGondolaStructure
{
    /// <summary>
    /// Appends the roller status text from RollerInteraction to the standard block info.
    /// </summary>
    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer player) =>
        base.GetPlacedBlockInfo(world, pos, player) + RollerInteraction.Info(world, pos, player);

    /// <summary>
    /// The base drops are built inside a lambda and filtered through
    /// GondolaRollerWear.PreserveDrops with this position's block entity. They are only produced if
    /// ConstructionStructureDrops.Medium invokes the factory.
    /// </summary>
    public override ItemStack[] GetDrops(
        IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1
    ) => ConstructionStructureDrops.Medium(world, world.BlockAccessor.GetBlockEntity(pos), byPlayer,
        () => GondolaRollerWear.PreserveDrops(base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier), world.BlockAccessor.GetBlockEntity(pos)));

    /// <summary>
    /// When LargeStructureCollision supplies boxes for this position, they replace the block's own
    /// collision shape.
    /// </summary>
    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) =>
        LargeStructureCollision.TryGetBoxes(blockAccessor, pos, out var boxes)
            ? boxes
            : base.GetCollisionBoxes(blockAccessor, pos);

    /// <summary>
    /// The same large-structure boxes, or the base ones, are handed to
    /// ControlSelectionProxy.Select, which returns the final selection shape.
    /// </summary>
    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) =>
        ControlSelectionProxy.Select(blockAccessor, pos,
            LargeStructureCollision.TryGetBoxes(blockAccessor, pos, out var boxes) ? boxes : base.GetSelectionBoxes(blockAccessor, pos));

    /// <summary>
    /// The handlers are tried in a fixed order, and the first one that claims the click ends the
    /// chain. While a route planner is held, false is returned so the planner item can handle the
    /// use itself.
    /// </summary>
    public override bool OnBlockInteractStart(
        IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel
    )
    {
        if (ControlSelectionProxy.Interact(world, byPlayer, blockSel)) return true;
        if (RollerInteraction.TryExchange(world, byPlayer, blockSel)) return true;
        if (ItemRoutePlanner.IsHeldBy(byPlayer))
        {
            return false;
        }
        if (ItemCableSpool.IsHeldBy(byPlayer))
            return ItemCableSpool.HandleSelection(
                byPlayer.Entity, blockSel.Position, blockSel
            );
        GondolaUtil.ResolveCableNode(world, blockSel.Position);
        return false;
    }

    /// <summary>
    /// The break is server-only, and each guard below leaves the block in place when it fires. The
    /// boarding platform and the cable refund are handled before base.OnBlockBroken, because both
    /// read the cable-node block entity at this position, and that entity is gone after the base
    /// break.
    /// </summary>
    public override void OnBlockBroken(
        IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1
    )
    {
        if (world.Side == EnumAppSide.Client) return;
        if (BlockStructurePart.DeferAdoptedBreak(world, pos, byPlayer)) return;
        // A station controller whose node id ConstructionUtilityNative refuses to release is not
        // broken.
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityCableNode controller
            && !ConstructionUtilityNative.CanRemoveStation(world, controller.NodeId)) return;
        if (!ConstructionStructureDrops.CanBreakMedium(world, pos, byPlayer)) return;
        if (BlockStructurePart.IsTransportReserved(world, pos)) return;
        // If the route manager accepts a deferred virtual break, it takes over and the normal
        // removal is skipped.
        if (BlockStructurePart.DeferVirtualBreak(world, pos, byPlayer, dropQuantityMultiplier)) return;
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityCableNode station)
            StationBoardingPlatform.RemoveForStation(world, station, byPlayer);
        BlockStructurePart.RefundConnectedCableBeforeBreak(world, pos, byPlayer);
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }
}

/// <summary>
/// Mechanical-power port of a station, which exposes exactly one shaft face chosen from its code
/// path.
/// </summary>
public sealed class BlockStationPowerPort : BlockGondolaPower
{
    public override bool HasMechPowerConnectorAt(
        IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forBlock
    )
    {
        // Bottom ports expose only their downward shaft, underground ports only
        // their side shaft, and the normal port only its upward shaft.
        if (Code.Path.Equals("stationpowerport-bottom", StringComparison.Ordinal)) return face == BlockFacing.DOWN;
        // For underground ports, the code-path suffix picks the side shaft; any suffix other than
        // west, north or east is treated as south.
        if (Code.Path.StartsWith("stationpowerportunderground-", StringComparison.Ordinal))
        {
            if (Code.Path.EndsWith("-west", StringComparison.Ordinal)) return face == BlockFacing.WEST;
            if (Code.Path.EndsWith("-north", StringComparison.Ordinal)) return face == BlockFacing.NORTH;
            if (Code.Path.EndsWith("-east", StringComparison.Ordinal)) return face == BlockFacing.EAST;
            return face == BlockFacing.SOUTH;
        }
        return face == BlockFacing.UP;
    }

    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        // A consumer behaviour with no network means no axle is attached. Otherwise the text shows
        // the true speed and the power computed from the current resistance and that speed.
        var power = world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorMPConsumer>();
        string connection = power?.Network == null
            ? "Not connected to mechanical power"
            : $"Mechanical power connected ({power.TrueSpeed:0.00} rad/s, {GondolaPower.ConsumedPower(power.GetResistance(), power.TrueSpeed):0.000} power)";
        return base.GetPlacedBlockInfo(world, pos, forPlayer) + "\n" + connection
            + (Code.Path.Equals("stationpowerport-bottom", StringComparison.Ordinal)
                ? "\nConnect an axle to the exposed bottom shaft."
                : Code.Path.StartsWith("stationpowerportunderground-", StringComparison.Ordinal)
                    ? "\nConnect an axle to the exposed side shaft."
                    : "\nConnect an axle to the exposed top shaft.");
    }

    /// <summary>
    /// Roller exchange, route planner and cable spool are checked first. Otherwise the click is
    /// consumed only when a power-port block entity is present.
    /// </summary>
    public override bool OnBlockInteractStart(
        IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel
    )
    {
        if (RollerInteraction.TryExchange(world, byPlayer, blockSel)) return true;
        if (ItemRoutePlanner.IsHeldBy(byPlayer)) return false;
        if (ItemCableSpool.IsHeldBy(byPlayer))
        {
            return ItemCableSpool.HandleSelection(
                byPlayer.Entity, blockSel.Position, blockSel);
        }
        return world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityStationPowerPort;
    }

    public override void OnBlockBroken(
        IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1
    )
    {
        if (world.Side == EnumAppSide.Client) return;
        // A port whose master is a cable node breaks that master instead, so the node's own guard
        // chain decides the removal.
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityStationPowerPort port
            && world.BlockAccessor.GetBlock(port.MasterPosition) is BlockCableNode)
        {
            world.BlockAccessor.BreakBlock(port.MasterPosition, byPlayer, dropQuantityMultiplier);
            return;
        }
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }
}

/// <summary>
/// Controller block of a tower node. It behaves like the cable node, but has no station-removal
/// check, no boarding platform and no node resolution when the click goes unhandled.
/// </summary>
public sealed class BlockTowerNode : BlockGondolaStructure
{
    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer player) =>
        base.GetPlacedBlockInfo(world, pos, player) + RollerInteraction.Info(world, pos, player);

    public override ItemStack[] GetDrops(
        IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1
    ) => ConstructionStructureDrops.Medium(world, world.BlockAccessor.GetBlockEntity(pos), byPlayer,
        () => GondolaRollerWear.PreserveDrops(base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier), world.BlockAccessor.GetBlockEntity(pos)));

    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) =>
        LargeStructureCollision.TryGetBoxes(blockAccessor, pos, out var boxes)
            ? boxes
            : base.GetCollisionBoxes(blockAccessor, pos);

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) =>
        ControlSelectionProxy.Select(blockAccessor, pos,
            LargeStructureCollision.TryGetBoxes(blockAccessor, pos, out var boxes) ? boxes : base.GetSelectionBoxes(blockAccessor, pos));

    public override bool OnBlockInteractStart(
        IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel
    )
    {
        if (ControlSelectionProxy.Interact(world, byPlayer, blockSel)) return true;
        if (RollerInteraction.TryExchange(world, byPlayer, blockSel)) return true;
        if (ItemRoutePlanner.IsHeldBy(byPlayer))
        {
            return false;
        }
        // Without a held spool, the click is not consumed.
        return ItemCableSpool.IsHeldBy(byPlayer) && ItemCableSpool.HandleSelection(
            byPlayer.Entity, blockSel.Position, blockSel);
    }

    public override void OnBlockBroken(
        IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1
    )
    {
        if (world.Side == EnumAppSide.Client) return;
        // The guard order matches the cable node's: adopted break, medium-break permission,
        // transport reservation, then the virtual-break deferral, with the cable refund before the
        // base break.
        if (BlockStructurePart.DeferAdoptedBreak(world, pos, byPlayer)) return;
        if (!ConstructionStructureDrops.CanBreakMedium(world, pos, byPlayer)) return;
        if (BlockStructurePart.IsTransportReserved(world, pos)) return;
        if (BlockStructurePart.DeferVirtualBreak(world, pos, byPlayer, dropQuantityMultiplier)) return;
        BlockStructurePart.RefundConnectedCableBeforeBreak(world, pos, byPlayer);
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }
}

/// <summary>
/// Station lever that cycles the route's cabin through Forward, Neutral and Reverse.
/// </summary>
public sealed class BlockStationControlLever : BlockGondolaStructure
{
    /// <summary>
    /// Non-slim levers collide as a plain full cube, whatever their facing or state.
    /// </summary>
    private static readonly Cuboidf[] SurfaceFloorCollision = new Cuboidf[]
    {
        new Cuboidf(0f, 0f, 0f, 1f, 1f, 1f)
    };

    /// <summary>
    /// The slim lever's box lies partly outside the unit cube (x below 0, z above 1), so it covers
    /// space beside the block. The table is indexed by quarter turns.
    /// </summary>
    private static readonly Cuboidf[][] SlimLeverCollision = BuildCardinalBoxes(
        new Cuboidf(-0.28f, 0.32f, 1.15f, 0.03f, 1.65f, 1.85f));
    /// <summary>
    /// The selection tables hold 12 entries, indexed as state * 4 + quarter turns.
    /// </summary>
    private static readonly Cuboidf[][] SurfaceLeverSelection = BuildLeverSelectionBoxes(false);
    private static readonly Cuboidf[][] SlimLeverSelection = BuildLeverSelectionBoxes(true);

    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        string path = Code.Path;
        return IsSlimLever(path) ? SlimLeverCollision[SideQuarterTurns(path)] : SurfaceFloorCollision;
    }

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        string path = Code.Path;
        var boxes = IsSlimLever(path) ? SlimLeverSelection : SurfaceLeverSelection;
        // For example, a path ending "-east-forward" gives state 2 and turns 1, so entry 9 is
        // used.
        return boxes[LeverStateIndex(path) * 4 + SideQuarterTurns(path)];
    }

    /// <summary>
    /// Gives the single selection box for a code path without needing a placed block.
    /// </summary>
    internal static Cuboidf GetLeverSelectionBox(string codePath)
    {
        var boxes = IsSlimLever(codePath) ? SlimLeverSelection : SurfaceLeverSelection;
        return boxes[LeverStateIndex(codePath) * 4 + SideQuarterTurns(codePath)][0];
    }

    private static bool IsSlimLever(string codePath) =>
        codePath.StartsWith("stationcontrolleverunderground-", StringComparison.Ordinal);

    /// <summary>
    /// Reverse maps to 0 and forward to 2; any other ending, neutral included, maps to 1.
    /// </summary>
    private static int LeverStateIndex(string codePath)
    {
        if (codePath.EndsWith("-reverse", StringComparison.Ordinal)) return 0;
        if (codePath.EndsWith("-forward", StringComparison.Ordinal)) return 2;
        return 1;
    }

    /// <summary>
    /// The direction must appear as a hyphen-bounded middle segment. North, or no match at all,
    /// counts as zero turns.
    /// </summary>
    private static int SideQuarterTurns(string codePath)
    {
        if (codePath.Contains("-east-", StringComparison.Ordinal)) return 1;
        if (codePath.Contains("-south-", StringComparison.Ordinal)) return 2;
        if (codePath.Contains("-west-", StringComparison.Ordinal)) return 3;
        return 0;
    }

    private static Cuboidf[][] BuildLeverSelectionBoxes(bool slim)
    {
        // The handle is pitched about its joint by the lever state; neutral stays at 0 deg.
        var handle = slim
            ? new Cuboidf(-3f / 16f, 5f / 8f, 23f / 16f, -1f / 16f, 25f / 16f, 25f / 16f)
            : new Cuboidf(6.9f / 16f, 22f / 16f, 6.9f / 16f, 9.1f / 16f, 27.5f / 16f, 9.1f / 16f);
        // The handle box and its pivot are given in sixteenths of a block. The slim variant sits
        // outside the block on the negative-x side.
        var pivot = slim ? new Vec3d(-2f / 16f, 11f / 16f, 24f / 16f) : new Vec3d(8f / 16f, 22f / 16f, 8f / 16f);
        var boxes = new Cuboidf[12][];
        for (int subState = 0; subState < 3; subState++)
        {
            // Reverse tilts the handle to -20 degrees (slim) or -25 degrees (surface), and forward
            // tilts it to the positive values.
            float pitch = subState == 0 ? (slim ? -20f : -25f) : subState == 2 ? (slim ? 20f : 25f) : 0f;
            var local = handle.RotatedCopy(pitch, 0, 0, pivot);
            // The rotated handle is padded by 4/16 on x and z and 3/16 below. Above, it gets 3/16
            // + 8/16 = 11/16, so the selection reaches well over the handle tip.
            var cardinal = BuildCardinalBoxes(new Cuboidf(
                local.X1 - 4f / 16f, local.Y1 - 3f / 16f, local.Z1 - 4f / 16f,
                local.X2 + 4f / 16f, local.Y2 + 3f / 16f + 8f / 16f, local.Z2 + 4f / 16f));
            for (int side = 0; side < 4; side++) boxes[subState * 4 + side] = cardinal[side];
        }
        return boxes;
    }

    /// <summary>
    /// Entry i is the north box turned i * 90 degrees about the vertical axis through the block
    /// centre. Each entry is a one-element array, so it can be returned directly as a box array.
    /// </summary>
    private static Cuboidf[][] BuildCardinalBoxes(Cuboidf north)
    {
        var boxes = new Cuboidf[4][];
        var center = new Vec3d(.5, .5, .5);
        for (int side = 0; side < 4; side++) boxes[side] = new[] { north.RotatedCopy(0, side * 90, 0, center) };
        return boxes;
    }

    public override string GetPlacedBlockInfo(
        IWorldAccessor world, BlockPos pos, IPlayer forPlayer
    ) => base.GetPlacedBlockInfo(world, pos, forPlayer)
        + "\nRight-click the lever to cycle Forward, Neutral and Reverse.";

    public override bool OnBlockInteractStart(
        IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel
    )
    {
        if (RollerInteraction.TryExchange(world, byPlayer, blockSel)) return true;
        if (ItemRoutePlanner.IsHeldBy(byPlayer)) return false;
        if (ItemCableSpool.IsHeldBy(byPlayer))
        {
            return ItemCableSpool.HandleSelection(
                byPlayer.Entity, blockSel.Position, blockSel);
        }
        // The lever acts only when it is a structure part whose master is a station-kind cable
        // node. Any other arrangement leaves the click unhandled.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position)
            is not BlockEntityStructurePart { MasterPosition: var masterPos }
            || world.BlockAccessor.GetBlockEntity(masterPos) is not BlockEntityCableNode { Kind: GondolaNodeKind.Station } controller)
        {
            return false;
        }
        // The client reports the click as handled without acting; only the server sends the
        // control command.
        if (world.Side != EnumAppSide.Server) return true;

        var manager = GondolaCableCarModSystem.For(world)?.RouteManager;
        var route = manager?.GetRoute(controller.RouteId);
        // When no route is found, the click is still consumed but nothing changes.
        if (route == null) return true;
        // The next lever position comes from the cabin's current direction and its last
        // non-neutral direction. It is sent as command 3 for Reverse, 5 for Forward and 4 for
        // anything else.
        var direction = EntityGondolaCabin.NextLeverDirection(
            route.Cabin.Direction, route.Cabin.LastNonNeutralDirection);
        manager?.HandleControl((IServerPlayer)byPlayer, new RouteControlMessage
        {
            RouteId = controller.RouteId,
            NodeId = controller.NodeId,
            Command = direction == GondolaGearDirection.Reverse ? 3 :
                direction == GondolaGearDirection.Forward ? 5 : 4
        });
        return true;
    }

    public override void OnBlockBroken(
        IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1
    )
    {
        if (world.Side == EnumAppSide.Client) return;
        // A lever whose master is a cable node breaks that master, which then runs its own guards.
        // A lever without such a master breaks normally.
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityStructurePart { MasterPosition: var masterPos }
            && world.BlockAccessor.GetBlock(masterPos) is BlockCableNode)
        {
            world.BlockAccessor.BreakBlock(masterPos, byPlayer, dropQuantityMultiplier);
            return;
        }
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }
}

/// <summary>
/// Child block of a multi-block gondola structure. Breaking it breaks its controlling block.
/// </summary>
public class BlockStructurePart : BlockGondolaStructure
{
    /// <summary>
    /// Applies only on the server to cable-node entities. When MediumCircuits reports an adopted
    /// owner for the node id, dismantling is started at this position and true is returned, so the
    /// caller skips its own break.
    /// </summary>
    internal static bool DeferAdoptedBreak(
        IWorldAccessor world, BlockPos pos, IPlayer? player)
    {
        if (world.Side != EnumAppSide.Server
            || world.BlockAccessor.GetBlockEntity(pos) is not BlockEntityCableNode node)
        {
            return false;
        }

        var system = GondolaCableCarModSystem.For(world);
        if (system?.MediumCircuits?.AdoptedOwner(node.NodeId) == null) return false;
        system.MediumDismantling?.Begin(pos, player);
        return true;
    }

    public override string GetPlacedBlockInfo(
        IWorldAccessor world, BlockPos pos, IPlayer player
    )
    {
        return base.GetPlacedBlockInfo(world, pos, player) + RollerInteraction.Info(world, pos, player);
    }

    /// <summary>
    /// A null mod system or route manager yields false through the "== true" comparison, so the
    /// normal break proceeds.
    /// </summary>
    internal static bool DeferVirtualBreak(
        IWorldAccessor world, BlockPos pos, IPlayer? player, float multiplier
    ) => world.Side == EnumAppSide.Server
        && world.BlockAccessor.GetBlockEntity(pos) is BlockEntityCableNode node
        && GondolaCableCarModSystem.For(world)?.RouteManager
            ?.DeferVirtualStructureBreak(node, player, multiplier) == true;

    /// <summary>
    /// The position is resolved to its cable node, which may be reached from a child part. The
    /// route id comes from the manager's lookup, falling back to the node's own RouteId, and the
    /// block counts as reserved while that route is locked.
    /// </summary>
    internal static bool IsTransportReserved(IWorldAccessor world, BlockPos pos)
    {
        if (world.Side != EnumAppSide.Server) return false;
        var node = GondolaUtil.ResolveCableNode(world, pos);
        if (node == null) return false;
        var routeId = GondolaCableCarModSystem.For(world)?.RouteManager?.GetRouteForNode(
                node.RouteId, node.NodeId)?.RouteId ?? node.RouteId;
        return VirtualTransportInteractionLocks.IsRouteLocked(world, false, routeId);
    }

    /// <summary>
    /// The ladder check needs the world from api; while api is null, only the base climbability
    /// applies.
    /// </summary>
    public override bool IsClimbable(BlockPos pos)
    {
        var world = api?.World;
        return (world != null && TowerFeatures.IsLadderBlock(world, pos)) || base.IsClimbable(pos);
    }

    /// <summary>
    /// Only cable nodes and tower nodes count as controllers, so parts under ports or levers are
    /// not redirected by this check.
    /// </summary>
    internal static bool IsStructureController(Block block) =>
        block is BlockCableNode or BlockTowerNode;

    /// <summary>
    /// Does nothing on the client or when no cable node is at the position. Otherwise it asks the
    /// route manager to drop the spools for this node, passing the structure origin and the player.
    /// </summary>
    internal static void RefundConnectedCableBeforeBreak(
        IWorldAccessor world, BlockPos controllerPos, IPlayer? byPlayer)
    {
        if (world.Side != EnumAppSide.Server
            || world.BlockAccessor.GetBlockEntity(controllerPos)
                is not BlockEntityCableNode controller) return;
        GondolaCableCarModSystem.For(world)?.RouteManager?.DropCableSpoolsAtRemovedNode(
            controller.RouteId, controller.NodeId, controller.StructureOrigin, byPlayer);
    }

    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) =>
        LargeStructureCollision.TryGetBoxes(blockAccessor, pos, out var boxes)
            ? boxes
            : base.GetCollisionBoxes(blockAccessor, pos);

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) =>
        ControlSelectionProxy.Select(blockAccessor, pos,
            LargeStructureCollision.TryGetBoxes(blockAccessor, pos, out var boxes) ? boxes : base.GetSelectionBoxes(blockAccessor, pos));

    public override bool OnBlockInteractStart(
        IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel
    )
    {
        if (ControlSelectionProxy.Interact(world, byPlayer, blockSel)) return true;
        if (RollerInteraction.TryExchange(world, byPlayer, blockSel)) return true;
        if (ItemRoutePlanner.IsHeldBy(byPlayer))
        {
            return false;
        }
        return ItemCableSpool.IsHeldBy(byPlayer) && ItemCableSpool.HandleSelection(
            byPlayer.Entity, blockSel.Position, blockSel);
    }

    public override void OnBlockBroken(
        IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1
    )
    {
        if (world.Side == EnumAppSide.Client) return;
        // A part whose master is a controller breaks that master instead, so the whole structure
        // goes through the controller's guards. A part without such a master is removed alone.
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityStructurePart part
            && IsStructureController(world.BlockAccessor.GetBlock(part.MasterPosition)))
        {
            world.BlockAccessor.BreakBlock(part.MasterPosition, byPlayer, dropQuantityMultiplier);
            return;
        }
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }
}

/// <summary>
/// Smooths the cabin's pitch over time and computes its bank on curved paths.
/// </summary>
internal sealed class CabinAngleFollower
{
    /// <summary>
    /// Current smoothed angle and its rate of change; both persist between calls to Step.
    /// </summary>
    private double angle;
    private double velocity;

    /// <summary>
    /// Applies the orientation sign, and flips the sign again for medium cabins. For example, rope
    /// 0.2 with orientation -1 and medium gives 0.2.
    /// </summary>
    internal static double LocalPitch(double ropeAngle, int orientation, bool medium = false)
        => ropeAngle * orientation * (medium ? -1 : 1);

    /// <summary>Low-pass timestep follower. Both reported angle and rate are continuous across a step.</summary>
    internal double Step(double target, long milliseconds)
    {
        // A non-finite target is treated as level (0).
        if (!double.IsFinite(target)) target = 0;
        // The first call (previous is still -1), a timestamp going backwards, or a gap over 1000
        // ms all reset the follower with zero velocity.
        if (previous < 0 || milliseconds < previous || milliseconds - previous > 1000)
        {
            // After a gap or a clock jump, snap straight to the target.
            previous = milliseconds;
            angle = target;
            velocity = 0;
            return angle;
        }

        var seconds = (milliseconds - previous) / 1000.0;
        previous = milliseconds;
        // A repeated timestamp returns the current angle unchanged.
        if (seconds <= 0) return angle;

        // The stiffness is 10 per second, giving a time constant of about 0.1 s.
        const double omega = 10;

        // Critically damped response, solved exactly over the elapsed interval.
        double error = angle - target;
        // With error e and velocity v, the exact solution is e(t) = (e + (v + ωe)t)·e^(−ωt) and
        // v(t) = (v − ω(v + ωe)t)·e^(−ωt). For example, angle 0.1, target 0, v 0 and dt 0.05 give
        // angle ≈ 0.091 and velocity ≈ −0.303.
        double accelerationTarget = velocity + omega * error;
        double decay = System.Math.Exp(-omega * seconds);
        angle = target + (error + accelerationTarget * seconds) * decay;
        velocity = (velocity - omega * accelerationTarget * seconds) * decay;
        return angle;
    }

    internal static double Bank(
        SmallCircuitPath? path, double distance, double speed, bool medium = false)
    {
        // A missing path or a non-finite distance or speed gives no bank.
        if (path == null || !double.IsFinite(distance) || !double.IsFinite(speed)) return 0;
        const double span = 0.6;
        // The path is sampled 0.6 blocks either side of the current distance. The headings of the
        // two chords come from their X and Z deltas.
        var before = path.Position(distance - span);
        var center = path.Position(distance);
        var after = path.Position(distance + span);
        double first = System.Math.Atan2(center.X - before.X, center.Z - before.Z);
        double second = System.Math.Atan2(after.X - center.X, after.Z - center.Z);
        // Wrapping through atan2(sin, cos) keeps a heading change that crosses ±π small instead of
        // near 2π. The result is divided by the span to give turn per block and signed by the
        // path's right-hand direction.
        double turn = System.Math.Atan2(System.Math.Sin(second - first), System.Math.Cos(second - first))
            / span * path.RightHandDirection;
        // The lateral term is turn * speed² / 9.81, scaled by 0.24 and clamped to ±0.085. For
        // example, turn 0.1 at speed 3 gives about 0.022.
        double geometric = System.Math.Clamp(turn * speed * speed / 9.81 * 0.24, -0.085, 0.085);
        return (medium ? -1 : 1) * geometric;
    }

    /// <summary>
    /// -1 marks that no sample has been taken yet, which makes the first Step snap to its target.
    /// </summary>
    private long previous = -1;
}
