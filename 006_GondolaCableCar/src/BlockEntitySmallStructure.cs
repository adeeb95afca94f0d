/*
 * Holds one small gondola structure's circuit id and structure record, and builds client-side
 * renderers for it. Only the master block, the one at the record's origin, builds renderers; the
 * other blocks of the structure only look up their collision boxes. Configure and
 * FromTreeAttributes replace the record, dispose renderers whose appearance changed, and rebuild
 * them through EnsureRenderer. Wheel and roller renderers pull their angles from WheelYaw, which
 * reads the client circuit, caches spin directions per circuit revision and advances one shared
 * angle. The block class routes material, sounds, climbing, names, collision and interaction
 * through the entity's record.
 */
using Vintagestory.API.MathTools;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using HarmonyLib;
using ProtoBuf;
using System.Collections.Concurrent;

namespace GondolaCableCar;

public class BlockEntitySmallStructure : BlockEntity
{
    internal string CircuitId { get; private set; } = string.Empty;
    internal SmallStructureRecord? Structure { get; private set; }
    internal RollerWearState? WheelWear;
    private LargeStructureRenderer? renderer;
    private ConstructionMaterialTextures? constructionTextures;
    private LargeStructureRenderer? wheelRenderer;
    private readonly List<LargeStructureRenderer> rollers = [];
    /// <summary>
    /// Spin sign (-1, 0 or 1) for each roller, filled by WheelYaw in the same
    /// side-then-longitudinal order EnsureRenderer uses for roller indices. Four slots cover a
    /// station's two sides times two positions.
    /// </summary>
    private readonly int[] rollerDirections = new int[4];
    /// <summary>
    /// The circuit id and revision the directions were computed for. Null forces a recompute on the
    /// next WheelYaw call.
    /// </summary>
    private (string CircuitId, long Revision)? wheelRevision;
    private int wheelDirection;
    /// <summary>
    /// Last ElapsedMilliseconds sample. Zero means there is no prior sample, so the first frame
    /// advances by 0.
    /// </summary>
    private long wheelTime;
    private double wheelAngle;
    /// <summary>
    /// Set once state has come through FromTreeAttributes, and passed to
    /// ConstructionConversionIntent.Loaded in Initialize.
    /// </summary>
    private bool constructionLoadedFromTree;
    /// <summary>
    /// True only for the block whose position and dimension equal the record's origin.
    /// </summary>
    internal bool IsMaster => Structure is not null && Pos.X == Structure.X && Pos.Y == Structure.Y && Pos.Z == Structure.Z && Pos.dimension == Structure.Dimension;
    internal void Configure(string circuitId, SmallStructureRecord structure)
    {
        CircuitId = circuitId;
        Structure = structure;
        ConstructionAppearanceChanged();
        // Wear is taken from the record only on the master, and only when none is held yet; the
        // deep clone keeps the entity's wear separate from the record's.
        if (IsMaster) WheelWear ??= structure.RollerWear?.DeepClone();
        if (Api is not null) GondolaCableCarModSystem.For(Api)?.RollerWear?.Attach(this);
        // EnsureRenderer returns early while a renderer exists, so the old renderers must be
        // disposed first or the new record would never be drawn.
        DisposeStatic();
        wheelRenderer?.Dispose();
        wheelRenderer = null;
        ClearRollers();
        EnsureRenderer();
        MarkDirty(true);
    }
    internal void CompleteConstructionOwner(string circuitId, ConstructionSiteState complete)
    {
        // Rejects receipts this structure's registration does not own, or receipts not in the
        // Complete phase.
        if (!SmallConstructionRegistration.Owns(Structure, complete) ||
            complete.Phase != ConstructionCompletionPhase.Complete)
            throw new InvalidOperationException("Construction receipt does not own this small structure.");
        CircuitId = circuitId;
        // Stores a protobuf deep copy, so later changes to the caller's object do not reach this
        // record.
        Structure.Construction = Serializer.DeepClone(complete);
        ConstructionAppearanceChanged();
        MarkDirty(false);
    }
    /// <summary>
    /// Empty hook for subclasses, called whenever the record or its construction state is replaced.
    /// </summary>
    protected virtual void ConstructionAppearanceChanged() { }
    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        ConstructionConversionIntent.Loaded(this, constructionLoadedFromTree);
        // Only a server-side structure that still carries construction state resumes its return.
        if (api.Side == EnumAppSide.Server && Structure?.Construction is not null)
            GondolaCableCarModSystem.For(api)?.ConstructionSites?.ResumeReturn(Structure.Id);
        GondolaCableCarModSystem.For(api)?.RollerWear?.Attach(this);
        EnsureRenderer();
    }

    private void EnsureRenderer()
    {
        // Builds nothing if renderers already exist, on non-master blocks, or on the server.
        if (renderer is not null || !IsMaster || Api is not ICoreClientAPI client) return;
        bool wheels = Structure!.Kind == SmallStructureKind.Turnaround;
        // With no roller-wear system the mask is 0, so nothing is drawn broken.
        int broken = GondolaCableCarModSystem.For(Api)?.RollerWear is null ? 0 : GondolaRollerWear.BrokenMask(WheelWear);
        string shape = SmallStructureAssets.ShapeName(Structure.Kind, Structure.CeilingMounted);
        // Heading counts eighth-turns, so heading 2 gives a yaw of -90 degrees.
        renderer = CompletedConstructionVisual.Create(client, Pos, Pos, $"{shape}-static", -(Structure.Heading * 45), Structure.Construction, out constructionTextures);
        // A turnaround gets a single wheel. If any wear bit is set, the wheel is frozen at yaw 0
        // and flagged broken.
        if (wheels)
            wheelRenderer = new(client, Pos, Pos, $"{shape}-wheel", -(Structure.Heading * 45),
                broken == 0 ? WheelYaw : () => 0, null, broken != 0);
        else
        {
            int index = 0;
            // Feet: a single tower has one foot, at side 0 when ceiling-mounted and side 2
            // otherwise; other kinds have feet at sides -2 and 2. A station adds positions -1.5
            // and 1.5 on each side, giving rollers 0 to 3 as (-2,-1.5), (-2,1.5), (2,-1.5),
            // (2,1.5).
            foreach (int zoneSide in Structure.Kind == SmallStructureKind.SingleTower ? [Structure.CeilingMounted ? 0 : 2] : (int[])[-2, 2])
            foreach (float longitudinal in Structure.Kind == SmallStructureKind.Station ? (float[])[-1.5f, 1.5f] : [0])
            {
                int rollerIndex = index++;
                // Bit rollerIndex of the wear mask; for example, mask 0b0100 breaks only roller 2.
                bool isBroken = (broken & (1 << rollerIndex)) != 0;
                float footY = (float)SmallStructureGeometry.CableHeight(Structure) - 0.375f;
                rollers.Add(new(client, Pos, Pos, $"{shape}-roller-{rollerIndex}", -(Structure.Heading * 45),
                    () => { if (isBroken) return 0; WheelYaw(); return (float)(wheelAngle * rollerDirections[rollerIndex] * 2.0 / 0.375); },
                    new Vec3f(zoneSide, footY, longitudinal), isBroken));
            }
        }
    }

    private float WheelYaw()
    {
        long now = Api.World.ElapsedMilliseconds;
        // Elapsed seconds are clamped to 0..0.25, so a 2-second stall advances the angle by only
        // 0.25 s of motion.
        double delta = wheelTime == 0 ? 0 : Math.Clamp((now - wheelTime) / 1000d, 0, 0.25);
        wheelTime = now;
        GondolaCableCarModSystem? system = GondolaCableCarModSystem.For(Api);
        SmallCircuitRecord? circuit = system?.ClientSmallCircuits.FindStructure(Structure!.Id);
        if (circuit is not null && !circuit.MotionPaused && circuit.Speed != 0)
        {
            // Directions are rebuilt only when the circuit id or revision changes, not every
            // frame.
            if (wheelRevision != (circuit.CircuitId, circuit.Revision))
            {
                wheelRevision = (circuit.CircuitId, circuit.Revision);
                wheelDirection = 0;
                Array.Clear(rollerDirections);
                if (SmallCircuitTopology.TryBuild(circuit, out SmallCircuitPath path, out _, system!.Config))
                {
                    SmallOrderedSegment turn = path.Segments.FirstOrDefault(s => s.Segment.Id == $"turn:{Structure.Id}");
                    // The wheel turns with the structure's StationSide, negated when the turn
                    // segment is traversed in reverse; without a turn segment it stays 0.
                    if (turn.Segment is not null) wheelDirection = Structure.StationSide * (turn.Reversed ? -1 : 1);
                    int footIndex = 0;
                    // A single tower is always probed at side 2 here. Its one foot is index 0 in
                    // both loops, so the indices still line up.
                    foreach (int side in Structure.Kind == SmallStructureKind.SingleTower ? (int[])[2] : (int[])[-2, 2])
                    foreach (float longitudinal in Structure.Kind == SmallStructureKind.Station ? (float[])[-1.5f, 1.5f] : [0])
                    {
                        string zone = side < 0 ? "left" : "right";
                        string port = Structure.Kind == SmallStructureKind.Station
                            ? zone + (longitudinal < 0 ? "-rear" : "-front") : zone;
                        SmallOrderedSegment contact = path.Segments.FirstOrDefault(s =>
                            s.Segment.A == new SmallPortId(Structure.Id, port) || s.Segment.B == new SmallPortId(Structure.Id, port));
                        if (contact.Segment is not null)
                        {
                            Vec3d[] points = contact.Segment.Points;
                            Vec3d start = points[0];
                            Vec3d end = points[^1];
                            double yaw = Structure.Heading * Math.PI / 4;
                            // Projects the segment's start-to-end vector onto the structure's
                            // heading axis. At heading 0 this is the Z difference; at heading 2
                            // (yaw π/2) it is minus the X difference.
                            double forward = -(end.X - start.X) * Math.Sin(yaw) + (end.Z - start.Z) * Math.Cos(yaw);
                            // Feet with no contacting segment keep the 0 left by Array.Clear and
                            // do not spin.
                            rollerDirections[footIndex] = Math.Sign(forward) * (contact.Reversed ? -1 : 1);
                        }
                        footIndex++;
                    }
                }
            }
            // Advances by speed times elapsed time halved (speed 4 over 0.1 s adds 0.2) and wraps
            // at 6π. When there is no circuit, or it is paused or stopped, the angle and the
            // returned pose hold still.
            wheelAngle = (wheelAngle + circuit.Speed * delta / 2) % (Math.PI * 6);
        }
        return (float)(wheelAngle * wheelDirection);
    }
    private void ClearRollers()
    {
        foreach (LargeStructureRenderer roller in rollers) roller.Dispose();
        rollers.Clear();
        // Clearing the revision makes new rollers recompute their directions.
        wheelRevision = null;
    }
    internal Cuboidf[] Boxes()
    {
        // Looks up this block's offset from the origin in the cached map for the structure's kind,
        // heading and mounting. Returns an empty array when any piece is missing.
        if (Structure is not null && Api is not null &&
            SmallStructureAssets.TryGetMap(Api, Structure.Kind, Structure.Heading, out var map, Structure.CeilingMounted) &&
            map.TryGetValue(new CollisionCell(Pos.X - Structure.X, Pos.Y - Structure.Y, Pos.Z - Structure.Z), out Cuboidf[]? cells))
            return cells;
        return [];
    }
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetString("smallCircuitId", CircuitId);
        GondolaRollerWear.Write(this, tree);
        // The whole record is stored as serialized bytes.
        if (Structure is not null) tree.SetBytes("smallStructure", SerializerUtil.Serialize(Structure));
    }
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        constructionLoadedFromTree = true;
        // The broken mask is captured before wear is read, so a change in wear alone triggers a
        // rebuild.
        int previousWear = GondolaRollerWear.BrokenMask(WheelWear);
        base.FromTreeAttributes(tree, worldAccessForResolve);
        GondolaRollerWear.Read(this, tree);
        CircuitId = tree.GetString("smallCircuitId", string.Empty);
        byte[]? data = tree.GetBytes("smallStructure", null);
        SmallStructureRecord? loaded = data is null ? null : SerializerUtil.Deserialize<SmallStructureRecord>(data);
        // Renderers are rebuilt only when identity, heading, kind, mounting, construction site or
        // revision, or the broken mask differs. Other record changes keep the existing renderers.
        bool changed = Structure?.Id != loaded?.Id || Structure?.Heading != loaded?.Heading ||
            Structure?.Kind != loaded?.Kind || Structure?.CeilingMounted != loaded?.CeilingMounted ||
            Structure?.Construction?.SiteId != loaded?.Construction?.SiteId ||
            Structure?.Construction?.Revision != loaded?.Construction?.Revision ||
            previousWear != GondolaRollerWear.BrokenMask(WheelWear);
        Structure = loaded;
        if (changed)
        {
            DisposeStatic();
            wheelRenderer?.Dispose();
            wheelRenderer = null;
            ClearRollers();
        }
        if (changed && Api?.Side == EnumAppSide.Client) MarkDirty(true);
        if (Api is not null) GondolaCableCarModSystem.For(Api)?.RollerWear?.Attach(this);
        EnsureRenderer();
    }
    /// <summary>
    /// Returning true skips the default chunk mesh; the block is drawn only by this entity's
    /// renderers.
    /// </summary>
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator) => true;
    private void DisposeStatic()
    {
        renderer?.Dispose();
        renderer = null;
        constructionTextures?.Dispose();
        constructionTextures = null;
    }
    /// <summary>
    /// Releases every renderer before the base unload, then detaches from roller-wear tracking.
    /// </summary>
    public override void OnBlockUnloaded()
    {
        DisposeStatic();
        wheelRenderer?.Dispose();
        wheelRenderer = null;
        ClearRollers();
        base.OnBlockUnloaded();
        GondolaCableCarModSystem.For(Api)?.RollerWear?.Detach(this);
    }
    public override void OnBlockRemoved()
    {
        DisposeStatic();
        wheelRenderer?.Dispose();
        wheelRenderer = null;
        ClearRollers();
        base.OnBlockRemoved();
        GondolaCableCarModSystem.For(Api)?.RollerWear?.Detach(this);
    }
}

