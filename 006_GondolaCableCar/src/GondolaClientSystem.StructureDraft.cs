/*
 * Previews and places gondola structures on the client in two clicks. The small-structure preview
 * works out an anchor from the drafted or live block selection and snaps entries and turnarounds
 * to their station. It then checks span, planning rules, free space, claims and reach, and draws a
 * green or red outline, plus a cable curve and distance readout for ropes and cabs. The first
 * click stores the held item, selection, yaw, planner selection and profile, and KeepDraftTarget
 * pins the first resolved position and angle. A second click with the same item either sends a
 * placement request or cancels an invalid draft. The outline and obstacle meshes are cached and
 * disposed when their key or obstacle set changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

internal sealed partial class GondolaClientSystem : IRenderer, IDisposable
{
    /// <summary>
    /// While a draft exists, the stored draft selection and draft yaw are used, so the preview
    /// stays fixed after the first click; otherwise it follows the player's live selection and
    /// facing.
    /// </summary>
    private void DrawSmallStructurePreview(ItemStack stack, IClientPlayer player)
    {
        BlockSelection? selection = draftSelection ?? player.CurrentBlockSelection;
        if (selection is null) return;
        bool ceilingPart = SmallCeilingMounting.UseSharedSupport(stack, player.Entity);
        // Ceiling shared-support parts always preview as Rope; any other item needs a defined
        // smallStructureKind attribute, and a missing attribute reads as -1 and stops here.
        if (!Enum.IsDefined(ceilingPart ? SmallStructureKind.Rope : (SmallStructureKind)(stack.ItemAttributes?["smallStructureKind"].AsInt(-1) ?? -1))) return;
        var kind = ceilingPart ? SmallStructureKind.Rope : (SmallStructureKind)stack.ItemAttributes!["smallStructureKind"].AsInt(-1);
        bool ceiling = ceilingPart || (stack.ItemAttributes?["ceilingMounted"].AsBool() ?? false);
        int heading = SmallStructurePlacement.HeadingForYaw(draftSelection is null ? player.Entity.Pos.Yaw : draftYaw, kind);
        // When the selection was not already offset, the anchor moves one block away from the
        // clicked block: down for ceiling mounting, up for floor. For example, a hit at Y=64 on a
        // ceiling item gives Y=63.
        var anchor = new SmallStructureRecord { Kind = kind, X = selection.Position.X, Y = selection.Position.Y + (selection.DidOffset ? 0 : ceiling ? -1 : 1), Z = selection.Position.Z, Dimension = selection.Position.dimension, Heading = heading, CeilingMounted = ceiling };
        var selected = player.Entity.WatchedAttributes.GetTreeAttribute("gondolacablecarPlanner");
        // The planner's selected node is read from the player's watched attributes, but only when
        // the planner is in small-system mode.
        SmallStructureRecord? previewAnchor = selected?.GetInt("system") == PlannerSystem.Small ? new SmallStructureRecord
        {
            Id = selected.GetString("nodeId"),
            X = selected.GetInt("x"),
            Y = selected.GetInt("y"),
            Z = selected.GetInt("z"),
            Dimension = selected.GetInt("dimension"),
            Heading = selected.GetInt("heading"),
            Kind = (SmallStructureKind)selected.GetInt("kind"),
            CeilingMounted = selected.GetBool("ceiling")
        } : null;
        // The construction preview's circuit is preferred, with the cached circuit that holds the
        // selected node as the fallback; with no cached circuits there is no circuit at all.
        var circuit = GondolaCableCarModSystem.For(api)?.ClientSmallCircuits is { } cached
            ? constructionPreview.Small(player.Entity, cached) ?? cached.FindStructure(previewAnchor?.Id ?? "")
            : null;
        // The live record from the circuit is preferred over the planner snapshot so current
        // coordinates and kind are used.
        var attachedAnchor = circuit?.Structures.FirstOrDefault(s => s.Id == previewAnchor?.Id) ?? previewAnchor;
        // The placement role can change the kind depending on the nearby station anchor, so
        // anchor.Kind is updated before any kind-based check below.
        kind = SmallCeilingMounting.PlacementRole(kind, ceiling, SmallStructurePlacement.StationAnchor(circuit, attachedAnchor), anchor.X, anchor.Z, anchor.Dimension);
        anchor.Kind = kind;
        // The side starts valid only when the clicked face matches the mounting: the bottom face
        // for ceiling items, the top face for floor items.
        bool sideValid = selection.Face == (ceiling ? BlockFacing.DOWN : BlockFacing.UP);
        // Entries and turnarounds attach to a station, so nothing is drawn unless a station of
        // matching dimension and mounting is found.
        if (kind is SmallStructureKind.Entry or SmallStructureKind.Turnaround)
        {
            var expectedStation = circuit?.Structures.FirstOrDefault(s => s.Id == attachedAnchor?.Id) ?? attachedAnchor;
            var station = attachedAnchor = SmallStructurePlacement.StationAnchor(circuit, expectedStation);
            if (station is null || station.Kind != SmallStructureKind.Station || station.Dimension != anchor.Dimension || station.CeilingMounted != ceiling) return;
            SmallStructurePlacement.SnapToStation(anchor, station);
            if (circuit != null)
            {
                // After a side is chosen, the preview is marked invalid but still drawn if another
                // structure already uses that side of the station.
                SmallStructurePlacement.UseFreeStationSide(anchor, station, circuit);
                if (circuit.Structures.Any(s => s.StationId == station.Id && s.StationSide == anchor.StationSide))
                    sideValid = false;
            }
        }
        // Once a draft is pinned, any move or rotation away from it draws a red outline at the
        // pinned spot and stops. The heading counts 45-degree steps, so heading 2 is 90 degrees.
        if (!KeepDraftTarget(new BlockPos(anchor.X, anchor.Y, anchor.Z, anchor.Dimension), anchor.Heading * 45))
        {
            DrawStructureOutline(
                SmallStructureAssets.ShapeName(kind, ceiling),
                draftResolvedPosition!,
                draftResolvedAngle,
                ColorUtil.ToRgba(255, 255, 24, 24));
            return;
        }
        // The span is checked in squared horizontal distance. With MaxSpanBlocks 32, offsets of 20
        // and 25 give 400+625=1025, which is over 1024, so the preview is invalid.
        if (attachedAnchor is not null && (attachedAnchor.Dimension != anchor.Dimension
            || Math.Pow(attachedAnchor.X - anchor.X, 2) + Math.Pow(attachedAnchor.Z - anchor.Z, 2) > config.MaxSpanBlocks * config.MaxSpanBlocks))
            sideValid = false;
        if (!SmallStructureAssets.TryGetMap(api, kind, anchor.Heading, out var cells, ceiling) || cells.Count == 0) return;
        var key = (kind, anchor.Heading, anchor.X, anchor.Y, anchor.Z, anchor.Dimension, ceiling);
        long now = api.World.ElapsedMilliseconds;
        // The costly world checks rerun only when the anchor key, the attached node, the circuit
        // revision (-1 without a circuit) or the 100 ms timer changes; otherwise the cached flags
        // are reused.
        if (smallPreviewKey != key || smallPreviewAnchor != attachedAnchor?.Id ||
            smallPreviewRevision != (circuit?.Revision ?? -1) || now >= smallPreviewNextCheck)
        {
            smallPreviewAnchor = attachedAnchor?.Id;
            smallPreviewRevision = circuit?.Revision ?? -1;
            smallPreviewAngleValid = SmallPlanningRules.Valid(circuit, attachedAnchor, anchor, config);
            smallPreviewKey = key;
            smallPreviewNextCheck = now + 100;
            smallPreviewSpaceClear = SmallCeilingMounting.Supported(api.World, anchor);
            // The space check covers every footprint cell, the anchor cell, and for floor stations
            // the control and power cells. Each must be in a loaded chunk, be air or have
            // replaceability of at least 6000, and allow building for the player; the first
            // failure ends the loop.
            foreach (var offset in cells.Keys.Append(new CollisionCell(0, 0, 0)).Concat(kind == SmallStructureKind.Station && !ceiling
                ? [SmallStationControl.Offset(anchor.Heading), SmallStationControl.PowerOffset(anchor.Heading)]
                : []))
            {
                var pos = new BlockPos(anchor.X + offset.X, anchor.Y + offset.Y, anchor.Z + offset.Z, anchor.Dimension);
                if (api.World.BlockAccessor.GetChunkAtBlockPos(pos) is null
                    || api.World.BlockAccessor.GetBlock(pos).Id != 0 && api.World.BlockAccessor.GetBlock(pos).Replaceable < 6000
                    || !api.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak))
                {
                    smallPreviewSpaceClear = false;
                    break;
                }
            }
        }
        // Reach is not cached; it is checked every frame from the eye position against the picking
        // range.
        sideValid &= ConstructionSitePlacement.WithinReach(
            cells.Keys.Select(c => new BlockPos(anchor.X + c.X, anchor.Y + c.Y, anchor.Z + c.Z, anchor.Dimension)),
            player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos), player.WorldData.PickingRange);
        int color = sideValid && smallPreviewSpaceClear && smallPreviewAngleValid ? ColorUtil.ToRgba(255, 32, 255, 32) : ColorUtil.ToRgba(255, 255, 24, 24);
        // The bounds add 1 on the max side so whole blocks are covered. For example, cell X
        // offsets from -1 to 2 at anchor X=10 give a box from 9 to 13.
        UpdateDraftArea(
            new Vec3d(anchor.X + cells.Keys.Min(c => c.X), anchor.Y + cells.Keys.Min(c => c.Y), anchor.Z + cells.Keys.Min(c => c.Z)),
            new Vec3d(anchor.X + cells.Keys.Max(c => c.X) + 1, anchor.Y + cells.Keys.Max(c => c.Y) + 1, anchor.Z + cells.Keys.Max(c => c.Z) + 1),
            sideValid && smallPreviewSpaceClear && smallPreviewAngleValid,
            cells.Keys.Append(new CollisionCell(0, 0, 0)).Concat(kind == SmallStructureKind.Station && !ceiling
                ? [SmallStationControl.Offset(anchor.Heading), SmallStationControl.PowerOffset(anchor.Heading)]
                : []).Distinct().Select(c => new BlockPos(anchor.X + c.X, anchor.Y + c.Y, anchor.Z + c.Z, anchor.Dimension)),
            true);
        DrawStructureOutline(SmallStructureAssets.ShapeName(kind, ceiling), new BlockPos(anchor.X, anchor.Y, anchor.Z, anchor.Dimension), anchor.Heading * 45, color);
        // A cable preview is drawn only for ropes and cabs linked to a different node in the same
        // dimension and within span.
        if (attachedAnchor is not null && attachedAnchor.Dimension == anchor.Dimension && attachedAnchor.Id != anchor.Id &&
            Math.Pow(attachedAnchor.X - anchor.X, 2) + Math.Pow(attachedAnchor.Z - anchor.Z, 2) <= config.MaxSpanBlocks * config.MaxSpanBlocks &&
            kind is SmallStructureKind.Rope or SmallStructureKind.Cab)
        {
            // Every port pair between the two structures is tried, and the pair with the shortest
            // straight distance is used to draw the curve.
            var route = SmallStructureGeometry.Ports(attachedAnchor.Kind).SelectMany(a => SmallStructureGeometry.Ports(anchor.Kind).Select(b => new { a, b }))
                .Select(p => new
                {
                    start = SmallStructureGeometry.Port(attachedAnchor, p.a),
                    end = SmallStructureGeometry.Port(anchor, p.b),
                    p.a, p.b
                }).OrderBy(e => e.start.SquareDistanceTo(e.end)).Select(e => (e.start, e.end, e.a, e.b)).FirstOrDefault();
            // With no ports, FirstOrDefault returns a default tuple whose start is null, so no
            // curve is drawn.
            if (route.start != null)
            {
                distanceShown = true;
                if (now >= nextDistanceUpdate)
                {
                    // Cable measurements refresh at most every 100 ms. The HUD shows the shortest
                    // and longest measured lengths with spool counts, and the sag of the first
                    // measurement shapes the curve. When nothing measures, the timer is not
                    // advanced.
                    var measurements = new List<RouteEdgeRecord>();
                    foreach (var a in SmallStructureGeometry.Ports(attachedAnchor.Kind))
                        foreach (var b in SmallStructureGeometry.Ports(anchor.Kind))
                            if (SmallCableGeometry.TryMeasure(attachedAnchor, a, anchor, b, config, out var measured, out _))
                                measurements.Add(measured);
                    if (measurements.Count > 0)
                    {
                        double min = measurements.Min(m => m.ApproximateLength), max = measurements.Max(m => m.ApproximateLength);
                        smallDistanceSag = measurements[0].Sag;
                        nextDistanceUpdate = now + 100;
                        (distanceHud ??= new(api)).ShowRange(min, max, SmallCircuitRules.Spools(min), SmallCircuitRules.Spools(max));
                    }
                }
                DrawParabola(route.start, route.end, smallDistanceSag, color);
            }
        }
        DrawBox(new Vec3d(anchor.X + cells.Keys.Min(c => c.X), anchor.Y + cells.Keys.Min(c => c.Y), anchor.Z + cells.Keys.Min(c => c.Z)),
            new Vec3d(anchor.X + cells.Keys.Max(c => c.X) + 1, anchor.Y + cells.Keys.Max(c => c.Y) + 1, anchor.Z + cells.Keys.Max(c => c.Z) + 1), color);
    }

    /// <summary>
    /// The draft is dropped when the construction profile, the planner selection or the player's
    /// dimension no longer matches what was stored at the first click.
    /// </summary>
    private void RefreshStructureDraft()
    {
        var me = api.World.Player;
        if (draftSelection is not null && (draftConstructionProfile != plannerConstructionProfile
            || GondolaUtil.ReadPlannerSelection(me.Entity) != draftPlanner || me.Entity.Pos.Dimension != draftSelection.Position.dimension))
            ClearStructureDraft();
    }
    /// <summary>
    /// All draft state is reset and the obstacle mesh is disposed. Setting the obstacle timer to 0
    /// makes the next draft recheck obstacles at once.
    /// </summary>
    private void ClearStructureDraft()
    {
        ClearCabinPlacementFeedback();
        draftHeldStack = null;
        draftSelection = null;
        draftResolvedPosition = null;
        draftConstructionProfile = null;
        draftMin = null;
        draftMax = null;
        draftValid = false;
        draftObstacleCheck = 0;
        draftObstacleMesh?.Dispose();
        draftObstacleMesh = null;
        draftObstacles = [];
    }
    /// <summary>
    /// Checks whether a unit block overlaps the box, whose max side is exclusive. With a box from 9
    /// to 13, X=12 overlaps, but X=13 fails because 13&lt;13 is false.
    /// </summary>
    internal static bool InsideDraft(BlockPos pos, Vec3d min, Vec3d max) =>
        pos.X < max.X && pos.X + 1 > min.X && pos.Y < max.Y && pos.Y + 1 > min.Y && pos.Z < max.Z && pos.Z + 1 > min.Z;
    /// <summary>
    /// Stores the bounds and validity that ClickStructureDraft uses later; it does nothing until a
    /// draft is pinned.
    /// </summary>
    private void UpdateDraftArea(Vec3d min, Vec3d max, bool valid, IEnumerable<BlockPos> occupied, bool replaceableAllowed, IEnumerable<BlockPos>? extraObstacles = null)
    {
        if (draftSelection is null || draftResolvedPosition is null) return;
        draftMin = min;
        draftMax = max;
        draftValid = valid;
        long now = api.World.ElapsedMilliseconds;
        if (now >= draftObstacleCheck)
        {
            draftObstacleCheck = now + 100;
            // Non-air blocks count as obstacles unless replaceables are allowed and the block has
            // replaceability of at least 6000. Extra obstacles are added, duplicates removed, and
            // the list is capped at 100.
            var obstacleKeys = occupied.Where(p => { var block = api.World.BlockAccessor.GetBlock(p); return block.Id != 0 && (!replaceableAllowed || block.Replaceable < 6000); })
                    .Concat(extraObstacles ?? [])
                    .Distinct().Take(100).ToArray();
            // The mesh is rebuilt only when the obstacle list changes, order included, and
            // outlines are placed relative to the pinned draft position.
            if (!obstacleKeys.SequenceEqual(draftObstacles))
            {
                draftObstacleMesh?.Dispose(); draftObstacleMesh = null;
                draftObstacles = obstacleKeys;
                if (obstacleKeys.Length != 0)
                {
                    var data = new MeshData(9600, 43200, false, true, true, true);
                    foreach (var pos in obstacleKeys) AddBlockOutline(data, pos, draftResolvedPosition.ToVec3d(), -1);
                    draftObstacleMesh = api.Render.UploadMesh(data);
                }
            }
        }
        if (draftObstacleMesh != null) RenderStructureOutlineMesh(draftObstacleMesh, draftResolvedPosition, ColorUtil.ToRgba(255, 255, 24, 24));
    }
    /// <summary>
    /// Without a draft any target is accepted. The first call pins the target and angle, and later
    /// calls succeed only on an exact match.
    /// </summary>
    private bool KeepDraftTarget(BlockPos target, double angle)
    {
        if (draftSelection is null) return true;
        if (draftResolvedPosition is null) { draftResolvedPosition = target.Copy(); draftResolvedAngle = angle; }
        return draftResolvedPosition.Equals(target) && draftResolvedAngle == angle;
    }
    internal void ClickStructureDraft(ItemSlot slot, BlockSelection hit)
    {
        // A stale draft is discarded first, so a click after a profile or dimension change starts
        // a new draft.
        RefreshStructureDraft();
        if (draftSelection is null)
        {
            if (slot.Itemstack is null) return;
            // The stack and selection are copied so later changes to the slot or hit do not change
            // the draft.
            draftHeldStack = slot.Itemstack.Clone();
            draftConstructionProfile = plannerConstructionProfile;
            draftSelection = new BlockSelection
            {
                Position = hit.Position.Copy(), Face = hit.Face, DidOffset = hit.DidOffset,
                HitPosition = hit.HitPosition?.Clone()
            };
            draftYaw = api.World.Player.Entity.Pos.Yaw;
            draftPlanner = GondolaUtil.ReadPlannerSelection(api.World.Player.Entity);
        }
        else
        {
            // A second click counts only with an item of the same code as the one that started the
            // draft.
            if (slot.Itemstack is null || !slot.Itemstack.Collectible.Code.Equals(draftHeldStack?.Collectible.Code)) return;
            var target = DraftTarget(draftSelection);
            // If no preview ever pinned a position, there is no expected target to send, so the
            // click is ignored.
            if (draftResolvedPosition is null) return;
            if (hit.Position.dimension != target.dimension) return;
            // An invalid draft cannot be placed; clicking on or beside its area cancels it, and
            // any other click is ignored.
            if (!draftValid)
            {
                if (draftMin is not null && draftMax is not null
                    && (InsideDraft(hit.Position, draftMin, draftMax) || InsideDraft(DraftTarget(hit), draftMin, draftMax)))
                    ClearStructureDraft();
                return;
            }
            // The request carries the first click's target, face and yaw, the pinned expected
            // position, and the second click's hit as confirmation.
            network.SendStructurePlacement(new StructurePlacementRequestMessage
            {
                X = target.X, Y = target.Y, Z = target.Z, Dimension = target.dimension,
                FaceIndex = draftSelection.Face.Index, HasPlacementYaw = true, PlacementYaw = draftYaw,
                HasExpectedTarget = true, ExpectedX = draftResolvedPosition.X, ExpectedY = draftResolvedPosition.Y,
                ExpectedZ = draftResolvedPosition.Z, HasConfirmation = hit.HitPosition is not null,
                ConfirmationX = hit.Position.X, ConfirmationY = hit.Position.Y, ConfirmationZ = hit.Position.Z,
                ConfirmationHitX = hit.HitPosition?.X ?? 0, ConfirmationHitY = hit.HitPosition?.Y ?? 0, ConfirmationHitZ = hit.HitPosition?.Z ?? 0,
                ConstructionProfileCode = draftConstructionProfile ?? string.Empty
            });
            ClearStructureDraft();
        }
    }
    /// <summary>
    /// Adds the face normal unless the selection was already offset. For example, a hit at (5,64,5)
    /// on the top face targets (5,65,5).
    /// </summary>
    private static BlockPos DraftTarget(BlockSelection hit) => new(
        hit.Position.X + (hit.DidOffset ? 0 : hit.Face.Normali.X), hit.Position.Y + (hit.DidOffset ? 0 : hit.Face.Normali.Y),
        hit.Position.Z + (hit.DidOffset ? 0 : hit.Face.Normali.Z), hit.Position.dimension);
    /// <summary>
    /// The outline mesh is cached by shape name and angle. The color is applied only when
    /// rendering, so a red or green change does not rebuild the mesh.
    /// </summary>
    private void DrawStructureOutline(string shapeName, BlockPos target, double angleDegrees, int color)
    {
        var key = (shapeName, angleDegrees);
        if (structurePreviewMeshKey != key)
        {
            structurePreviewMesh?.Dispose();
            structurePreviewMesh = null;
            structurePreviewMeshKey = key;
            // Shape names that match a cabin profile code build the cabin from its construction
            // data, and huge cabins use their own placement preview.
            bool cabin = CabinConstructionProfiles.ByCode.TryGetValue(shapeName, out var cabinProfile);
            Shape? assembleShape = cabin
                ? null
                : Shape.TryGet(api, new AssetLocation("gondolacablecar", "shapes/block/" + shapeName + ".json"));
            if (cabin && cabinProfile.Model == "huge")
            {
                assembleShape = CabinHugePlacementPreview.ForPlacement();
            }
            else if (cabin)
            {
                // A fresh construction state in its full state is used so the outline shows the
                // finished cabin.
                var seed = ConstructionSiteState.Create(cabinProfile.Construction, "cabin-outline");
                assembleShape = CabinAssemblyAssets.Prepare(
                    CabinAssemblyAssets.Source(api, seed),
                    CabinAssemblyAssets.FullState(seed),
                    false,
                    true,
                    out _);
                assembleShape = LargeStructurePreview.Cabin(assembleShape, 256);
            }
            if (assembleShape is not null)
            {
                // Shapes of single large constructions are simplified and block-anchored before
                // outlining and get different build values from other shapes.
                var simplifiedShape = LargeSingleConstructionAssembly.TryKind(shapeName, out var singleKind)
                    ? LargeSingleSiteGeometry.BlockAnchor(LargeStructurePreview.Simplify(assembleShape))
                    : null;
                var data = BuildStructureOutline(simplifiedShape?.Elements ?? assembleShape.Elements, angleDegrees,
                    simplifiedShape is not null ? 0.1f : 0.4f,
                    simplifiedShape is not null || cabin ? 256
                        : shapeName.StartsWith("medium-loop-", StringComparison.Ordinal) ? 4096 : 192,
                    0.025f);
                // An empty outline uploads no mesh, but the key stays set, so the build is not
                // retried each frame.
                if (data.VerticesCount > 0) structurePreviewMesh = api.Render.UploadMesh(data);
            }
        }
        if (structurePreviewMesh is null) return;
        RenderStructureOutlineMesh(structurePreviewMesh, target, color);
    }
}
