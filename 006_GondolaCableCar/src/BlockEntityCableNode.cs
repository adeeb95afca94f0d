/*
 * Keeps the master block entity of a multi-block gondola structure node: it holds the route and
 * node identity, kind, style, rotation, layout versions and structure origin, saves them to tree
 * attributes, and registers itself with the mod system's route manager and roller wear tracker on
 * configure and load. On the server it fits station power-axle ports and a control lever into the
 * structure's cells. It also schedules delayed migrations of older layouts from Initialize. On the
 * client it builds the large model and roller renderers, and disposes them when orientation,
 * layout, wear or construction data change. Removal clears the owned cells unless the suppression
 * flag was set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar;

public sealed class BlockEntityCableNode : BlockEntity
{
    /// <summary>
    /// Target generation for underground compact layouts. Configure stamps it on new underground
    /// nodes, and Initialize schedules MigrateUndergroundLayout for any lower value.
    /// </summary>
    internal const int CurrentCompactLayoutVersion = 6;
    internal const int FreeBoardingFloorLayoutVersion = 6;
    internal const int SixBlockCompactLayoutVersion = 1;
    private string routeId = string.Empty;
    private string nodeId = string.Empty;
    private GondolaNodeKind kind;
    private GondolaStructureStyle structureStyle;
    private int quarterTurns;
    /// <summary>
    /// Defaults to 1, and FromTreeAttributes falls back to 1 when the key is absent. Values below 3
    /// get no large renderer, and exactly 2 triggers MigrateToLargeModelLayout.
    /// </summary>
    private int layoutVersion = 1;
    /// <summary>
    /// Stays 0 for non-underground styles, because Configure only sets it for Underground.
    /// </summary>
    private int compactLayoutVersion;
    /// <summary>
    /// Saved flag. Together with the construction geometry check it makes HasStandardSlimControl
    /// true, which skips the power port and lever installs and lets removal clear owned ceiling
    /// station controls.
    /// </summary>
    internal bool CreativeStandardSlimControl;
    /// <summary>
    /// Null until Configure or FromTreeAttributes sets it. StructureOrigin then falls back to this
    /// block's own position.
    /// </summary>
    private BlockPos? structureOrigin;
    /// <summary>
    /// Guard read by OnBlockRemoved. When it is already true, removal skips clearing cells and
    /// skips removing the route node. Relocation and SuppressConfirmedConstructionCleanup set it
    /// for that reason.
    /// </summary>
    private bool removingStructure;
    internal readonly CompletedConstructionData Construction = new();
    internal bool HasStandardSlimControl => CreativeStandardSlimControl ||
        ConstructionControlGeometry.StandardSlim(Construction.State);
    /// <summary>
    /// Set only by FromTreeAttributes and handed to ConstructionConversionIntent.Loaded in
    /// Initialize. It tells whether this entity came from saved data rather than fresh placement.
    /// </summary>
    private bool constructionLoadedFromTree;
    /// <summary>
    /// Client-only visuals created by EnsureLargeRenderer. They are nulled on disposal so that the
    /// next EnsureLargeRenderer call rebuilds them.
    /// </summary>
    private LargeStructureRenderer? largeRenderer;
    private LargeRollerVisuals? rollerVisuals;
    private ConstructionMaterialTextures? constructionTextures;
    internal RollerWearState WheelWear;
    internal string RouteId => routeId;
    internal string NodeId => nodeId;
    internal GondolaNodeKind Kind => kind;
    internal GondolaStructureStyle StructureStyle => structureStyle;
    internal int QuarterTurns => quarterTurns;
    internal int LayoutVersion => layoutVersion;
    internal int CompactLayoutVersion => compactLayoutVersion;
    internal BlockPos StructureOrigin => structureOrigin ?? Pos;
    /// <summary>
    /// Null until Api is assigned during Initialize, so every use goes through null-conditional
    /// access or a default config.
    /// </summary>
    private GondolaCableCarModSystem? ModSystem => Api is null ? null : GondolaCableCarModSystem.For(Api);
    /// <summary>
    /// Maps the reserved offsets for the current kind, rotation, style and layout versions into
    /// world positions from the origin. A default config is used when the mod system is missing.
    /// The query runs again on each enumeration, so it reflects the current fields.
    /// </summary>
    internal IEnumerable<BlockPos> OccupiedPositions =>
        StructureDefinition.GetReservedOffsets(kind, quarterTurns,
            ModSystem?.Config ?? new(), layoutVersion, structureStyle,
            compactLayoutVersion)
            .Select(offset => GondolaUtil.AddOffset(StructureOrigin, offset));

    /// <summary>
    /// Sets the full identity of a newly built node. The origin defaults to this position, and the
    /// default layout version 3 enables the large renderer. Underground nodes start at the current
    /// compact version, so they never schedule the underground migration. Marking dirty pushes the
    /// new state to clients; the node is then registered as live and attached to roller wear
    /// tracking.
    /// </summary>
    internal void Configure(string configuredRouteId, string configuredNodeId,
        GondolaNodeKind configuredKind, int configuredQuarterTurns,
        int configuredLayoutVersion = 3,
        GondolaStructureStyle configuredStyle = GondolaStructureStyle.Surface,
        BlockPos? configuredStructureOrigin = null)
    {
        routeId = configuredRouteId;
        nodeId = configuredNodeId;
        kind = configuredKind;
        structureStyle = configuredStyle;
        quarterTurns = configuredQuarterTurns;
        layoutVersion = configuredLayoutVersion;
        // Copied so that later changes to the caller's position object cannot move the stored
        // origin.
        structureOrigin = (configuredStructureOrigin ?? Pos).Copy();
        compactLayoutVersion = configuredStyle == GondolaStructureStyle.Underground
            ? CurrentCompactLayoutVersion
            : 0;
        MarkDirty(true);
        ModSystem?.RouteManager?.RegisterLiveNode(this);
        ModSystem?.RollerWear?.Attach(this);
    }

    /// <summary>
    /// Accepts only non-small construction profiles whose site origin, medium kind and medium style
    /// all equal this structure's. Any mismatch throws before anything changes. On success the
    /// renderer is rebuilt so the new construction materials show up.
    /// </summary>
    internal void InstallConstruction(ConstructionSiteState state)
    {
        if (ConstructionProfiles.All[state.ProfileCode].Small ||
            !ConstructionSiteGeometry.Origin(state).Equals(StructureOrigin) ||
            ConstructionSiteGeometry.MediumKind(state) != kind ||
            state.MediumStyleValue != (int)structureStyle)
        {
            throw new InvalidOperationException(
                "Construction does not match this finished structure.");
        }
        Construction.Set(state);
        DisposeLargeRenderer();
        EnsureLargeRenderer();
        MarkDirty(true);
    }

    /// <summary>
    /// GameMath.Mod maps any turn count into 0..3, for example -1 becomes 3 and 5 becomes 1. An
    /// unchanged value returns early, which avoids rebuilding the renderer and resyncing. Otherwise
    /// the old visuals are disposed before the new rotation is drawn.
    /// </summary>
    internal void Reorient(int configuredQuarterTurns)
    {
        int normalized = GameMath.Mod(configuredQuarterTurns, 4);
        if (quarterTurns == normalized) return;
        quarterTurns = normalized;
        DisposeLargeRenderer();
        MarkDirty(true);
        EnsureLargeRenderer();
    }

    internal void ReassignRoute(string configuredRouteId)
    {
        // Ordinal comparison. An identical id is a no-op, so no network update is sent.
        if (string.Equals(routeId, configuredRouteId, StringComparison.Ordinal))
            return;
        routeId = configuredRouteId;
        MarkDirty(true);
    }

    /// <summary>
    /// Runs only on the server, only for stations and never for ceiling style. Standard slim
    /// controls skip it entirely. Every eligible style gets the primary port, and only Surface also
    /// gets the bottom port.
    /// </summary>
    internal void EnsureStationPowerPort()
    {
        if (HasStandardSlimControl) return;
        if (kind != GondolaNodeKind.Station ||
            structureStyle == GondolaStructureStyle.Ceiling ||
            Api?.Side != EnumAppSide.Server) return;

        EnsurePrimaryStationPowerPort();
        if (structureStyle == GondolaStructureStyle.Surface)
            EnsureStationBottomPowerPort();
    }

    /// <summary>
    /// Places or repairs the main power-axle port cell. The block code is
    /// "stationpowerport-&lt;side&gt;", or "stationpowerportunderground-&lt;side&gt;" for
    /// underground, where the side comes from the rotation and style. The method stops with a log
    /// message when the block is unregistered or when the target cell holds a foreign block.
    /// </summary>
    private void EnsurePrimaryStationPowerPort()
    {
        if (kind != GondolaNodeKind.Station ||
            structureStyle == GondolaStructureStyle.Ceiling ||
            Api?.Side != EnumAppSide.Server) return;

        GondolaCableCarConfig config = ModSystem?.Config ?? new();
        BlockPos port = GondolaUtil.AddOffset(StructureOrigin,
            StructureDefinition.GetStationPowerPortOffset(
                quarterTurns, config, structureStyle));
        string side = StructureDefinition.GetStationPowerPortSide(
            quarterTurns, structureStyle);
        AssetLocation portCode = new("gondolacablecar", structureStyle == GondolaStructureStyle.Underground
            ? "stationpowerportunderground-" + side
            : "stationpowerport-" + side);
        Block desiredBlock = Api.World.GetBlock(portCode);
        if (desiredBlock is not BlockStationPowerPort blockPort)
        {
            Api.Logger.Error("[GondolaCableCar] Missing station power port block {0}.",
                portCode);
            return;
        }

        Block existingBlock = Api.World.BlockAccessor.GetBlock(port);
        // Counts an underground port already bound to this master as replaceable. Its code may
        // differ from the desired side variant.
        bool existingPort = Api.World.BlockAccessor.GetBlockEntity(port)
            is BlockEntityStationPowerPort existingPortEntity
            && existingPortEntity.MasterPosition.Equals(Pos)
            && existingBlock.Code?.Domain == "gondolacablecar"
            && existingBlock.Code.Path.StartsWith("stationpowerportunderground-",
                StringComparison.Ordinal);
        // An underground controller lever owned by this master may also sit on the port cell. It
        // is treated as replaceable so the port can take that cell.
        bool existingController = structureStyle == GondolaStructureStyle.Underground
            && existingBlock.Code?.Domain == "gondolacablecar"
            && existingBlock.Code.Path.StartsWith("stationcontrolleverunderground-",
                StringComparison.Ordinal)
            && Api.World.BlockAccessor.GetBlockEntity(port)
            is BlockEntityStructurePart existingControllerPart
            && existingControllerPart.MasterPosition.Equals(Pos);
        // Operator precedence groups this as air, OR a structure-part block of this mod, OR either
        // earlier ownership case.
        bool replaceableCell = (existingBlock.Id == 0 ||
            existingBlock.Code?.Domain == "gondolacablecar"
            && existingBlock.Code.Path.StartsWith("structurepart-", StringComparison.Ordinal))
            | existingPort | existingController;
        // An exact code match means the cell already holds the right port. It is only
        // reconfigured, never re-placed.
        bool matchingPort = existingBlock.Code?.Equals(portCode) == true;
        if (!matchingPort && !replaceableCell)
        {
            Api.Logger.Warning("[GondolaCableCar] Could not retrofit station power port at {0}; the structure cell is occupied by {1}.",
                port, existingBlock.Code);
            return;
        }

        // Scans other cells of this structure where a port block of this mod may sit. Surface uses
        // three candidates derived from station height and half width, for example height 8 and
        // half width 3 give (0,8,0), (-3,2,0) and (-3,6,0) before rotation. Underground uses five
        // fixed offsets.
        foreach (BlockPos alternate in structureStyle == GondolaStructureStyle.Surface
            ? new[]
            {
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(new BlockPos(0, config.StationHeight, 0),
                        quarterTurns)),
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(new BlockPos(-config.StationHalfWidth, 2, 0),
                        quarterTurns)),
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(
                        new BlockPos(-config.StationHalfWidth,
                            Math.Max(2,
                                config.StationHeight - 2),
                            0), quarterTurns))
            }
            : new[]
            {
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(new BlockPos(-2, 5, 0), quarterTurns)),
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(new BlockPos(-2, 4, 0), quarterTurns)),
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(new BlockPos(3, 0, -3), quarterTurns)),
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(new BlockPos(3, 0, -4), quarterTurns)),
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(new BlockPos(4, 0, -3), quarterTurns))
            })
        {
            if (alternate.Equals(port)) continue;
            Block existing = Api.World.BlockAccessor.GetBlock(alternate);
            if (existing.Code?.Domain != "gondolacablecar") continue;
            if (existing.Code.Path.StartsWith("stationpowerport-", StringComparison.Ordinal)
                || existing.Code.Path.StartsWith("stationpowerportunderground-",
                    StringComparison.Ordinal))
            {
                // Ports at the station-height level, or at the two underground offsets checked
                // next, are cleared to air. Any other stray port becomes a "structurepart-space"
                // reservation owned by this master.
                bool mountedLowerPort = alternate.Y == StructureOrigin.Y + config.StationHeight;
                if (mountedLowerPort
                    || alternate.Equals(GondolaUtil.AddOffset(StructureOrigin,
                        GondolaUtil.RotateOffset(new BlockPos(4, 0, -3), quarterTurns)))
                    || alternate.Equals(GondolaUtil.AddOffset(StructureOrigin,
                        GondolaUtil.RotateOffset(new BlockPos(3, 0, -4), quarterTurns))))
                {
                    Api.World.BlockAccessor.SetBlock(0, alternate);
                    continue;
                }
                Block reservation = Api.World.GetBlock(
                    new AssetLocation("gondolacablecar", "structurepart-space"));
                if (reservation is null) continue;
                Api.World.BlockAccessor.SetBlock(reservation.Id, alternate);
                if (Api.World.BlockAccessor.GetBlockEntity(alternate)
                    is BlockEntityStructurePart alternatePart)
                {
                    alternatePart.Configure(Pos, null);
                }
            }
        }

        bool replacedBlock = !matchingPort;
        if (replacedBlock)
            Api.World.BlockAccessor.SetBlock(desiredBlock.Id, port);

        if (Api.World.BlockAccessor.GetBlockEntity(port) is not BlockEntityStationPowerPort store) return;
        if (!store.IsConfiguredFor(Pos, routeId, nodeId))
            store.Configure(Pos, routeId, nodeId);
        BEBehaviorMPConsumer consumer = store.GetBehavior<BEBehaviorMPConsumer>();
        // WasPlaced runs again when the block is new or when the consumer has no mechanical
        // network, so that the port joins a network. Surface ports attach from above, and
        // underground ports attach on a horizontal face chosen by the rotation.
        if (replacedBlock || consumer?.Network is null)
        {
            BlockFacing attachFace = structureStyle == GondolaStructureStyle.Underground
                ? StructureProfile.HorizontalPowerFace(quarterTurns)
                : BlockFacing.UP;
            blockPort.WasPlaced(Api.World, port, attachFace);
        }
        if (replacedBlock)
        {
            Api.Logger.Notification(structureStyle == GondolaStructureStyle.Underground
                ? "[GondolaCableCar] Underground station power axle installed at {0}; connect from its exposed outside face."
                : "[GondolaCableCar] Integrated station power axle installed at {0}; connect from above.",
                port);
        }
    }

    /// <summary>
    /// Surface stations get a second port "stationpowerport-bottom" attached downward. It uses the
    /// same occupancy rule as the primary port: an exact match, air or a mod structure part may be
    /// used, and anything else only logs a warning.
    /// </summary>
    private void EnsureStationBottomPowerPort()
    {
        if (Api?.Side != EnumAppSide.Server ||
            kind != GondolaNodeKind.Station ||
            structureStyle != GondolaStructureStyle.Surface)
            return;

        BlockPos port = GondolaUtil.AddOffset(StructureOrigin,
            StructureDefinition.GetStationBottomPowerPortOffset(quarterTurns));
        AssetLocation portCode = new("gondolacablecar", "stationpowerport-bottom");
        Block desiredBlock = Api.World.GetBlock(portCode);
        if (desiredBlock is not BlockStationPowerPort blockPort)
        {
            Api.Logger.Error("[GondolaCableCar] Missing lower station power port block {0}.",
                portCode);
            return;
        }

        Block existingBlock = Api.World.BlockAccessor.GetBlock(port);
        bool existingPort = existingBlock.Code?.Equals(portCode) == true;
        bool replaceableCell = existingBlock.Id == 0 ||
            existingBlock.Code?.Domain == "gondolacablecar"
            && existingBlock.Code.Path.StartsWith("structurepart-", StringComparison.Ordinal);
        if (!existingPort && !replaceableCell)
        {
            Api.Logger.Warning("[GondolaCableCar] Could not retrofit lower station power port at {0}; the structure cell is occupied by {1}.",
                port, existingBlock.Code);
            return;
        }

        bool replaced = !existingPort;
        if (replaced)
            Api.World.BlockAccessor.SetBlock(desiredBlock.Id, port);
        if (Api.World.BlockAccessor.GetBlockEntity(port)
            is not BlockEntityStationPowerPort store) return;
        if (!store.IsConfiguredFor(Pos, routeId, nodeId))
            store.Configure(Pos, routeId, nodeId);
        BEBehaviorMPConsumer consumer = store.GetBehavior<BEBehaviorMPConsumer>();
        if (replaced || consumer?.Network is null)
            blockPort.WasPlaced(Api.World, port, BlockFacing.DOWN);
        if (replaced)
        {
            Api.Logger.Notification("[GondolaCableCar] Lower station power axle installed at {0}; connect from below.",
                port);
        }
    }

    /// <summary>
    /// Server-only, for non-ceiling stations without standard slim controls. The lever variant
    /// encodes the current cabin gear direction, and a missing route counts as Neutral. Lever
    /// blocks of this mod found at the other candidate offsets are turned into
    /// "structurepart-reserved" cells owned by this master. That leaves a single lever in the
    /// structure.
    /// </summary>
    internal void EnsureStationControlLever()
    {
        if (HasStandardSlimControl) return;
        if (kind != GondolaNodeKind.Station || Api?.Side != EnumAppSide.Server ||
            structureStyle == GondolaStructureStyle.Ceiling) return;
        GondolaGearDirection direction =
            ModSystem?.RouteManager?.GetRoute(routeId)?.Cabin.Direction
            ?? GondolaGearDirection.Neutral;
        BlockPos lever = GondolaUtil.AddOffset(StructureOrigin,
            StructureDefinition.GetStationControlLeverOffset(quarterTurns, structureStyle));
        foreach (BlockPos alternate in structureStyle == GondolaStructureStyle.Underground
            ? new[]
            {
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(new BlockPos(2, 1, -2), quarterTurns)),
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(new BlockPos(2, 2, -3), quarterTurns)),
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(new BlockPos(2, 0, -3), quarterTurns)),
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(new BlockPos(3, 0, -3), quarterTurns)),
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(new BlockPos(-3, 0, -3), quarterTurns))
            }
            : new[]
            {
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(new BlockPos(3, 2, -3), quarterTurns)),
                GondolaUtil.AddOffset(StructureOrigin,
                    GondolaUtil.RotateOffset(new BlockPos(3, 1, -3), quarterTurns))
            })
        {
            if (alternate.Equals(lever)) continue;
            Block existing = Api.World.BlockAccessor.GetBlock(alternate);
            if (existing.Code?.Domain != "gondolacablecar" ||
                !existing.Code.Path.StartsWith("stationcontrollever", StringComparison.Ordinal))
                continue;
            Block reservation = Api.World.GetBlock(new AssetLocation(
                "gondolacablecar", "structurepart-reserved"));
            if (reservation is null) continue;
            Api.World.BlockAccessor.SetBlock(reservation.Id, alternate);
            if (Api.World.BlockAccessor.GetBlockEntity(alternate) is BlockEntityStructurePart alternatePart)
                alternatePart.Configure(Pos, null);
        }
        // Builds for example "stationcontrollever-<side>-<state>", or the underground prefix,
        // where the state comes from GetGearState for the current direction.
        string leverCode = (structureStyle == GondolaStructureStyle.Underground
            ? "stationcontrolleverunderground-"
            : "stationcontrollever-") +
            StructureDefinition.GetStationControlLeverSide(
                quarterTurns, structureStyle) +
            "-" + StructureDefinition.GetGearState(direction);
        AssetLocation code = new("gondolacablecar", leverCode);
        Block desired = Api.World.GetBlock(code);
        if (desired is null)
        {
            Api.Logger.Error("[GondolaCableCar] Missing station control lever block {0}.", code);
            return;
        }
        Block existingBlock = Api.World.BlockAccessor.GetBlock(lever);
        bool existingControl = existingBlock.Code?.Domain == "gondolacablecar"
            && existingBlock.Code.Path.StartsWith("stationcontrollever", StringComparison.Ordinal);
        bool replaceable = existingBlock.Id == 0 ||
            existingBlock.Code?.Domain == "gondolacablecar"
            && existingBlock.Code.Path.StartsWith("structurepart-", StringComparison.Ordinal);
        // Places the lever only when the exact variant is absent. Any other lever variant, air or
        // a mod structure part may be overwritten, and anything else aborts with a warning.
        if (existingBlock.Code?.Equals(code) != true)
        {
            if (!existingControl && !replaceable)
            {
                Api.Logger.Warning("[GondolaCableCar] Could not install station control lever at {0}; occupied by {1}.",
                    lever, existingBlock.Code);
                return;
            }
            Api.World.BlockAccessor.SetBlock(desired.Id, lever);
        }
        // Configures the lever cell with this master and the body material taken from the
        // construction state, on every call.
        if (Api.World.BlockAccessor.GetBlockEntity(lever)
            is BlockEntityStructurePart store)
            store.Configure(Pos, ConstructionControlMaterial.Body(Construction.State));
    }

    /// <summary>
    /// base.Initialize must run first because it assigns Api. The server-side migrations and the
    /// tower ground release are deferred callbacks, run 100 and 150 ms later rather than inline in
    /// Initialize. Construction returns are resumed only on the server when construction data
    /// exist.
    /// </summary>
    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        ConstructionConversionIntent.Loaded(this,
            constructionLoadedFromTree);
        GondolaCableCarModSystem.For(api)?.RouteManager?.RegisterLiveNode(this);
        if (api.Side == EnumAppSide.Server && Construction.HasData)
            GondolaCableCarModSystem.For(api)?.ConstructionSites?.ResumeReturn(NodeId);
        GondolaCableCarModSystem.For(api)?.RollerWear?.Attach(this);
        EnsureLargeRenderer();
        if (api.Side == EnumAppSide.Server && layoutVersion == 2)
        {
            // Runs only for layout 2. The migration itself checks the version again, so a later
            // state change makes it a no-op.
            api.Event.RegisterCallback(_ => MigrateToLargeModelLayout(), 100);
        }
        if (api.Side == EnumAppSide.Server && TowerFeatures.IsLargeTower(this))
        {
            api.Event.RegisterCallback(_ =>
            {
                // Acts only if this instance is still the entity at its position when the callback
                // fires. A replaced or removed entity does nothing.
                if (api.World.BlockAccessor.GetBlockEntity(Pos) == this)
                    TowerFeatures.ReleaseOldGround(this);
            }, 150);
        }
        if (api.Side == EnumAppSide.Server &&
            structureStyle == GondolaStructureStyle.Underground &&
            compactLayoutVersion < CurrentCompactLayoutVersion)
        {
            api.Event.RegisterCallback(_ => MigrateUndergroundLayout(), 150);
        }
    }

    /// <summary>
    /// Unloading only drops visuals and live registrations. The structure cells and the route node
    /// stay in the world.
    /// </summary>
    public override void OnBlockUnloaded()
    {
        DisposeLargeRenderer();
        ModSystem?.RouteManager?.UnregisterLiveNode(this);
        base.OnBlockUnloaded();
        ModSystem?.RollerWear?.Detach(this);
    }

    /// <summary>
    /// Call before removing the block when the cleanup of cells and the route node must not run.
    /// </summary>
    internal void SuppressConfirmedConstructionCleanup() => removingStructure = true;

    public override void OnBlockRemoved()
    {
        DisposeLargeRenderer();
        ModSystem?.RouteManager?.UnregisterLiveNode(this);
        if (!removingStructure && Api?.Side == EnumAppSide.Server)
        {
            // Set before clearing cells so that any further OnBlockRemoved call on this entity
            // skips the cleanup.
            removingStructure = true;
            StationBoardingPlatform.RemoveForStation(
                Api.World, this);
            foreach (BlockPos position in OccupiedPositions)
            {
                // The master cell is skipped because it is the block being removed.
                if (position.Equals(Pos)) continue;
                Block existing = Api.World.BlockAccessor.GetBlock(position);
                // Offset back to origin-relative space, which is what PreserveGround expects.
                BlockPos offset = new(position.X - StructureOrigin.X,
                    position.Y - StructureOrigin.Y,
                    position.Z - StructureOrigin.Z);
                // Ground cells that the tower rules preserve are left alone, unless they are
                // structure parts owned by this master.
                if (TowerFeatures.PreserveGround(kind, structureStyle, offset,
                        quarterTurns) &&
                    (Api.World.BlockAccessor.GetBlockEntity(position)
                        is not BlockEntityStructurePart ground
                    || !ground.MasterPosition.Equals(Pos)))
                    continue;
                // Only blocks of this mod are cleared: structure parts, both port kinds, levers,
                // and with standard slim controls any ceiling station control owned by this
                // master. Foreign blocks placed into the footprint survive.
                if (existing.Code?.Domain == "gondolacablecar" &&
                    (existing.Code.Path.StartsWith("structurepart-", StringComparison.Ordinal) ||
                        existing.Code.Path.StartsWith("stationpowerport-", StringComparison.Ordinal) ||
                        existing.Code.Path.StartsWith("stationpowerportunderground-",
                            StringComparison.Ordinal) ||
                        existing.Code.Path.StartsWith("stationcontrollever", StringComparison.Ordinal) ||
                        (HasStandardSlimControl && Api.World.BlockAccessor.GetBlockEntity(position)
                                is BlockEntityCeilingStationControl control
                            && control.MasterPosition.Equals(Pos))))
                    Api.World.BlockAccessor.SetBlock(0, position);
            }
            // Drops the node from its route and resumes any construction return for this node id.
            ModSystem?.RouteManager?.RemoveNode(routeId, nodeId);
            ModSystem?.ConstructionSites?.ResumeReturn(nodeId);
        }
        base.OnBlockRemoved();
        ModSystem?.RollerWear?.Detach(this);
    }

    /// <summary>
    /// Returns (0, 0) for non-stations and for stations without a mechanical network. Otherwise it
    /// sets the consumer's resistance from the config, the cabin variant and whether the route is
    /// hauling. It then reports the network id and the power derived from that resistance and the
    /// consumer's true speed.
    /// </summary>
    internal (long NetworkId, double Power) ReadMechanicalContribution()
    {
        if (kind != GondolaNodeKind.Station)
            return (0L, 0d);
        BEBehaviorMPConsumer consumer = GetBehavior<BEBehaviorMPConsumer>();
        if (consumer?.Network is null)
            return (0L, 0d);
        GondolaCableCarConfig config = ModSystem?.Config ?? new();
        RouteRecord? route = ModSystem?.RouteManager?.GetRoute(routeId);
        // Hauling requires an existing cabin, a Valid route, a non-Neutral gear and a released
        // parking latch. Any missing piece counts as idle resistance.
        bool hauling = route?.Cabin.Exists == true
            && route.Validity == GondolaRouteValidity.Valid
            && route.Cabin.Direction != GondolaGearDirection.Neutral
            && !route.Cabin.ParkingLatch;
        consumer.Resistance = GondolaPower.StationResistance(
            config, route?.Cabin.Variant, hauling);
        return (consumer.Network.networkId,
            GondolaPower.ConsumedPower(consumer.Resistance,
                consumer.TrueSpeed));
    }

    /// <summary>
    /// The origin goes through StructureOrigin, so the saved data always hold origin keys, even
    /// when the field was never set.
    /// </summary>
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetString("routeId", routeId);
        GondolaRollerWear.Write(this, tree);
        Construction.Write(tree);
        tree.SetString("nodeId", nodeId);
        tree.SetInt("kind", (int)kind);
        tree.SetInt("structureStyle", (int)structureStyle);
        tree.SetInt("quarterTurns", quarterTurns);
        tree.SetInt("layoutVersion", layoutVersion);
        tree.SetInt("compactLayoutVersion", compactLayoutVersion);
        tree.SetBool("creativeStandardSlimControl", CreativeStandardSlimControl);
        tree.SetInt("structureOriginX", StructureOrigin.X);
        tree.SetInt("structureOriginY", StructureOrigin.Y);
        tree.SetInt("structureOriginZ", StructureOrigin.Z);
        tree.SetInt("structureOriginDimension", StructureOrigin.dimension);
    }

    /// <summary>
    /// Runs on both sides, including client updates. The previous kind, style, rotation, layout and
    /// broken-roller mask are captured first. The renderer is then disposed only when one of them,
    /// or the construction data, actually changed. Keys missing from older saves default to style
    /// 0, layout 1, compact version 0 and an origin equal to this position.
    /// </summary>
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        CreativeStandardSlimControl = tree.GetBool("creativeStandardSlimControl", false);
        constructionLoadedFromTree = true;
        GondolaNodeKind previousKind = kind;
        GondolaStructureStyle previousStyle = structureStyle;
        int previousTurns = quarterTurns;
        int previousLayout = layoutVersion;
        int previousWear = GondolaRollerWear.BrokenMask(WheelWear);
        base.FromTreeAttributes(tree, worldAccessForResolve);
        bool constructionChanged = Construction.Read(tree, worldAccessForResolve.Logger);
        GondolaRollerWear.Read(this, tree);
        routeId = tree.GetString("routeId");
        nodeId = tree.GetString("nodeId");
        kind = (GondolaNodeKind)tree.GetInt("kind");
        structureStyle = (GondolaStructureStyle)(tree.HasAttribute("structureStyle")
            ? tree.GetInt("structureStyle") : 0);
        quarterTurns = tree.GetInt("quarterTurns");
        layoutVersion = tree.HasAttribute("layoutVersion")
            ? tree.GetInt("layoutVersion") : 1;
        compactLayoutVersion = tree.HasAttribute("compactLayoutVersion")
            ? tree.GetInt("compactLayoutVersion") : 0;
        structureOrigin = tree.HasAttribute("structureOriginX")
            ? new BlockPos(tree.GetInt("structureOriginX"),
                tree.GetInt("structureOriginY"), tree.GetInt("structureOriginZ"),
                tree.GetInt("structureOriginDimension"))
            : Pos.Copy();
        if (kind != previousKind || structureStyle != previousStyle ||
            quarterTurns != previousTurns || layoutVersion != previousLayout ||
            GondolaRollerWear.BrokenMask(WheelWear) != previousWear ||
            constructionChanged)
            DisposeLargeRenderer();
        // Api is still null when loading happens before Initialize. In that case Initialize
        // performs the roller wear attach instead.
        if (Api is not null)
            ModSystem?.RollerWear?.Attach(this);
        // Rebuilds the visuals after a change-driven disposal. It is a no-op when the visuals
        // still exist.
        EnsureLargeRenderer();
    }

    /// <summary>
    /// Builds visuals only on the client, only for layout 3 and above, and only once per disposal.
    /// The shape rotates with the quarter turns plus 45 degrees for the Diagonal style. The static
    /// model uses the "&lt;shape&gt;-detailed-static" name. The roller visuals receive the
    /// broken-roller mask, or 0 when wear tracking is absent.
    /// </summary>
    private void EnsureLargeRenderer()
    {
        if (layoutVersion < 3 || largeRenderer != null ||
            Api is not ICoreClientAPI client) return;
        string shapeName = StructureProfile.Resolve(
            kind, structureStyle, ModSystem!.Config).ShapeName;
        float degrees = LargeStructureRenderer.ModelRotationDegrees(quarterTurns)
            + (structureStyle == GondolaStructureStyle.Diagonal ? 45f : 0f);
        largeRenderer = CompletedConstructionVisual.Create(
            client, StructureOrigin, Pos, shapeName + "-detailed-static",
            degrees, Construction.State, out constructionTextures);
        rollerVisuals = new LargeRollerVisuals(client, StructureOrigin, Pos,
            shapeName, degrees, nodeId,
            ModSystem?.RollerWear is null ? 0
                : GondolaRollerWear.BrokenMask(WheelWear));
    }

    /// <summary>
    /// Every field is disposed null-safely and then cleared, so calling this repeatedly is harmless
    /// and the next EnsureLargeRenderer rebuilds everything.
    /// </summary>
    private void DisposeLargeRenderer()
    {
        largeRenderer?.Dispose();
        largeRenderer = null;
        constructionTextures?.Dispose();
        constructionTextures = null;
        rollerVisuals?.Dispose();
        rollerVisuals = null;
    }

    /// <summary>
    /// Converts a layout-2 structure to layout 3 by walking the layout-3 cells. Cells at the
    /// master, collider cells, and cells not holding a mod structure part are skipped. The rest are
    /// swapped to the desired part block and re-pointed at this master. A missing block aborts
    /// before the version changes, so the migration is retried on the next load.
    /// </summary>
    private void MigrateToLargeModelLayout()
    {
        if (Api?.Side != EnumAppSide.Server || layoutVersion != 2) return;
        GondolaCableCarConfig config = ModSystem?.Config ?? new();
        IReadOnlyList<StructureCell> cells = StructureDefinition.GetCells(
            kind, quarterTurns, config, 3, structureStyle, compactLayoutVersion).ToArray();
        foreach (StructureCell cell in cells)
        {
            BlockPos position = GondolaUtil.AddOffset(StructureOrigin, cell.Offset);
            if (position.Equals(Pos) ||
                cell.PartKind is StructurePartKind.ColliderFloor or
                    StructurePartKind.ColliderPost or StructurePartKind.WallCollider)
            {
                continue;
            }
            Block existing = Api.World.BlockAccessor.GetBlock(position);
            if (existing.Code?.Domain != "gondolacablecar" ||
                !existing.Code.Path.StartsWith("structurepart-", StringComparison.Ordinal))
                continue;

            string desiredCode = cell.PartKind switch
            {
                StructurePartKind.ColliderFloor => "structurepart-collider-floor",
                StructurePartKind.ColliderPost => "structurepart-collider-post",
                _ => "structurepart-reserved"
            };
            Block desired = Api.World.GetBlock(new AssetLocation(
                "gondolacablecar", desiredCode));
            if (desired is null)
            {
                Api.Logger.Error("[GondolaCableCar] Cannot migrate structure: missing block {0}.",
                    desiredCode);
                return;
            }
            if (existing.Id != desired.Id)
                Api.World.BlockAccessor.SetBlock(desired.Id, position);
            if (Api.World.BlockAccessor.GetBlockEntity(position)
                is BlockEntityStructurePart part)
                part.Configure(Pos, null);
        }

        // The version is bumped only after every cell is handled, so the migration does not run
        // twice.
        layoutVersion = 3;
        MarkDirty(true);
        Api.Logger.Notification("[GondolaCableCar] Migrated {0} structure at {1} to connected large-model layout.",
            kind, StructureOrigin);
    }

    /// <summary>
    /// Moves underground nodes below the current compact version onto the current layout. Station
    /// and guide kinds first scan the whole profile box, and any foreign block aborts the migration
    /// before anything is placed. Empty cells are then filled with reserved parts. Stations also
    /// move their controller, which sets the version there; other kinds set it directly.
    /// </summary>
    private void MigrateUndergroundLayout()
    {
        if (Api?.Side != EnumAppSide.Server ||
            structureStyle != GondolaStructureStyle.Underground ||
            compactLayoutVersion >= CurrentCompactLayoutVersion) return;

        GondolaCableCarConfig config = ModSystem?.Config ?? new();
        StructureProfile profile = StructureProfile.Resolve(
            kind, structureStyle, config);
        BlockPos origin = StructureOrigin.Copy();
        if (kind == GondolaNodeKind.Station ||
            kind == GondolaNodeKind.StationGuide)
        {
            List<BlockPos> spaces = [];
            // Scans a box of (2·HalfWidth+1) × Height × (2·HalfLength+1) cells. For example half
            // width 2, height 6 and half length 3 give 5·6·7 = 210 positions, each rotated by the
            // quarter turns.
            for (int x = -profile.HalfWidth; x <= profile.HalfWidth; x++)
            for (int y = 0; y < profile.Height; y++)
            for (int z = -profile.HalfLength; z <= profile.HalfLength; z++)
            {
                BlockPos position = GondolaUtil.AddOffset(origin,
                    GondolaUtil.RotateOffset(new BlockPos(x, y, z), quarterTurns));
                if (position.Equals(Pos)) continue;
                Block existing = Api.World.BlockAccessor.GetBlock(position);
                // Occupied cells must be owned by this master. Empty cells are only collected
                // here, so a later conflict leaves the world untouched.
                if (existing.Id != 0 && !IsOwnedStructureCell(position, Pos))
                {
                    Api.Logger.Warning(
                        "[GondolaCableCar] Could not migrate Slim {0} at {1}; required cell {2} is occupied by {3}.",
                        kind, origin, position, existing.Code);
                    return;
                }
                if (existing.Id == 0) spaces.Add(position);
            }

            Block reserved = Api.World.GetBlock(new AssetLocation(
                "gondolacablecar", "structurepart-reserved"));
            if (reserved is null)
            {
                Api.Logger.Error("[GondolaCableCar] Cannot migrate Slim structure: missing reserved structure block.");
                return;
            }
            foreach (BlockPos position in spaces)
            {
                Api.World.BlockAccessor.SetBlock(reserved.Id, position);
                if (Api.World.BlockAccessor.GetBlockEntity(position)
                    is BlockEntityStructurePart store)
                    store.Configure(Pos, null);
            }
        }

        // A failed relocation returns here, leaving the compact version below current so a later
        // load retries.
        if (kind == GondolaNodeKind.Station &&
            !RelocateSlimStationController(origin, config))
            return;

        if (kind != GondolaNodeKind.Station)
        {
            compactLayoutVersion = CurrentCompactLayoutVersion;
            structureOrigin = origin;
            MarkDirty(true);
            ModSystem?.RouteManager?.RegisterLiveNode(this);
            EnsureStationPowerPort();
            EnsureStationControlLever();
        }
        Api.Logger.Notification("[GondolaCableCar] Migrated compact Slim {0} at {1} to layout {2}.",
            kind, origin, CurrentCompactLayoutVersion);
    }

    /// <summary>
    /// Moves a Slim station's master block to the controller position of the new layout. If the
    /// target is already this position, only the version, the origin and the boarding floor are
    /// updated. Otherwise the target must be a cell owned by this master. The new controller is
    /// configured, the structure re-pointed and the port and lever installed, all inside a try
    /// block. Any exception rolls the target and the ownership back and re-registers this node.
    /// </summary>
    private bool RelocateSlimStationController(BlockPos origin, GondolaCableCarConfig config)
    {
        if (Api is null) return false;
        BlockPos oldMaster = Pos.Copy();
        BlockPos target = StructureDefinition.GetControllerPosition(
            origin, kind, quarterTurns, structureStyle);
        if (target.Equals(oldMaster))
        {
            compactLayoutVersion = CurrentCompactLayoutVersion;
            structureOrigin = origin;
            ReleaseSlimBoardingFloor(origin, oldMaster);
            MarkDirty(true);
            return true;
        }
        if (Api.World.BlockAccessor.GetBlock(oldMaster) is not BlockCableNode ||
            !IsOwnedStructureCell(target, oldMaster))
        {
            Api.Logger.Warning(
                "[GondolaCableCar] Could not relocate Slim station controller at {0}; target {1} is not an owned structure cell.",
                origin, target);
            return false;
        }

        Block oldBlock = Api.World.BlockAccessor.GetBlock(oldMaster);
        Block? existingTarget = Api.World.BlockAccessor.GetBlock(target);
        BlockEntityCableNode? replacement = null;
        try
        {
            // Placing the cable node block at the target creates the new block entity that takes
            // over as master.
            Api.World.BlockAccessor.SetBlock(oldBlock.Id, target);
            if (Api.World.BlockAccessor.GetBlockEntity(target)
                is not BlockEntityCableNode controller)
                throw new InvalidOperationException(
                    "Could not create the relocated Slim station controller.");
            replacement = controller;
            controller.Configure(routeId, nodeId, kind, quarterTurns, layoutVersion,
                structureStyle, origin);
            RepointSlimStructure(origin, target, config,
                CurrentCompactLayoutVersion);
            controller.EnsureStationPowerPort();
            controller.EnsureStationControlLever();
        }
        catch (Exception error)
        {
            // Marks the half-built replacement so that overwriting it does not trigger its
            // structure cleanup.
            if (replacement is not null) replacement.removingStructure = true;
            Api.World.BlockAccessor.SetBlock(existingTarget.Id, target);
            if (Api.World.BlockAccessor.GetBlockEntity(target)
                is BlockEntityStructurePart originalPart)
                originalPart.Configure(oldMaster, null);
            // Restores ownership using the old compact version's cell set, so cells keep pointing
            // at the original master.
            RepointSlimStructure(origin, oldMaster, config, compactLayoutVersion);
            ModSystem?.RouteManager?.RegisterLiveNode(this);
            Api.Logger.Error(
                "[GondolaCableCar] Slim station controller migration at {0} was rolled back: {1}",
                origin, error.Message);
            return false;
        }

        // Set before clearing the old block, so its OnBlockRemoved leaves the cells and the route
        // node to the new controller.
        removingStructure = true;
        Api.World.BlockAccessor.SetBlock(0, oldMaster);
        ReleaseSlimBoardingFloor(origin, oldMaster);
        return true;
    }

    /// <summary>
    /// Walks the cells of the given compact layout and points each one at the master. Power ports
    /// also get the route and node ids, and plain structure parts get a null material. The master's
    /// own cell is skipped.
    /// </summary>
    private void RepointSlimStructure(BlockPos origin, BlockPos master,
        GondolaCableCarConfig config, int targetCompactLayoutVersion)
    {
        if (Api is null) return;
        foreach (StructureCell cell in StructureDefinition.GetCells(
            kind, quarterTurns, config, layoutVersion, structureStyle, targetCompactLayoutVersion))
        {
            BlockPos position = GondolaUtil.AddOffset(origin,
                cell.Offset);
            if (position.Equals(master)) continue;
            if (Api.World.BlockAccessor.GetBlockEntity(position)
                is BlockEntityStationPowerPort power)
                power.Configure(master, routeId, nodeId);
            else if (Api.World.BlockAccessor.GetBlockEntity(position)
                is BlockEntityStructurePart part)
                part.Configure(master, null);
        }
    }

    /// <summary>
    /// Clears to air the Slim boarding-floor cells still owned by the old master. Cells owned by
    /// anything else are left in place.
    /// </summary>
    private void ReleaseSlimBoardingFloor(BlockPos origin, BlockPos oldMaster)
    {
        if (Api is null) return;
        foreach (BlockPos floor in StructureDefinition
            .GetSlimBoardingFloorOffsets(quarterTurns))
        {
            BlockPos position = GondolaUtil.AddOffset(origin, floor);
            if (position.Equals(oldMaster) ||
                !IsOwnedStructureCell(position, oldMaster)) continue;
            Api.World.BlockAccessor.SetBlock(0, position);
        }
    }

    /// <summary>
    /// True only for a block of this mod whose entity is a structure part or a power port with the
    /// given master position. A lever entity of another type, or a null Api, yields false.
    /// </summary>
    private bool IsOwnedStructureCell(BlockPos position, BlockPos master)
    {
        if (Api is null) return false;
        Block block = Api.World.BlockAccessor.GetBlock(position);
        BlockEntity blockEntity = Api.World.BlockAccessor.GetBlockEntity(position);
        return block.Code?.Domain == "gondolacablecar" &&
            ((blockEntity is BlockEntityStructurePart part &&
                part.MasterPosition.Equals(master)) ||
             (blockEntity is BlockEntityStationPowerPort power &&
                power.MasterPosition.Equals(master)));
    }
}