public sealed class BlockSmallStructure : BlockGondolaStructure
{
    /// <summary>
    /// Used only for ceiling-mounted structures; see GetSounds.
    /// </summary>
    private readonly BlockSounds metalSounds = new()
    {
        Hit = new SoundAttributes { Location = new AssetLocation("game", "block/chute") },
        Break = new SoundAttributes { Location = new AssetLocation("game", "block/chute") },
        Place = new SoundAttributes { Location = new AssetLocation("game", "block/chute") },
        Walk = new SoundAttributes { Location = new AssetLocation("game", "walk/stone") }
    };
    /// <summary>
    /// Ceiling-mounted structures count as metal. Everything else, including a position with no
    /// matching entity, counts as stone.
    /// </summary>
    public override EnumBlockMaterial GetBlockMaterial(IBlockAccessor accessor, BlockPos pos, ItemStack? stack = null) =>
        pos is not null && accessor?.GetBlockEntity(pos) is BlockEntitySmallStructure { Structure.CeilingMounted: true }
            ? EnumBlockMaterial.Metal
            : EnumBlockMaterial.Stone;
    public override BlockSounds GetSounds(IBlockAccessor accessor, BlockSelection selection, ItemStack? stack = null) =>
        selection?.Position is not null && accessor?.GetBlockEntity(selection.Position) is BlockEntitySmallStructure
        { Structure.CeilingMounted: true } ? metalSounds : base.GetSounds(accessor, selection, stack);
    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer player) =>
        base.GetPlacedBlockInfo(world, pos, player) + RollerInteraction.Info(world, pos, player);
    public override bool IsClimbable(BlockPos pos)
    {
        if (api?.World.BlockAccessor.GetBlockEntity(pos) is BlockEntitySmallStructure block && block.Structure is { } structure)
            return SmallStructureAssets.LadderCell(structure, pos);
        return false;
    }
    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) =>
        world.BlockAccessor.GetBlockEntity(pos) is BlockEntitySmallStructure { Structure: { } structure }
            ? Lang.Get($"gondolacablecar:item-{SmallStructureAssets.KitCode(structure)}")
            : base.GetPlacedBlockName(world, pos);
    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor accessor, BlockPos pos) => accessor.GetBlockEntity(pos) is BlockEntitySmallStructure block ? block.Boxes() : [];
    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor accessor, BlockPos pos) => ControlSelectionProxy.Select(accessor, pos, GetCollisionBoxes(accessor, pos));
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer player, BlockSelection selection)
    {
        // Checked in order, and the first handler that claims the click wins. Holding the route
        // planner leaves the click unhandled.
        if (ItemRoutePlanner.IsHeldBy(player)) return false;
        if (ControlSelectionProxy.Interact(world, player, selection)) return true;
        if (RollerInteraction.TryExchange(world, player, selection)) return true;
        if (world.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntitySmallStructure { Structure: not null }) return false;
        if (player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is ItemSmallCabinKit)
        {
            // Placement starts only on the server, but the click is claimed on both sides.
            if (player is IServerPlayer server) GondolaCableCarModSystem.For(world)?.SmallPlacement?.Begin(server, selection);
            return true;
        }
        return ItemCableSpool.IsHeldBy(player) && ItemCableSpool.HandleSelection(player.Entity, selection.Position, selection);
    }
    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        // Base breaking logic is not called; removal happens on the server through TryRemove.
        if (world.Side == EnumAppSide.Server) SmallStructurePlacement.TryRemove(world, pos, byPlayer);
    }
}
