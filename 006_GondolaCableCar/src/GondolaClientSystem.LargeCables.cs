/*
 * Draws the client-side previews for the large single-cable system and renders its built cables.
 * While the held spool's stored selection belongs to the large system, the preview path uses a
 * held preview if there is one and otherwise builds one from what the player is aiming at. It
 * resolves both nodes through the client planning cache and draws the sagging span in a colour
 * chosen by status. A locally aimed preview is cached under a key of both node ids and the cache
 * generation, and its obstacle scan advances at most every 100 ms. Built routes become uploaded
 * meshes keyed by route id, discarded when the revision changes or the route leaves range. The
 * same part also draws large construction drafts and the medium-loop cable preview, which uses
 * spool system code 2.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
namespace GondolaCableCar;
internal sealed partial class GondolaClientSystem : IRenderer, IDisposable
{
    /// <summary>
    /// Returns false only when the planner is unavailable or the spool selection is not from the
    /// large system; every other path returns true, even when nothing ends up drawn.
    /// </summary>
    private bool DrawLargeCablePreview()
    {
        if (!LargeSingleAvailability.Planner) return false;
        EntityPlayer player = api.World.Player.Entity;
        ITreeAttribute tree = player.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool");
        CableSpoolSelection stored = GondolaUtil.ReadSpoolSelection(player);
        if (!stored.IsSet || tree?.GetInt("system", 0) != LargeSingleCableInteraction.SystemCode)
        {
            // Obstacle highlights are cleared here only when a large preview or aim existed, so
            // highlights from other previews are left alone.
            if (largeCablePreview != null || largeCableAim != null) ClearObstaclePreview();
            ClearLargeCablePreview();
            return false;
        }
        // A held preview takes priority; the aim path runs only when no preview is held.
        var authoritative = largeCablePreview ?? AimLargeCablePreview();
        if (authoritative is null) { ClearObstaclePreview(); return true; }
        // A preview whose first node differs from the spool's stored node no longer matches the
        // selection and is dropped.
        if (authoritative.First != stored.NodeId) { ClearLargeCablePreview(); ClearObstaclePreview(); return true; }
        ClientLargeSinglePlanningCache cache = GondolaCableCarModSystem.For(api)?.ClientLargePlans;
        // Nodes are found through the route containing them; SingleOrDefault throws if that route
        // lists two nodes with the same id.
        LargeSingleNode first = cache?.FindNode(authoritative.First)?.Nodes.SingleOrDefault(n => n.Id == authoritative.First);
        LargeSingleNode second = cache?.FindNode(authoritative.Second)?.Nodes.SingleOrDefault(n => n.Id == authoritative.Second);
        // Both nodes must share the player's dimension and TryCable must accept the span; the
        // projected edge supplies the length and spool count for the distance readout.
        if (first is null || second is null || first.Dimension != player.Pos.Dimension || second.Dimension != first.Dimension
            || !LargeSingleTopology.TryCable(first, second, config, out RouteEdgeRecord projected, out string _))
        {
            ClearLargeCablePreview(); ClearObstaclePreview(); return true;
        }
        // Only status 1 draws as valid; 0 (scan still running) and 3 (blocked or not connectable)
        // both draw in the collision colour.
        DrawMediumCable(LargeTowerGuides.Samples(first, second, authoritative.Sag, config.CableSampleSpacing), CablePreviewLineColor(authoritative.Status == 1 ? CablePreviewStatus.Valid : CablePreviewStatus.Collision));
        distanceShown = true;
        // distanceShown is set every frame, but the text is only refreshed once nextDistanceUpdate
        // has passed.
        if (api.World.ElapsedMilliseconds >= nextDistanceUpdate) ShowPlanningDistance(projected.ApproximateLength, projected.CableSpoolCount, false);
        return true;
    }
    /// <summary>
    /// Returns null unless a spool is held and the crosshair hits a large node that differs from
    /// the stored one, at a point PickRoller accepts. The hit position is block-relative, so the
    /// block coordinates are added to make it absolute.
    /// </summary>
    private LargeSingleCablePreviewMessage AimLargeCablePreview()
    {
        IClientPlayer player = api.World.Player;
        if (!ItemCableSpool.IsHeldBy(player) || player.CurrentBlockSelection?.HitPosition is not { } hit) return null;
        CableSpoolSelection stored = GondolaUtil.ReadSpoolSelection(player.Entity);
        LargeSingleNode candidate = LargeSingleCableInteraction.Resolve(api.World, player.CurrentBlockSelection.Position);
        if (candidate is null || candidate.Id == stored.NodeId || !LargeSingleCableInteraction.PickRoller(candidate, hit.AddCopy(player.CurrentBlockSelection.Position.X, player.CurrentBlockSelection.Position.Y, player.CurrentBlockSelection.Position.Z))) return null;
        ClientLargeSinglePlanningCache cache = GondolaCableCarModSystem.For(api)?.ClientLargePlans;
        // With stored node "a", candidate "b" and generation 7 the key is "a:b:7"; aiming at the
        // same node only refreshes the scan, while a cache update changes the generation and
        // forces a full rebuild.
        string key = $"{stored.NodeId}:{candidate.Id}:{cache?.Generation}";
        if (key == largeCableAimKey) return RefreshLargeCableAim();
        // All aim state is reset before rebuilding. If the checks below fail, largeCableAim stays
        // null, and later frames with the same key return null without retrying.
        largeCableAimKey = key; largeCableAim = null; largeCableAimScan = null; largeCableAimProbe = null; largeCableNextCheck = 0;

        LargeSingleRouteRecord firstRoute = cache?.FindNode(stored.NodeId);
        LargeSingleRouteRecord secondRoute = cache?.FindNode(candidate.Id);
        LargeSingleNode first = firstRoute?.Nodes.SingleOrDefault(n => n.Id == stored.NodeId);
        if (first is null || first.Dimension != player.Entity.Pos.Dimension
            || !LargeSingleTopology.TryCable(first, candidate, config, out RouteEdgeRecord clientProjection, out _)) return null;
        // The plan is only prepared here; connectable starts at status 0 (pending) until the
        // obstacle scan finishes, and a failure is status 3 straight away.
        bool connectable = LargeSingleCablePlanning.TryPrepare(firstRoute, secondRoute, stored.NodeId, candidate.Id, config, out LargeSingleCablePlan plan, out string message);
        largeCableAim = new LargeSingleCablePreviewMessage
        {
            First = first.Id, Second = candidate.Id, Sag = clientProjection.Sag,
            Status = connectable ? 0 : 3
        };
        if (connectable)
        {
            // The probe and scan exist only for connectable plans, so a status-3 aim is returned
            // unchanged by RefreshLargeCableAim.
            largeCableAimProbe = new LargeSingleCableWorldProbe(api, player, plan);
            largeCableAimScan = new CableObstacleScan(key, first.Id, clientProjection.Sag, LargeSingleCableClearance.Cells(plan, config));
        }
        return RefreshLargeCableAim();
    }
    private LargeSingleCablePreviewMessage RefreshLargeCableAim()
    {
        // With no scan or probe there is nothing to advance, so the aim (possibly null) is
        // returned as it stands.
        if (largeCableAim is null || largeCableAimScan is null || largeCableAimProbe is null) return largeCableAim;
        if (api.World.ElapsedMilliseconds >= largeCableNextCheck)
        {
            // Checks are throttled to one every 100 ms of world time, and each check advances the
            // scan by a single Refresh call.
            largeCableNextCheck = api.World.ElapsedMilliseconds + 100;
            var detected = largeCableAimScan.Refresh(largeCableAimProbe.Probe, 512);
            // Any detected obstacle or a denied probe gives 3. Otherwise the status stays 0 while
            // work or missing columns remain, and becomes 1 only once the scan is complete and
            // clear.
            largeCableAim.Status = detected.Count > 0 || largeCableAimProbe.Denied ? 3 :
                (largeCableAimScan.HasMoreWork || largeCableAimScan.MissingColumns.Count > 0 ? 0 : 1);
            obstacleWatch = null;
            SetObstaclePreview(detected.Select(p => new ObstacleBlockMessage { X = p.X, Y = p.Y, Z = p.Z, Dimension = p.dimension }));
        }
        return largeCableAim;
    }
    /// <summary>
    /// Drops each cached mesh whose route has gone or whose revision changed, so the next render
    /// rebuilds it. It also drops the held preview once its first node's route is gone or already
    /// holds a cable joining the same two nodes.
    /// </summary>
    private void LargeCableTopologyChanged()
    {
        ClientLargeSinglePlanningCache cache = GondolaCableCarModSystem.For(api)?.ClientLargePlans;
        foreach (string id in largeCableMeshes.Keys.ToArray())
        {
            if (cache is null || !cache.Routes.TryGetValue(id, out LargeSingleRouteRecord route) || route.Revision != largeCableMeshes[id].Revision)
            {
                largeCableMeshes[id].Dispose();
                largeCableMeshes.Remove(id);
            }
        }
        if (largeCablePreview is not null)
        {
            LargeSingleRouteRecord route = cache?.FindNode(largeCablePreview.First);
            if (route is null || route.Cables.Any(c => c.Matches(largeCablePreview.First, largeCablePreview.Second)))
            {
                ClearLargeCablePreview();
                ClearObstaclePreview();
            }
        }
    }
    /// <summary>
    /// Meshes are built when any node of a route is within range (RenderRange plus MaxSpanBlocks)
    /// and kept until every node is at least range + 64 away. For example, with a range of 192 a
    /// route is built inside 192 blocks and only dropped beyond 256, so the boundary cannot rebuild
    /// it every frame.
    /// </summary>
    private void RenderLargeCables()
    {
        if (!LargeSingleAvailability.Planner) return;
        ClientLargeSinglePlanningCache cache = GondolaCableCarModSystem.For(api)?.ClientLargePlans;
        if (cache is null) return;
        Vec3d camera = api.World.Player.Entity.CameraPos;
        int dimension = api.World.Player.Entity.Pos.Dimension;
        double range = RenderRange + config.MaxSpanBlocks;
        // Cleanup of stale meshes runs at most once per second of world time.
        if (api.World.ElapsedMilliseconds - largeCableMeshCleanup >= 1000)
        {
            largeCableMeshCleanup = api.World.ElapsedMilliseconds;
            foreach (string id in largeCableMeshes.Keys.ToArray())
            {
                // A route's dimension is taken from its first node, so empty routes count as
                // stale.
                bool stale = !cache.Routes.TryGetValue(id, out LargeSingleRouteRecord route)
                    || route.Nodes.Count == 0 || route.Nodes[0].Dimension != dimension
                    || route.Nodes.All(n => camera.SquareDistanceTo(n.X, n.Y, n.Z) >= (range + 64) * (range + 64));
                if (!stale) continue;
                largeCableMeshes[id].Dispose(); largeCableMeshes.Remove(id);
            }
        }
        foreach (LargeSingleRouteRecord route in cache.Routes.Values)
        {
            // Routes with no cables are skipped entirely and never get a cached entry.
            if (route.Nodes.Count == 0 || route.Nodes[0].Dimension != dimension || route.Cables.Count == 0) continue;
            if (!largeCableMeshes.TryGetValue(route.Id, out CachedCableRoute cached))
            {
                if (route.Nodes.All(n => camera.SquareDistanceTo(n.X, n.Y, n.Z) >= range * range)) continue;
                cached = BuildLargeCableMeshes(route); largeCableMeshes.Add(route.Id, cached);
            }
            foreach (CachedCableMesh part in cached.Meshes)
            {
                // Each cable part is culled separately by its midpoint against RenderRange plus
                // that cable's own radius.
                if (part.Midpoint.SquareDistanceTo(camera) > part.VisibleRange * part.VisibleRange) continue;
                // Mesh vertices are relative to the part origin, so the model matrix translates by
                // origin minus camera, keeping the float coordinates near zero.
                IStandardShaderProgram shader = api.Render.PreparedStandardShader((int)part.Origin.X, (int)part.Origin.Y, (int)part.Origin.Z);
                shader.Tex2D = cableTextureId; shader.AlphaTest = 0.05f; shader.NormalShaded = 0;
                shader.RgbaTint = new Vec4f(0.42f, 0.38f, 0.34f, 1);
                shader.FogMinIn = api.Render.FogMin; shader.FogDensityIn = api.Render.FogDensity; shader.RgbaFogIn = api.Render.FogColor;
                shader.ModelMatrix = new Matrixf().Identity().Translate((float)(part.Origin.X - camera.X), (float)(part.Origin.Y - camera.Y), (float)(part.Origin.Z - camera.Z)).Values;
                shader.ViewMatrix = api.Render.CameraMatrixOriginf; shader.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
                api.Render.GLEnableDepthTest();
                api.Render.RenderMesh(part.Mesh);
                // The shader is stopped after each part because PreparedStandardShader is called
                // again for the next origin.
                shader.Stop();
            }
        }
    }
    /// <summary>
    /// Builds one mesh per cable. If any build or upload throws, the meshes already uploaded for
    /// this route are disposed before rethrowing.
    /// </summary>
    private CachedCableRoute BuildLargeCableMeshes(LargeSingleRouteRecord route)
    {
        var cached = new CachedCableRoute(route.Revision);
        try
        {
            // ToDictionary throws on duplicate node ids. The lookup lists each cable under both
            // its end nodes, giving Runs the neighbouring cables at every node.
            var nodes = route.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
            var cableLookup = route.Cables.SelectMany(c => new[] { (c.NodeAId, c), (c.NodeBId, c) }).ToLookup(p => p.Item1, p => p.Item2, StringComparer.Ordinal);
            foreach (RouteEdgeRecord cable in route.Cables)
            {
                // Sample spacing is clamped to at least 0.45 blocks.
                Vec3d[][] runs = LargeSingleCableVisuals.Runs(route, cable, nodes, cableLookup, Math.Max(0.45, config.CableSampleSpacing)).ToArray();
                Vec3d[] points = runs.SelectMany(p => p).ToArray();
                // Cables yielding fewer than two points have no segment to draw and get no mesh.
                if (points.Length < 2) continue;
                var origin = new Vec3d(Math.Floor(points[0].X), Math.Floor(points[0].Y), Math.Floor(points[0].Z));
                // The radius is the farthest sample from the anchors' midpoint, so a cable
                // reaching 40 blocks from its middle stays visible up to RenderRange + 40.
                Vec3d middle = (nodes[cable.NodeAId].Anchor + nodes[cable.NodeBId].Anchor) * 0.5;
                double radius = points.Max(p => p.DistanceTo(middle));
                MeshData data = BuildLargeCableMesh(runs, origin, config.CableDiameterBlocks * 0.5);
                MeshRef mesh = api.Render.UploadMesh(data);
                cached.Meshes.Add(new CachedCableMesh(mesh, origin, middle, RenderRange + radius));
            }
            return cached;
        }
        catch
        {
            cached.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Capacity is reserved as 6 vertices per sample and 36 indices per segment, so a 10-point run
    /// reserves 60 vertices and 9 × 36 = 324 indices.
    /// </summary>
    internal static MeshData BuildLargeCableMesh(IReadOnlyList<Vec3d[]> runs, Vec3d origin, double radius)
    {
        var data = new MeshData(runs.Sum(r => r.Length * 6),
            runs.Sum(r => Math.Max(0, r.Length - 1) * 6 * 6), false, true, true, true);
        foreach (Vec3d[] run in runs) AppendCableTube(data, run, origin, radius);
        return data;
    }
    /// <summary>
    /// Resolution is expensive and is cached under a key covering profile, target, face, heading,
    /// selected node and revision, and cache generation; it reruns only when one of them changes or
    /// no site is held.
    /// </summary>
    private void DrawLargeSingleConstructionPreview(IClientPlayer player)
    {
        BlockSelection selection = draftSelection ?? player.CurrentBlockSelection;
        ClientLargeSinglePlanningCache cache = GondolaCableCarModSystem.For(api)?.ClientLargePlans;
        if (selection is null || cache is null || plannerConstructionProfile is null
            || !LargeSingleConstructionAssembly.TryKind(plannerConstructionProfile, out LargeSingleStructureKind kind)) return;
        PlannerSelection selected = GondolaUtil.ReadPlannerSelection(player.Entity);
        BlockPos target = DraftTarget(selection);
        float yaw = draftSelection is null ? player.Entity.Pos.Yaw : draftYaw;
        int heading = LargeSinglePlanning.Heading(yaw, kind);
        string resolutionKey = $"{plannerConstructionProfile}:{target.X}:{target.Y}:{target.Z}:{target.dimension}:{selection.Face.Index}:{heading}:{selected.NodeId}:{selected.Revision}:{cache.Generation}";
        if (resolutionKey != largeResolveKey || largeResolvedSite is null)
        {
            largeResolveKey = resolutionKey;
            LargeSinglePlanningView view = constructionPreview.Large(player.Entity, cache);
            LargeSingleNode parent = view.Find(selected.NodeId ?? string.Empty);
            // An entry may only attach to a station or service station parent; any other parent,
            // or none, leaves nothing to draw.
            bool entryNeedsStation = kind == LargeSingleStructureKind.Entry
                && parent?.Kind is not LargeSingleStructureKind.Station and not LargeSingleStructureKind.ServiceStation;
            if (entryNeedsStation) { largeResolvedSite = null; return; }
            largeResolvedSite = ConstructionSiteState.Create(
                LargeSingleConstructionAssembly.Profiles[kind], "large-preview");
            ConstructionSiteState draft = largeResolvedSite;
            draft.X = target.X; draft.Y = target.Y; draft.Z = target.Z; draft.Dimension = target.dimension;
            // When a parent is selected but not found, Resolve is skipped and the draft is still
            // shown, but marked invalid.
            largeResolveValid = (!selected.IsSet || parent is not null)
                && LargeSinglePlanning.Resolve(draft, view, parent, selection.Face, yaw, config, out _);
            // An entry that Resolve could not bind to a station is not drawn.
            if (kind == LargeSingleStructureKind.Entry && string.IsNullOrEmpty(draft.StationId))
            {
                largeResolvedSite = null; return;
            }
            LargeSingleSiteGeometry geometry = largeDraftGeometry = LargeSingleSiteAssets.Geometry(api, draft);
            BlockPos origin = ConstructionSiteGeometry.Origin(draft);
            // The placement scan is reused when the placement cells are the same, with only its
            // origin moved.
            if (largePlacementScan?.Uses(geometry.PlacementCells) == true) largePlacementScan.Reset(origin);
            else largePlacementScan = new LargePlacementPreviewScan(geometry.PlacementCells, origin);
            IReadOnlyList<CollisionCell> items = geometry.ClearanceCells;
            // The bounds span the clearance cells, with +1 on the maximum to cover whole blocks;
            // Min and Max throw if the list is empty.
            largeDraftMin = new Vec3d(origin.X + items.Min(p => p.X), origin.Y + items.Min(p => p.Y), origin.Z + items.Min(p => p.Z));
            largeDraftMax = new Vec3d(origin.X + items.Max(p => p.X) + 1, origin.Y + items.Max(p => p.Y) + 1, origin.Z + items.Max(p => p.Z) + 1);
            largePitMin = largePitMax = null;
            if (kind == LargeSingleStructureKind.Station)
            {
                // For heading 0 the pit spans x from origin−4 to origin+5, y from origin−4 to
                // origin+1 and z from origin−8 to origin+9. Heading values with remainder 2 mod 4
                // swap the x and z extents.
                bool swapped = draft.Heading % 4 == 2;
                int half = swapped ? 8 : 4;
                int across = swapped ? 4 : 8;
                largePitMin = new Vec3d(origin.X - half, origin.Y - 4, origin.Z - across);
                largePitMax = new Vec3d(origin.X + half + 1, origin.Y + 1, origin.Z + across + 1);
            }
            LargeSingleNode previousNode = view.Find(draft.PlannedPreviousId);
            largePreviewSpan = LargeSinglePlanning.PreviewSpan(previousNode, LargeSinglePlanning.Node(draft),
                config, out largePreviewStart, out largePreviewEnd);
            // Cable samples are computed once per resolution and reused each frame until the key
            // changes.
            largePreviewPoints = largePreviewSpan is null ? null : LargeTowerGuides.Samples(previousNode,
                LargeSinglePlanning.PreviewTarget(previousNode, LargeSinglePlanning.Node(draft)),
                largePreviewSpan.Sag, config.CableSampleSpacing).ToArray();
        }
        ConstructionSiteState site = largeResolvedSite;
        BlockPos previewOrigin = ConstructionSiteGeometry.Origin(site);
        // Stops drawing when KeepDraftTarget rejects the origin and heading (heading × 45).
        if (!KeepDraftTarget(previewOrigin, site.Heading * 45)) return;
        largePlacementScan.Refresh(api.World.ElapsedMilliseconds,
            cell => LargeSinglePlacementSpace.Probe(api, player, cell));
        Vec3d eye = player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos);
        // The dimension's offset of 32768 blocks per dimension is removed from the eye height, so
        // the reach test compares it in the same space as the draft origin.
        eye.Y -= site.Dimension * 32768d;
        // Placeable needs a valid resolution, a clear placement scan, and all reserved cells
        // within picking range of the eye.
        bool placeable = largeResolveValid && largePlacementScan.Clear
            && LargePlacementPreviewScan.WithinReach(largeDraftGeometry.ReservedCells,
                previewOrigin, eye, player.WorldData.PickingRange);
        UpdateDraftArea(largeDraftMin, largeDraftMax, placeable, Array.Empty<BlockPos>(), includeBoundary: true, largePlacementScan.Obstacles);
        int color = placeable ? ColorUtil.ToRgba(255, 32, 255, 32) : ColorUtil.ToRgba(255, 255, 24, 24);
        DrawStructureOutline(site.ProfileCode, previewOrigin, site.Heading * 45, color);
        if (largePitMin is not null && largePitMax is not null) DrawBox(largePitMin, largePitMax, color);
        if (largePreviewSpan is not null)
        {
            DrawMediumCable(largePreviewPoints, color);
            distanceShown = true;
            if (api.World.ElapsedMilliseconds >= nextDistanceUpdate)
                ShowPlanningDistance(largePreviewSpan.ApproximateLength, largePreviewSpan.CableSpoolCount, false);
        }
    }
    /// <summary>
    /// Accepts the message only while the spool is in system 2 and its stored node and port match
    /// the message's first end. Obstacle highlights are capped at 100 cells.
    /// </summary>
    private void ReceiveMediumPreview(SmallCablePreviewMessage message)
    {
        ITreeAttribute tree = api.World.Player.Entity.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool");
        if (tree?.GetInt("system", 0) != 2
            || GondolaUtil.ReadSpoolSelection(api.World.Player.Entity).NodeId != message.First
            || tree.GetString("port", null) != message.FirstPort) return;
        mediumPreview = message;
        obstacleWatch = null;
        SetObstaclePreview(message.Obstacles.Take(100));
    }
    /// <summary>
    /// Returns false and clears all medium aim state when the spool is not in system 2; every other
    /// path returns true.
    /// </summary>
    private bool DrawMediumPreview()
    {
        EntityPlayer player = api.World.Player.Entity;
        ITreeAttribute tree = player.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool");
        if (tree?.GetInt("system", 0) != 2)
        {
            if (mediumPreview != null || mediumAimPreview != null) { mediumPreview = null; ClearObstaclePreview(); }
            mediumAimPreview = null; mediumAimScan = null; mediumAimProbe = null; mediumAimKey = string.Empty;
            return false;
        }
        SmallCablePreviewMessage preview = mediumPreview ?? AimMediumPreview();
        if (preview is null) { ClearObstaclePreview(); return true; }
        CableSpoolSelection stored = GondolaUtil.ReadSpoolSelection(player);
        if (stored.NodeId != preview.First || tree.GetString("port", null) != preview.FirstPort)
        { mediumPreview = null; ClearObstaclePreview(); return true; }
        ClientMediumCircuitCache cache = GondolaCableCarModSystem.For(api)?.ClientMediumCircuits;
        MediumLoopStructureRecord firstRecord = cache?.FindStructure(preview.First)?.Structures.FirstOrDefault(s => s.Id == preview.First);
        MediumLoopStructureRecord secondRecord = cache?.FindStructure(preview.Second)?.Structures.FirstOrDefault(s => s.Id == preview.Second);
        // The nodes, ports, sag range and an end distance of at most twice MaxSpanBlocks are
        // checked. Failing returns true without drawing and keeps the preview.
        if (firstRecord is null || secondRecord is null || firstRecord.Dimension != player.Pos.Dimension || secondRecord.Dimension != firstRecord.Dimension
            || !MediumLoopGeometry.Ports(firstRecord.Kind).Contains(preview.FirstPort)
            || !MediumLoopGeometry.Ports(secondRecord.Kind).Contains(preview.SecondPort)
            || !double.IsFinite(preview.Sag) || preview.Sag < 0 || preview.Sag > config.MaxSagBlocks
            || MediumLoopGeometry.Port(firstRecord, preview.FirstPort).DistanceTo(MediumLoopGeometry.Port(secondRecord, preview.SecondPort)) > config.MaxSpanBlocks * 2)
            return true;
        // A temporary cable record is built only so the shared sampling code can produce the
        // preview curve.
        var cable = new MediumLoopCableRecord { PortA = preview.FirstPort, PortB = preview.SecondPort, Sag = preview.Sag, GeometryRevision = 1 };
        Vec3d[] points = MediumCableGeometry.Samples(cable, firstRecord, secondRecord, config.CableSampleSpacing);
        DrawMediumCable(points, CablePreviewLineColor(preview.Status == 1
            ? CablePreviewStatus.Valid : CablePreviewStatus.Collision));
        distanceShown = true;
        // The length comes from Measure, and the spool count for it from MediumCircuitRules.
        if (api.World.ElapsedMilliseconds >= nextDistanceUpdate && MediumCableGeometry.Measure(firstRecord, preview.FirstPort, secondRecord, preview.SecondPort, config, out RouteEdgeRecord projection, out _))
            ShowPlanningDistance(projection.ApproximateLength, MediumCircuitRules.Spools(projection.ApproximateLength), false);
        return true;
    }
}
