/*
 * Handles medium-loop cables on the client: it builds an aim preview when a player holding a spool
 * points at another structure, renders cached tube meshes per circuit, draws the ghost and
 * clearance checks for a medium-loop structure being placed, and hooks key events for the
 * construction menu. The aim and draft previews follow one pattern: a string key built from every
 * input is compared with the stored key, and cloned records, obstacle scans and world probes are
 * rebuilt only when it changes. Between changes, a 100 ms throttle advances the incremental
 * obstacle scans. Meshes live in mediumCableMeshes keyed by circuit id; MediumTopologyChanged
 * drops them on revision mismatch, and RenderMediumCables culls them by dimension and distance
 * once per second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>Client planning HUD and rendering for requests and stable routes.</summary>
internal sealed partial class GondolaClientSystem : IRenderer
{
    /// <summary>
    /// Returns null unless a spool is held, a block is aimed at, a spool selection is set and the
    /// spool's system is 2, and the source and target can be paired. Otherwise the preview's Status
    /// is 3 when blocked, 0 while the scan still has work or missing columns, and 1 when clear.
    /// </summary>
    private SmallCablePreviewMessage AimMediumPreview()
    {
        var player = api.World.Player;
        if (!ItemCableSpool.IsHeldBy(player)) return null;
        var hit = player.CurrentBlockSelection;
        if (hit?.HitPosition == null) return null;
        var selected = GondolaUtil.ReadSpoolSelection(player.Entity);
        var spool = player.Entity.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool");
        if (!selected.IsSet || spool?.GetInt("system", 0) != 2) return null;

        var target = MediumCableInteraction.Resolve(api.World, hit.Position);
        var stationTarget = false;
        // Fallback for when the aimed block is not a medium structure: if planner availability is
        // on and it is a cable node, a candidate is built from the client route node, and
        // stationTarget marks this case.
        if (target == null && MediumLoopAvailability.Planner
            && GondolaUtil.ResolveCableNode(api.World, hit.Position) is { } node)
        {
            target = MediumCableInteraction.Candidate(GondolaCableCarModSystem.For(api)?.ClientRoutes
                .FindNode(node.NodeId)?.Item1, node.NodeId);
            stationTarget = target != null;
        }
        if (target == null) return null;
        var cache = GondolaCableCarModSystem.For(api)?.ClientMediumCircuits;
        var source = cache?.FindStructure(selected.NodeId);
        var targetCircuit = cache?.FindStructure(target.Id);
        // A station target needs no circuit of its own, but a normal target must belong to one;
        // connecting a node to itself is rejected.
        if (source == null || targetCircuit == null && !stationTarget || selected.NodeId == target.Id) return null;

        var sourcePort = spool.GetString("port", string.Empty);
        // HitPosition is relative to the hit block, so the block position is added to get the
        // world point used to pick the roller.
        var targetPort = MediumCableInteraction.PickRoller(target, hit.HitPosition.AddCopy(hit.Position.X, hit.Position.Y, hit.Position.Z));
        if (targetPort == null) return null;
        // The key includes the cache generation and the target's placement and heading, so any
        // topology change or moved target forces a rebuild; an unchanged key only refreshes the
        // scan.
        var key = $"{selected.NodeId}:{sourcePort}:{target.Id}:{targetPort}:{cache.Generation}:{stationTarget}:" +
            $"{target.X}:{target.Y}:{target.Z}:{target.Heading}";
        if (key == mediumAimKey) return RefreshMediumAim();

        mediumAimKey = key;
        // Clears the old preview, scan and probe, and zeroes the check time so the first refresh
        // runs at once.
        mediumAimPreview = null;
        mediumAimScan = null;
        mediumAimProbe = null;
        mediumAimNextCheck = 0;
        // The record is deep-cloned so the structures and cables added below never reach the
        // cached circuit.
        var record = ProtoBuf.Serializer.DeepClone(source);
        // A station target is added alone, and a different circuit is merged whole; a target in
        // the same circuit is already in the clone.
        if (stationTarget) record.Structures.Add(target);
        else if (source.CircuitId != targetCircuit!.CircuitId)
        {
            record.Structures.AddRange(targetCircuit.Structures);
            record.Cables.AddRange(targetCircuit.Cables);
        }
        var from = record.Structures.FirstOrDefault(s => s.Id == selected.NodeId);
        if (from == null || from.Dimension != target.Dimension
            || from.Dimension != player.Entity.Pos.Dimension || !MediumLoopGeometry.Ports(from.Kind).Contains(sourcePort)) return null;
        MediumLoopGeometry.Port(from, sourcePort);
        MediumLoopGeometry.Port(target, targetPort);
        // A route that cannot be measured yields no preview; otherwise its sag is shown.
        if (!MediumCableGeometry.Measure(from, sourcePort, target, targetPort, config,
                out var route, out _)) return null;
        // TryPrepare sets the initial status to 0 or 3, and when it succeeds its cable drives the
        // world probe and obstacle scan.
        var ready = MediumCircuitConnections.TryPrepare(record, new SmallPortId(from.Id, sourcePort),
            new SmallPortId(target.Id, targetPort), config, out var cable, out _);
        mediumAimPreview = new SmallCablePreviewMessage
        {
            First = from.Id, FirstPort = sourcePort, Second = target.Id, SecondPort = targetPort,
            Sag = route.Sag, Status = ready ? 0 : 3,
        };
        if (ready && cable != null)
        {
            var plan = new MediumCablePlan(record, cable, new Dictionary<string, long>());
            mediumAimProbe = new MediumCableWorldProbe(api, player, plan);
            mediumAimScan = new CableObstacleScan(key, from.Id, cable.Sag, MediumCableCorridor.ForPlan(plan, config));
        }
        return RefreshMediumAim();
    }

    private SmallCablePreviewMessage RefreshMediumAim()
    {
        // Without a scan and probe (preparation failed), the preview keeps its initial status.
        if (mediumAimPreview == null || mediumAimScan == null || mediumAimProbe == null) return mediumAimPreview;
        if (api.World.ElapsedMilliseconds >= mediumAimNextCheck)
        {
            // Scans advance at most every 100 ms; each call passes 512, against the 2 048 used for
            // draft clearance.
            mediumAimNextCheck = api.World.ElapsedMilliseconds + 100;
            var hits = mediumAimScan.Refresh(mediumAimProbe.Probe, 512);
            mediumAimPreview.Status = hits.Count > 0 || mediumAimProbe.Denied ? 3
                : mediumAimScan.HasMoreWork || mediumAimScan.MissingColumns.Count > 0 ? 0
                : 1;
            // obstacleWatch is cleared before the obstacle preview is replaced with this scan's
            // hits.
            obstacleWatch = null;
            SetObstaclePreview(hits.Select(p => new ObstacleBlockMessage { X = p.X, Y = p.Y, Z = p.Z, Dimension = p.dimension }));
        }
        return mediumAimPreview;
    }

    /// <summary>
    /// Joins consecutive points with lines; fewer than two points draw nothing.
    /// </summary>
    private void DrawMediumCable(IEnumerable<Vec3d> points, int color)
    {
        Vec3d? last = null;
        foreach (var point in points)
        {
            if (last != null) DrawLine(last, point, color);
            last = point;
        }
    }

    /// <summary>
    /// Disposes meshes whose circuit is gone or whose revision changed; RenderMediumCables rebuilds
    /// them lazily when in range.
    /// </summary>
    private void MediumTopologyChanged()
    {
        var circuits = GondolaCableCarModSystem.For(api)?.ClientMediumCircuits;
        foreach (var id in mediumCableMeshes.Keys.ToArray())
            if (circuits == null || !circuits.Circuits.TryGetValue(id, out var record) || record.Revision != mediumCableMeshes[id].Revision)
            {
                mediumCableMeshes[id].Dispose();
                mediumCableMeshes.Remove(id);
            }
    }

    private void RenderMediumCables()
    {
        var circuits = GondolaCableCarModSystem.For(api)?.ClientMediumCircuits;
        if (circuits == null) return;
        var camera = api.World.Player.Entity.CameraPos;
        var dimension = api.World.Player.Entity.Pos.Dimension;
        // Adding the longest span lets a circuit load when its structures lie beyond RenderRange
        // but a span could still reach into view.
        double range = RenderRange + config.MaxSpanBlocks;
        // Once a second, meshes are disposed for circuits that are missing or empty, in another
        // dimension, or with no structure within range + 64. Example: range 192 builds within 192
        // but keeps meshes out to 256, so a circuit just past the build distance is not rebuilt
        // every second.
        if (api.World.ElapsedMilliseconds - mediumMeshCleanupMs >= 1_000)
        {
            mediumMeshCleanupMs = api.World.ElapsedMilliseconds;
            foreach (var id in mediumCableMeshes.Keys.ToArray())
                if (circuits.Circuits.TryGetValue(id, out var record) && record.Structures.Count > 0
                    && record.Structures[0].Dimension == dimension
                    && record.Structures.Any(s => camera.SquareDistanceTo(s.X, s.Y, s.Z) < (range + 64) * (range + 64))) continue;
                else
                {
                    mediumCableMeshes[id].Dispose();
                    mediumCableMeshes.Remove(id);
                }
        }
        foreach (var record in circuits.Circuits.Values)
        {
            // A circuit's dimension is taken from its first structure only.
            if (record.Structures.Count == 0 || record.Structures[0].Dimension != dimension) continue;
            if (!mediumCableMeshes.TryGetValue(record.CircuitId, out var cached))
            {
                // New meshes are built only when some structure is within range.
                if (!record.Structures.Any(s => camera.SquareDistanceTo(s.X, s.Y, s.Z) < range * range))
                    continue;
                cached = BuildMediumCables(record);
                mediumCableMeshes.Add(record.CircuitId, cached);
            }
            foreach (var part in cached.Meshes)
            {
                // Culls each segment separately: its midpoint must lie within RenderRange plus the
                // segment's own radius.
                if (part.Midpoint.SquareDistanceTo(camera) > part.VisibleRange * part.VisibleRange) continue;
                var shader = api.Render.PreparedStandardShader((int)part.Origin.X, (int)part.Origin.Y, (int)part.Origin.Z);
                shader.Tex2D = cableTextureId;
                shader.AlphaTest = 0.05f;
                shader.NormalShaded = 0;
                shader.RgbaTint = new Vec4f(0.42f, 0.38f, 0.34f, 1);
                shader.FogMinIn = api.Render.FogMin;
                shader.FogDensityIn = api.Render.FogDensity;
                shader.RgbaFogIn = api.Render.FogColor;
                // Mesh vertices are relative to the floored origin, so the model matrix moves that
                // origin relative to the camera.
                shader.ModelMatrix = new Matrixf().Identity().Translate(
                    (float)(part.Origin.X - camera.X), (float)(part.Origin.Y - camera.Y), (float)(part.Origin.Z - camera.Z)).Values;
                shader.ViewMatrix = api.Render.CameraMatrixOriginf;
                shader.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
                api.Render.GLEnableDepthTest();
                api.Render.RenderMesh(part.Mesh);
                shader.Stop();
            }
        }
    }

    /// <summary>
    /// Builds one uploaded mesh per render segment; if anything throws, the meshes already uploaded
    /// are disposed before rethrowing.
    /// </summary>
    private CachedCableRoute BuildMediumCables(MediumCircuitRecord record)
    {
        var route = new CachedCableRoute(record.Revision);
        try
        {
            foreach (var segment in MediumCableRenderGeometry.Segments(record, config))
            {
                var origin = new Vec3d(System.Math.Floor(segment[0].X), System.Math.Floor(segment[0].Y), System.Math.Floor(segment[0].Z));
                var midpoint = (segment[0] + segment[^1]) * 0.5;
                // Example: if the farthest point lies 20 blocks from the midpoint and RenderRange
                // is 100, the segment draws while its midpoint is within 120 blocks.
                double visibleRange = segment.Max(p => p.DistanceTo(midpoint));
                // The tube radius is half the configured cable diameter.
                var mesh = api.Render.UploadMesh(BuildCableTube(segment, origin, config.CableDiameterBlocks * 0.5));
                route.Meshes.Add(new CachedCableMesh(mesh, origin, midpoint, RenderRange + visibleRange));
            }
            return route;
        }
        catch
        {
            route.Dispose();
            throw;
        }
    }

    private void DrawMediumLoopConstructionPreview(IClientPlayer player)
    {
        // Once a draft is held, its selection and profile replace the live aim and hotbar item.
        var selection = draftSelection ?? player.CurrentBlockSelection;
        var cache = GondolaCableCarModSystem.For(api)?.ClientMediumCircuits;
        var profile = draftSelection == null
            ? ItemMediumLoopKit.Profile(player.InventoryManager.ActiveHotbarSlot.Itemstack)?.Code ?? plannerConstructionProfile
            : draftConstructionProfile;
        if (selection == null || cache == null || profile == null) return;
        var selected = GondolaUtil.ReadPlannerSelection(player.Entity);
        // The source loop is the construction preview's loop, else the circuit holding the
        // selected node, else an empty record.
        var source = constructionPreview.Loop(player.Entity, cache) ?? cache.FindStructure(selected.NodeId ?? "") ?? new MediumCircuitRecord();
        var previous = source.Structures.FirstOrDefault(s => s.Id == selected.NodeId);
        var target = DraftTarget(selection);
        var draftProfile = MediumLoopConstructionProfiles.ByCode[profile];
        var draftHeading = draftSelection == null ? player.Entity.Pos.Yaw : draftYaw;
        MediumLoopConstructionProfiles.TryKind(draftProfile.Code, out var previewKind);
        // An Entry previews only when the previous structure is a station or belongs to a station
        // in the source.
        if (previewKind == MediumLoopStructureKind.Entry && (previous == null
            || !MediumLoopGeometry.IsStation(previous.Kind) && !source.Structures.Any(s => s.Id == previous.StationId && MediumLoopGeometry.IsStation(s.Kind))))
            return;
        // These kinds snap to eighth turns, e.g. yaw 0.9 rad / 0.785 ≈ 1.15 rounds to 1; others
        // use cardinal quarter turns.
        var angle = previewKind is MediumLoopStructureKind.EntrySwitch or MediumLoopStructureKind.StationTurn
            or MediumLoopStructureKind.DoubleCeilingSupport ? Math.Round(draftHeading / (Math.PI / 4))
                : GondolaUtil.CardinalQuarterTurns(draftHeading);
        var resolveKey = $"{draftProfile.Code}:{target.X}:{target.Y}:{target.Z}:{target.dimension}:{selection.Face.Index}:{angle}:{selected.NodeId}:{selected.Revision}:{cache.Generation}";
        // Placement resolution and the cable preview are redone only when the resolve key changes.
        if (mediumResolvedSite == null || resolveKey != mediumResolveKey)
        {
            mediumResolveKey = resolveKey;
            mediumResolvedSite = ConstructionSiteState.Create(draftProfile, "medium-preview");
            mediumResolvedSite.X = target.X;
            mediumResolvedSite.Y = target.Y;
            mediumResolvedSite.Z = target.Z;
            mediumResolvedSite.Dimension = target.dimension;
            mediumResolveValid = MediumConstructionPlacement.Resolve(mediumResolvedSite, source, previous,
                selection.Face, draftHeading, config, out _);
            mediumPreviewCables = MediumPlanningCablePreview.Create(previous, MediumLoopSiteGeometry.Record(mediumResolvedSite), config);
        }
        var site = mediumResolvedSite;
        var valid = mediumResolveValid;
        target = ConstructionSiteGeometry.Origin(site);
        // Heading counts eighth turns, so it is multiplied by 45 to give degrees; if
        // KeepDraftTarget refuses, nothing is drawn.
        if (!KeepDraftTarget(target, site.Heading * 45)) return;
        // This second key is built from the resolved site, so different aims that resolve to the
        // same site share cells and scans.
        var key = $"{site.ProfileCode}:{site.Heading}:{site.X}:{site.Y}:{site.Z}:{site.Dimension}:{site.StationId}:{cache.Generation}";
        if (key != mediumDraftKey)
        {
            mediumDraftKey = key;
            mediumDraftNextCheck = 0;
            var map = MediumLoopStructureAssets.Map(api, site);
            // Occupied cells come from the asset map plus the origin cell, deduplicated, in world
            // coordinates.
            mediumDraftCells = map.Keys.Append(new CollisionCell(0, 0, 0)).Distinct()
                .Select(c => new BlockPos(site.X + c.X, site.Y + c.Y, site.Z + c.Z, site.Dimension)).ToArray();
            // Ceiling profiles mount on the block above each base-layer cell whose box reaches the
            // cell top (Y2 ≥ 0.9999).
            mediumDraftMounts = draftProfile.Ceiling
                ? map.Where(p => p.Key.Y == 0 && p.Value.Any(b => b.Y2 >= 0.9999f))
                    .Select(p => new BlockPos(site.X + p.Key.X, site.Y + 1, site.Z + p.Key.Z, site.Dimension)).ToArray() : [];
            var clearance = MediumConstructionClearance.Cells(MediumLoopSiteGeometry.Record(site), config);
            // With no clearance cells there is no scan, and the turn counts as clear.
            mediumTurnScan = clearance.Count == 0 ? null : new CableObstacleScan(key, site.SiteId, 0, clearance);
            mediumTurnClear = mediumTurnScan == null;
            mediumTurnObstacles = [];
            if (mediumTurnScan != null)
            {
                // The probe sees the cloned loop plus the construction record and an empty cable.
                var record = ProtoBuf.Serializer.DeepClone(source);
                var construction = MediumLoopSiteGeometry.Record(site);
                construction.Construction = site;
                record.Structures.Add(construction);
                mediumTurnProbe = new MediumCableWorldProbe(api, player, new MediumCablePlan(record, new MediumLoopCableRecord(),
                    new Dictionary<string, long>()));
            }
        }
        if (api.World.ElapsedMilliseconds >= mediumDraftNextCheck)
        {
            mediumDraftNextCheck = api.World.ElapsedMilliseconds + 100;
            var blocks = api.World.BlockAccessor;
            // Every cell must be loaded, air or replaceable at 6 000 or more, free of block
            // entities, and buildable under claims.
            mediumDraftClear = mediumDraftCells.All(p => blocks.GetChunkAtBlockPos(p) != null
                && (blocks.GetBlock(p).Id == 0 || blocks.GetBlock(p).Replaceable >= 6_000) && blocks.GetBlockEntity(p) == null
                && api.World.Claims.TryAccess(player, p, EnumBlockAccessFlags.BuildOrBreak));
            // Ceiling sites need at least one mount, and each must have a solid bottom face and be
            // buildable.
            if (draftProfile.Ceiling)
                mediumDraftClear &= mediumDraftMounts.Length > 0 && mediumDraftMounts.All(p => blocks.GetChunkAtBlockPos(p) != null
                    && blocks.GetBlock(p).SideSolid[BlockFacing.DOWN.Index]
                    && api.World.Claims.TryAccess(player, p, EnumBlockAccessFlags.BuildOrBreak));
            if (mediumTurnScan != null && mediumTurnProbe != null)
            {
                mediumTurnObstacles = mediumTurnScan.Refresh(mediumTurnProbe.Probe, 2_048).ToArray();
                mediumTurnClear = mediumTurnObstacles.Length == 0 && !mediumTurnScan.HasMoreWork
                    && mediumTurnScan.MissingColumns.Count == 0
                    && !mediumTurnProbe.Denied;
            }
        }
        // A set planner selection also requires the previous structure to be found, and every cell
        // must be within picking range of the eyes.
        var ready = valid && mediumDraftClear && mediumTurnClear
            && (!selected.IsSet || previous != null)
            && ConstructionSitePlacement.WithinReach(mediumDraftCells, player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos), player.WorldData.PickingRange);
        var color = ready ? ColorUtil.ToRgba(255, 32, 255, 32) : ColorUtil.ToRgba(255, 255, 24, 24);
        var cells = mediumDraftCells;
        // Max bounds get +1 so the area covers the whole last block.
        UpdateDraftArea(new Vec3d(cells.Min(p => p.X), cells.Min(p => p.Y), cells.Min(p => p.Z)),
            new Vec3d(cells.Max(p => p.X) + 1, cells.Max(p => p.Y) + 1, cells.Max(p => p.Z) + 1), ready, cells, true, mediumTurnObstacles);
        DrawStructureOutline(site.ProfileCode, target, MediumLoopSiteGeometry.VisualHeading(site) * 45, color);
        foreach (var cable in mediumPreviewCables)
            DrawMediumCable(cable.Points, color);
        // The distance HUD needs every preview cable to have positive length and refreshes every
        // 100 ms with the shortest and longest lengths and their spool counts.
        if (mediumPreviewCables.Length > 0 && mediumPreviewCables.All(p => p.Length > 0))
        {
            distanceShown = true;
            if (api.World.ElapsedMilliseconds >= nextDistanceUpdate)
            {
                nextDistanceUpdate = api.World.ElapsedMilliseconds + 100;
                var shortest = mediumPreviewCables.Min(p => p.Length);
                var longest = mediumPreviewCables.Max(p => p.Length);
                (distanceHud ??= new PlanningDistanceHud(api)).ShowRange(shortest, longest,
                    MediumCircuitRules.Spools(shortest), MediumCircuitRules.Spools(longest));
            }
        }
    }

    /// <summary>
    /// Must be paired with StopConstructionMenu, which unsubscribes both handlers.
    /// </summary>
    private void StartConstructionMenu()
    {
        api.Event.KeyDown += ConstructionMenuKeyDown;
        api.Event.KeyUp += ConstructionMenuKeyUp;
    }

    private void ConstructionMenuKeyUp(KeyEvent e)
    {
        // A key-up is consumed only when the open menu handles its release.
        if (constructionMenu?.Release(e.KeyCode) == true) e.Handled = true;
    }

    private void StopConstructionMenu()
    {
        api.Event.KeyDown -= ConstructionMenuKeyDown;
        api.Event.KeyUp -= ConstructionMenuKeyUp;
        // Closes the menu and clears any planner construction state.
        constructionMenu?.TryClose();
        constructionMenu = null;
        ClearPlannerConstruction();
    }
}
