/*
 * Maps a finished construction site to the real blocks that replace it, installs those blocks over
 * the site's placeholders, and later removes them during a refund. Layout gives one cell per
 * position, with a block code and an optional power face, and picks its scheme from the site's
 * profile. CanInstall, Install and HasInstalled all walk that same layout. Install converts cells
 * one at a time and records a conversion intent in each chunk first, so a pass that stops partway
 * can be resumed: cells already swapped but not yet configured are recognized as interrupted
 * targets. Both classes share the ownership checks that decide whether a block entity belongs to
 * this site and this completion operation, and removal only clears cells that pass them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>Transactional replacement between structural active-site records and real block identities.</summary>
internal sealed class ConstructionFinishedBlocks
{
    private readonly ICoreAPI api;
    private readonly GondolaCableCarConfig config;

    internal ConstructionFinishedBlocks(ICoreAPI api, GondolaCableCarConfig config)
    {
        this.api = api;
        this.config = config;
    }

    /// <summary>
    /// Builds the finished layout as cells holding a position, a block code in the gondolacablecar
    /// domain, and a power face that stays null unless the block needs one. Large single, utility
    /// and medium loop profiles decide per reserved position. Small profiles compare each
    /// position's offset from the origin against control and power offsets. Any other profile is
    /// built from structure definition cells.
    /// </summary>
    internal ConstructionFinishedCell[] Layout(ConstructionSiteState site)
    {
        if (LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out LargeSingleStructureKind largeKind))
        {
            // For floor-kind large structures, the cells one block below each control position
            // become powered floor cells. For other kinds this set stays null, so every cell that
            // is not side power is plain structure.
            var floors = largeKind == LargeSingleStructureKind.Floor ? LargeSingleControls.Positions(LargeSinglePlanning.Node(site)).Select(p => p.DownCopy(1)).ToHashSet() : null;
            return ConstructionSiteGeometry.ReservedPositions(api, site, config).Select(pos => LargeSingleSidePower.At(site, pos) is { } face
                ? new ConstructionFinishedCell(pos, "large-single-sidepower-" + face.Item2.Code, face.Item2)
                : new ConstructionFinishedCell(pos, floors?.Contains(pos) == true ? "large-single-powerfloor-ud" : "large-single-structure", null)).ToArray();
        }
        // Utility profiles supply their own layout.
        if (ConstructionUtilities.IsUtility(site.ProfileCode)) return ConstructionUtilityPlacement.Layout(site);
        if (MediumLoopConstructionProfiles.ByCode.ContainsKey(site.ProfileCode))
            return ConstructionSiteGeometry.ReservedPositions(api, site, config).Select(pos => MediumLoopMechanicalPorts.At(site, pos) is { } port
                ? new ConstructionFinishedCell(pos, "medium-loop-power-" + port, MediumLoopMechanicalPorts.Face(port))
                : new ConstructionFinishedCell(pos, "medium-loop-structure", null)).ToArray();
        var origin = ConstructionSiteGeometry.Origin(site);
        if (ConstructionProfiles.All[site.ProfileCode].Small)
        {
            SmallStructureRecord record = ConstructionSiteGeometry.SmallRecord(site);
            // Control and power cells are only assigned to a station that is not ceiling mounted;
            // otherwise every reserved position becomes small-structure.
            bool station = record.Kind == SmallStructureKind.Station && !record.CeilingMounted;
            CollisionCell control = SmallStationControl.Offset(record.Heading);
            CollisionCell power = SmallStationControl.PowerOffset(record.Heading);
            return ConstructionSiteGeometry.ReservedPositions(api, site, config).Select(pos =>
            {
                var local = new CollisionCell(pos.X - origin.X, pos.Y - origin.Y, pos.Z - origin.Z);
                // A position matching the control offset gets a neutral control block named by the
                // heading's side, and one matching the power offset gets the power block. Every
                // other position is plain structure.
                string code = station && local == control ? "small-station-control-" + SmallStationControl.Side(record.Heading) + "-neutral" : station && local == power ? "small-station-power-" + SmallStationControl.Side(record.Heading) : "small-structure";
                return new ConstructionFinishedCell(pos, code, null);
            }).ToArray();
        }
        var kind = ConstructionSiteGeometry.MediumKind(site);
        var style = (GondolaStructureStyle)site.MediumStyleValue;
        // Halving the heading gives quarter turns. Heading 5 gives quarter 2, which selects
        // "south" below, and heading 9 gives 4, which Mod wraps back to "north".
        int quarter = site.Heading / 2;
        var controller = ConstructionSiteGeometry.Controller(site);
        // The controller cell is added first, with the profile's master prefix plus the facing
        // name, so it leads the list.
        List<ConstructionFinishedCell> finished = [new(controller, StructureProfile.Resolve(kind, style, config).MasterPrefix + (new[] { "north", "east", "south", "west" })[GameMath.Mod(quarter, 4)], null)];
        foreach (var cell in StructureDefinition.GetCells(kind, quarter, config, 3, style, 6))
        {
            var pos = GondolaUtil.AddOffset(origin, cell.Offset);
            // The controller position is skipped because it already has its master cell. Cells
            // that preserve the ground produce no block at all.
            if (pos.Equals(controller) || TowerFeatures.PreserveGround(kind, style, cell.Offset, quarter)) continue;
            // On standard slim sites the slim control offset becomes a downward-facing ceiling
            // control that uses surface lever sides whatever the style. Plan revisions from 9 on
            // use a different offset.
            if (ConstructionControlGeometry.StandardSlim(site) && cell.Offset.Equals(ConstructionControlGeometry.SlimOffset(quarter, site.PlanRevision >= 9)))
            {
                finished.Add(new(pos, "ceilingstationcontrol-" + StructureDefinition.GetStationControlLeverSide(quarter, GondolaStructureStyle.Surface) + "-neutral", BlockFacing.DOWN));
                continue;
            }
            // Slim sites get no station power port or lever at their usual positions; those
            // positions become reserved parts.
            if (ConstructionControlGeometry.StandardSlim(site) && cell.PartKind is StructurePartKind.PowerPort or StructurePartKind.ControlLever)
            {
                finished.Add(new(pos, "structurepart-reserved", null));
                continue;
            }
            // Surface power ports face up and underground ones face horizontally by quarter.
            // Bottom ports face down, and all other parts have no power face.
            finished.Add(new(pos, PartCode(cell.PartKind, quarter, style), cell.PartKind switch
            {
                StructurePartKind.PowerPort => style == GondolaStructureStyle.Underground ? StructureProfile.HorizontalPowerFace(quarter) : BlockFacing.UP,
                StructurePartKind.BottomPowerPort => BlockFacing.DOWN,
                _ => null
            }));
        }
        // Collapses cells that share a position and keeps the last one added. Groups keep their
        // order of first appearance, so the controller stays first.
        return finished.GroupBy(cell => cell.Position).Select(group => group.Last()).ToArray();
    }

    /// <summary>
    /// Maps a part kind to its block code. Power ports and levers include the side for the given
    /// quarter turns and use underground codes for underground style. Any unlisted kind becomes a
    /// space part.
    /// </summary>
    internal static string PartCode(StructurePartKind kind, int turns, GondolaStructureStyle style) => kind switch
    {
        StructurePartKind.Reserved => "structurepart-reserved",
        StructurePartKind.ColliderFloor => "structurepart-collider-floor",
        StructurePartKind.ColliderPost => "structurepart-collider-post",
        StructurePartKind.Floor => "structurepart-floor",
        StructurePartKind.Solid => "structurepart-solid",
        StructurePartKind.Metal => "structurepart-metal",
        StructurePartKind.PowerPort => style == GondolaStructureStyle.Underground ? "stationpowerportunderground-" + StructureDefinition.GetStationPowerPortSide(turns, style) : "stationpowerport-" + StructureDefinition.GetStationPowerPortSide(turns, GondolaStructureStyle.Surface),
        StructurePartKind.BottomPowerPort => "stationpowerport-bottom",
        StructurePartKind.ControlLever => (style == GondolaStructureStyle.Underground ? "stationcontrolleverunderground-" : "stationcontrollever-") + StructureDefinition.GetStationControlLeverSide(turns, style) + "-neutral",
        StructurePartKind.TimberPost => "structurepart-timberpost",
        StructurePartKind.BeamX => "structurepart-beamx",
        StructurePartKind.BeamZ => "structurepart-beamz",
        StructurePartKind.DiagonalXPositive => "structurepart-diagonalx-positive",
        StructurePartKind.DiagonalXNegative => "structurepart-diagonalx-negative",
        StructurePartKind.DiagonalZPositive => "structurepart-diagonalz-positive",
        StructurePartKind.DiagonalZNegative => "structurepart-diagonalz-negative",
        StructurePartKind.RoofLeft => "structurepart-roof-left",
        StructurePartKind.RoofRight => "structurepart-roof-right",
        StructurePartKind.Pulley => "structurepart-pulley",
        _ => "structurepart-space"
    };

    /// <summary>
    /// A cell counts as installed only when its chunk is loaded, the block there matches the cell's
    /// code, and the block entity is owned by this site's operation.
    /// </summary>
    private bool Installed(ConstructionSiteState site, ConstructionFinishedCell cell, string routeId)
    {
        IBlockAccessor blocks = api.World.BlockAccessor;
        // An unloaded chunk counts as not installed rather than as an error.
        if (blocks.GetChunkAtBlockPos(cell.Position) is null || !MatchesFinishedBlock(cell.BlockCode, blocks.GetBlock(cell.Position).Code)) return false;
        return OwnsInstalledEntity(blocks.GetBlockEntity(cell.Position), site);
    }

    /// <summary>
    /// Decides ownership by block entity type. Most types must carry this site's id and the same
    /// completion operation. Structure parts only need their master position at the controller, and
    /// power ports must be configured for the controller and site. A large-structure controller
    /// must also hold valid completed construction data. A cable node without construction data is
    /// still accepted for a legacy complete structure when its kind, style, origin and quarter
    /// turns all match the site.
    /// </summary>
    internal static bool OwnsInstalledEntity(BlockEntity entity, ConstructionSiteState site) => ConstructionUtilities.IsUtility(site.ProfileCode)
        ? SameOperation(BEBehaviorConstructionUtility.Of(entity)?.Construction.State, site)
        : entity is BlockEntityLargeSingleStructure large ? large.Owner?.Owns(site) == true && (!large.IsController || CompletedConstructionData.Valid(large.Construction) && SameOperation(large.Construction, site))
        : entity is BlockEntityMediumLoopStructure loop ? loop.Structure?.Id == site.SiteId && SameOperation(loop.Structure.Construction, site)
        : entity is BlockEntitySmallStructure small ? small.Structure?.Id == site.SiteId && SameOperation(small.Structure.Construction, site)
        : entity is BlockEntityCableNode node ? node.NodeId == site.SiteId && (SameOperation(node.Construction.State, site) || site.Refund?.LegacyCompleteStructure == true && !node.Construction.HasData && node.Kind == ConstructionSiteGeometry.MediumKind(site) && (int)node.StructureStyle == site.MediumStyleValue && node.StructureOrigin.Equals(ConstructionSiteGeometry.Origin(site)) && node.QuarterTurns == site.Heading / 2)
        : entity is BlockEntityStationPowerPort port ? port.IsConfiguredFor(ConstructionSiteGeometry.Controller(site), port.RouteId, site.SiteId)
        : entity is BlockEntityStructurePart part && part.MasterPosition.Equals(ConstructionSiteGeometry.Controller(site));

    /// <summary>
    /// An exact path in the gondolacablecar domain passes, and any other domain or a null code
    /// fails.
    /// </summary>
    internal static bool MatchesFinishedBlock(string expected, AssetLocation? actual)
    {
        if (actual?.Domain != "gondolacablecar") return false;
        if (actual.Path == expected) return true;
        // Only lever and control codes ending in "-neutral" get the looser match below; every
        // other code must match exactly.
        if ((!expected.StartsWith("stationcontrollever-", StringComparison.Ordinal) && !expected.StartsWith("stationcontrolleverunderground-", StringComparison.Ordinal) && !expected.StartsWith("small-station-control-", StringComparison.Ordinal) && !expected.StartsWith("small-ceiling-control-", StringComparison.Ordinal) && !expected.StartsWith("medium-loop-ceiling-control-", StringComparison.Ordinal) && !expected.StartsWith("large-single-control-", StringComparison.Ordinal) && !expected.StartsWith("ceilingstationcontrol-", StringComparison.Ordinal)) || !expected.EndsWith("-neutral", StringComparison.Ordinal)) return false;
        // Cutting "neutral" keeps the trailing dash, so a code like "x-neutral" yields "x-", which
        // accepts "x-forward" and "x-reverse" and lets an already thrown lever still count.
        string prefix = expected[..^"neutral".Length];
        return actual.Path == prefix + "forward" || actual.Path == prefix + "reverse";
    }

    /// <summary>
    /// Both the site id and the completion operation id must match, so an entity left by a
    /// different completion of the same site does not count.
    /// </summary>
    private static bool SameOperation(ConstructionSiteState? actual, ConstructionSiteState expected) => actual?.SiteId == expected.SiteId && actual.CompletionOperationId == expected.CompletionOperationId;

    /// <summary>
    /// True only when every layout cell is installed. An empty route or a missing completion
    /// operation id always fails.
    /// </summary>
    internal bool HasInstalled(ConstructionSiteState site, string routeId)
    {
        if (string.IsNullOrEmpty(routeId) || string.IsNullOrEmpty(site.CompletionOperationId)) return false;
        return Layout(site).All(cell => Installed(site, cell, routeId));
    }

    /// <summary>
    /// Detects a cell that an earlier Install pass already swapped to its target block but did not
    /// finish configuring. The chunk must hold a conversion intent for this site, cell and route,
    /// and the block must already be the target.
    /// </summary>
    private bool InterruptedTarget(ConstructionSiteState site, ConstructionFinishedCell cell, string routeId)
    {
        IWorldChunk? chunk = api.World.BlockAccessor.GetChunkAtBlockPos(cell.Position);
        if (chunk is null || !ConstructionConversionIntent.Has(chunk, site, cell, routeId) || api.World.BlockAccessor.GetBlock(cell.Position).Code?.ToShortString() != "gondolacablecar:" + cell.BlockCode) return false;
        BlockEntity? entity = api.World.BlockAccessor.GetBlockEntity(cell.Position);
        // A missing entity, or one still in its unconfigured state, can be resumed; an entity
        // configured for something else blocks resumption.
        return entity is null || CanResumeUnconfigured(entity, site, routeId);
    }

    /// <summary>
    /// Treats an entity as unconfigured when it has no saved owner, record, circuit or node data,
    /// or when a cable node is already bound to this site and route. Power ports and structure
    /// parts count as unconfigured while their master position is still the zero position.
    /// </summary>
    internal static bool CanResumeUnconfigured(BlockEntity entity, ConstructionSiteState site, string routeId) => ConstructionUtilities.IsUtility(site.ProfileCode)
        ? BEBehaviorConstructionUtility.Of(entity)?.Construction.HasData == false
        : entity is BlockEntityLargeSingleStructure large ? !large.HasSavedOwner && large.Owner is null
        : entity is BlockEntityMediumLoopStructure loop ? !loop.HasSavedRecord && loop.Structure is null && string.IsNullOrEmpty(loop.CircuitId)
        : entity is BlockEntitySmallStructure small ? small.Structure is null && string.IsNullOrEmpty(small.CircuitId)
        : entity is BlockEntityCableNode node ? !node.Construction.HasData && (string.IsNullOrEmpty(node.NodeId) && string.IsNullOrEmpty(node.RouteId) || node.NodeId == site.SiteId && node.RouteId == routeId)
        : entity is BlockEntityStationPowerPort port ? string.IsNullOrEmpty(port.NodeId) && string.IsNullOrEmpty(port.RouteId) && port.MasterPosition.Equals(new BlockPos(0))
        : entity is BlockEntityStructurePart part && part.MasterPosition.Equals(new BlockPos(0));

    /// <summary>
    /// Checks the whole layout before any block changes. It runs only on the server, needs a route,
    /// and needs valid completion data at the Finalizing phase or later.
    /// </summary>
    internal bool CanInstall(ConstructionSiteState site, string routeId, IPlayer player)
    {
        if (api.Side != EnumAppSide.Server || string.IsNullOrEmpty(routeId) || !CompletedConstructionData.Valid(site) || site.Phase < ConstructionCompletionPhase.Finalizing) return false;
        foreach (var cell in Layout(site))
        {
            // Every cell needs a loaded chunk, a registered target block with a nonzero id, and
            // build or break access for the player.
            if (api.World.BlockAccessor.GetChunkAtBlockPos(cell.Position) is null || api.World.GetBlock(new AssetLocation("gondolacablecar", cell.BlockCode)) is not { Id: > 0 } || !api.World.Claims.TryAccess(player, cell.Position, EnumBlockAccessFlags.BuildOrBreak)) return false;
            // Cells that are already installed or interrupted are accepted as they are.
            if (Installed(site, cell, routeId) || InterruptedTarget(site, cell, routeId)) continue;
            // Any other cell must still be a construction site placeholder for this site with the
            // same controller.
            if (api.World.BlockAccessor.GetBlockEntity(cell.Position) is not BlockEntityConstructionSite blockEntity || blockEntity.SiteId != site.SiteId || blockEntity.Controller?.Equals(ConstructionSiteGeometry.Controller(site)) != true) return false;
        }
        return true;
    }

    /// <summary>
    /// Converts the layout cell by cell and returns true only when the whole layout reads as
    /// installed afterwards. A false return can leave earlier cells converted, and their recorded
    /// intents let a later call pick them up as interrupted targets.
    /// </summary>
    internal bool Install(ConstructionSiteState site, string routeId, IPlayer player, RollerWearState currentWear)
    {
        if (!CanInstall(site, routeId, player)) return false;
        var masterPos = ConstructionSiteGeometry.Controller(site);
        // Sorting by the boolean in descending order puts the controller cell first, so its entity
        // is configured before the parts and ports that are configured with its position.
        foreach (var cell in Layout(site).OrderByDescending(c => c.Position.Equals(masterPos)).ToArray())
        {
            IWorldChunk? chunk = api.World.BlockAccessor.GetChunkAtBlockPos(cell.Position);
            if (chunk is null) return false;
            if (Installed(site, cell, routeId)) continue;
            bool interrupted = InterruptedTarget(site, cell, routeId);
            // A cell that was not interrupted must still be this site's placeholder, and a
            // mismatch stops the pass.
            if (!interrupted && (api.World.BlockAccessor.GetBlockEntity(cell.Position) is not BlockEntityConstructionSite blockEntity || blockEntity.SiteId != site.SiteId || blockEntity.Controller?.Equals(masterPos) != true)) return false;
            Block target = api.World.GetBlock(new AssetLocation("gondolacablecar", cell.BlockCode)) ?? throw new InvalidOperationException("Finished construction asset disappeared: " + cell.BlockCode);
            // The intent is written before the block changes, so if the pass stops after the swap,
            // InterruptedTarget can recognize the cell.
            ConstructionConversionIntent.Prepare(chunk, site, cell, routeId, !interrupted);
            // Fresh cells get the target block. Interrupted cells already have it and only need an
            // entity spawned if one is missing.
            if (!interrupted) api.World.BlockAccessor.SetBlock(target.Id, cell.Position);
            else if (api.World.BlockAccessor.GetBlockEntity(cell.Position) is null)
            {
                // A target block without an entity class cannot be resumed.
                if (string.IsNullOrEmpty(target.EntityClass)) return false;
                api.World.BlockAccessor.SpawnBlockEntity(target.EntityClass, cell.Position);
            }
            // Utility profiles configure through their own path, and all other profiles configure
            // by entity type.
            if (ConstructionUtilities.IsUtility(site.ProfileCode)) ConstructionUtilityNative.Configure(api, site, cell, routeId);
            else switch (api.World.BlockAccessor.GetBlockEntity(cell.Position))
            {
                case BlockEntityLargeSingleStructure large:
                    large.Configure(routeId, site, currentWear);
                    if (target is BlockLargeSingleSidePower sidePower) sidePower.WasPlaced(api.World, cell.Position, cell.PowerFace);
                    break;
                case BlockEntityMediumLoopStructure loop:
                    var record = MediumLoopSiteGeometry.Record(site);
                    // The stored record gets its own deep copies of the site and of the current
                    // roller wear.
                    record.Construction = Serializer.DeepClone(site);
                    record.RollerWear = currentWear.DeepClone();
                    loop.Configure(routeId, record);
                    // Only bottom and roof ports receive the cell's power face; all other ports
                    // are placed without one.
                    if (target is BlockMediumLoopPower power) power.WasPlaced(api.World, cell.Position, target.Variant["port"] is "bottom" or "roof" ? cell.PowerFace : null);
                    break;
                case BlockEntitySmallStructure small:
                    var smallRecord = ConstructionSiteGeometry.SmallRecord(site);
                    smallRecord.Construction = Serializer.DeepClone(site);
                    smallRecord.RollerWear = currentWear.DeepClone();
                    small.Configure(routeId, smallRecord);
                    if (target is BlockSmallStationPower smallPower) smallPower.WasPlaced(api.World, cell.Position, null);
                    break;
                case BlockEntityCableNode node:
                    node.WheelWear = currentWear.DeepClone();
                    node.Configure(routeId, site.SiteId, ConstructionSiteGeometry.MediumKind(site), site.Heading / 2, 3, (GondolaStructureStyle)site.MediumStyleValue, ConstructionSiteGeometry.Origin(site));
                    node.InstallConstruction(site);
                    break;
                case BlockEntityStationPowerPort port:
                    port.Configure(masterPos, routeId, site.SiteId);
                    if (target is BlockStationPowerPort powerPort) powerPort.WasPlaced(api.World, cell.Position, cell.PowerFace);
                    if (target is BlockCeilingStationControl ceilingControl) ceilingControl.WasPlaced(api.World, cell.Position, cell.PowerFace);
                    break;
                case BlockEntityStructurePart part:
                    part.Configure(masterPos, ConstructionControlMaterial.Body(site));
                    break;
                default:
                    // An entity type with no case here raises an error instead of being skipped
                    // silently.
                    throw new InvalidOperationException("Missing finished construction block entity at " + cell.Position);
            }
            // Each cell is checked right after it is configured, so a cell that fails the
            // ownership check stops the pass.
            if (!Installed(site, cell, routeId)) return false;
        }
        // The final check covers the whole layout, including cells skipped as already installed.
        return HasInstalled(site, routeId);
    }
}

/// <summary>
/// Removes the finished blocks of a completed site during a refund and reports whether all of them
/// are gone.
/// </summary>
internal static class ConstructionFinishedRefundBlocks
{
    /// <summary>
    /// Refund removal only works on a valid site whose completion is Complete and whose refund is
    /// preparing removal or removing.
    /// </summary>
    private static bool Ready(ConstructionSiteState site) => ConstructionSiteRegistry.ValidSite(site) && site.Phase == ConstructionCompletionPhase.Complete && site.Refund?.Phase is ConstructionRefundPhase.PrepareRemoval or ConstructionRefundPhase.Removing;

    /// <summary>
    /// A position belongs to the site when it is in the site's dimension and its entity passes the
    /// shared ownership check. A structure part is rejected when a controller entity exists but no
    /// longer belongs to the site. With no controller entity there, only the part's own master
    /// position decides.
    /// </summary>
    internal static bool Owned(IBlockAccessor blocks, BlockPos pos, ConstructionSiteState site)
    {
        if (pos.dimension != site.Dimension) return false;
        BlockEntity? entity = blocks.GetBlockEntity(pos);
        if (entity is BlockEntityStructurePart && blocks.GetBlockEntity(ConstructionSiteGeometry.Controller(site)) is { } controller && !ConstructionFinishedBlocks.OwnsInstalledEntity(controller, site)) return false;
        return ConstructionFinishedBlocks.OwnsInstalledEntity(entity, site);
    }

    internal static bool Remove(IBlockAccessor blocks, ConstructionSiteState site, BlockPos[] cells)
    {
        // Nothing is removed unless every cell's chunk is loaded.
        if (!Ready(site) || cells.Any(p => blocks.GetChunkAtBlockPos(p) is null)) return false;
        var controller = ConstructionSiteGeometry.Controller(site);
        // Ordering by the boolean puts the controller last, so parts are still checked against a
        // controller that is present.
        foreach (var pos in cells.OrderBy(p => p.Equals(controller)))
            if (Owned(blocks, pos, site))
            {
                // Only owned cells are cleared and all others are left as they are, so a repeated
                // call clears only what is still owned.
                if (ConstructionUtilities.IsUtility(site.ProfileCode) && blocks.GetBlockEntity(pos) is { } entity) ConstructionUtilityNative.BeforeRemove(entity.Api.World, site);
                // The cable node is told to skip its confirmed construction cleanup before its
                // block is replaced.
                if (blocks.GetBlockEntity(pos) is BlockEntityCableNode node) node.SuppressConfirmedConstructionCleanup();
                blocks.SetBlock(0, pos);
                ConstructionPlacementInstaller.ForgetProof(blocks, pos, site);
            }
        // Success is judged again from the world rather than from what this loop did.
        return Gone(blocks, site, cells);
    }

    /// <summary>
    /// True when refund removal is allowed, every chunk is loaded, and no cell is still owned by
    /// the site; an unloaded chunk counts as not gone.
    /// </summary>
    internal static bool Gone(IBlockAccessor blocks, ConstructionSiteState site, BlockPos[] cells) => Ready(site) && cells.All(p => blocks.GetChunkAtBlockPos(p) is not null && !Owned(blocks, p, site));
}
