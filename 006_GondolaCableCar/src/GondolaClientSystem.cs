/*
 * Client-side rendering and preview logic for the gondola cable car, driven by one renderer
 * instance registered for four render stages. The Before and Done stages bracket each frame for
 * cabin sway. The Opaque stage draws the cached cable meshes of each cable kind. The AfterOIT
 * stage draws the obstacle overlay, at most one of the cable-line previews, and the structure
 * draft, then closes the distance HUD unless something in that frame kept it open. The constructor
 * subscribes to the route caches and preview network events, and Dispose removes those
 * subscriptions, frees the meshes and unregisters every stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal sealed partial class GondolaClientSystem : IRenderer, IDisposable
{
    /// <summary>
    /// Returned by RenderOrder, so all four registered stages share this one order value.
    /// </summary>
    internal const double CableRenderOrderValue = 0.395;
    internal const float ObstacleOutlinePadding = 0.0625f;
    internal const float ObstacleOutlineThickness = 0.03125f;

    readonly ICoreClientAPI api;
    readonly GondolaCableCarConfig config;
    readonly ClientRouteCache routes;
    readonly GondolaNetwork network;

    /// <summary>
    /// Cabin draft state, rebuilt only when the key held in cabinDraftKey changes; otherwise the
    /// scans and bounds below carry over between frames.
    /// </summary>
    ConstructionSiteState cabinDraftSite;
    LargePlacementPreviewScan cabinPlacementScan;
    LargePlacementPreviewScan cabinGroundScan;
    MeshRef cabinGroundMarkerMesh;
    CabinPlacementIssue cabinDraftIssue;
    /// <summary>
    /// Combines model, heading, target X/Y/Z and dimension, so moving the target or turning by one
    /// heading step forces a rebuild of the draft site and its scans.
    /// </summary>
    string cabinDraftKey = string.Empty;
    CollisionCell[] cabinDraftCells = Array.Empty<CollisionCell>();
    Vec3d cabinDraftMin = new Vec3d();
    Vec3d cabinDraftMax = new Vec3d();
    BlockPos[] cabinGroundMarkers = Array.Empty<BlockPos>();

    readonly ConstructionPlanningPreview constructionPreview = new ConstructionPlanningPreview();
    /// <summary>
    /// Cable meshes keyed by an ordinal string. Every cached route here, and in the small, medium
    /// and large dictionaries, is disposed in Dispose.
    /// </summary>
    readonly Dictionary<string, CachedCableRoute> cableMeshes = new Dictionary<string, CachedCableRoute>(StringComparer.Ordinal);
    readonly List<ObstacleBlockMessage> obstaclePreviewBlocks = new List<ObstacleBlockMessage>();
    readonly PinnedCablePreview pinnedCablePreview = new PinnedCablePreview();
    readonly HashSet<BlockPos> changedObstacleBlocks = new HashSet<BlockPos>();

    int cableTextureId;
    CablePreviewResultMessage cablePreview;
    long lastCablePreviewRequestMs;
    string lastCablePreviewKey = string.Empty;
    /// <summary>
    /// Set when an endpoint is submitted and emptied again when a matching preview is accepted or
    /// the selection preview is cleared.
    /// </summary>
    string suppressedCablePair = string.Empty;
    long lastObstaclePreviewRefreshMs;
    MeshRef obstaclePreviewMesh;
    Vec3d obstaclePreviewOrigin = new Vec3d();
    CablePreviewRequestMessage obstacleWatch;
    bool obstacleScanPending;
    /// <summary>
    /// previewRequestSequence only increases, and lastSentPreviewRequest holds the id that a
    /// nonzero reply must carry to be accepted.
    /// </summary>
    long previewRequestSequence;
    long lastSentPreviewRequest;
    bool previewRequestInFlight;

    ClientLargeSinglePlanningCache largeCableClientCache;
    LargeSinglePlanningNetwork largeCableClientNetwork;
    LargeSingleCablePreviewMessage largeCablePreview;
    LargeSingleCablePreviewMessage largeCableAim;
    string largeCableAimKey = string.Empty;
    CableObstacleScan largeCableAimScan;
    LargeSingleCableWorldProbe largeCableAimProbe;
    long largeCableNextCheck;
    long largeCableMeshCleanup;
    readonly Dictionary<string, CachedCableRoute> largeCableMeshes = new Dictionary<string, CachedCableRoute>(StringComparer.Ordinal);
    string largeResolveKey = string.Empty;
    ConstructionSiteState largeResolvedSite;
    bool largeResolveValid;
    LargeSingleSiteGeometry largeDraftGeometry;
    LargePlacementPreviewScan largePlacementScan;
    Vec3d largeDraftMin = new Vec3d();
    Vec3d largeDraftMax = new Vec3d();
    Vec3d largePitMin;
    Vec3d largePitMax;
    RouteEdgeRecord largePreviewSpan;
    Vec3d largePreviewStart = new Vec3d();
    Vec3d largePreviewEnd = new Vec3d();
    Vec3d[] largePreviewPoints;

    SmallCablePreviewMessage mediumPreview;
    SmallCablePreviewMessage mediumAimPreview;
    string mediumAimKey = string.Empty;
    CableObstacleScan mediumAimScan;
    MediumCableWorldProbe mediumAimProbe;
    long mediumAimNextCheck;
    long mediumMeshCleanupMs;
    readonly Dictionary<string, CachedCableRoute> mediumCableMeshes = new Dictionary<string, CachedCableRoute>(StringComparer.Ordinal);
    string mediumDraftKey = string.Empty;
    BlockPos[] mediumDraftCells = Array.Empty<BlockPos>();
    BlockPos[] mediumDraftMounts = Array.Empty<BlockPos>();
    bool mediumDraftClear;
    long mediumDraftNextCheck;
    string mediumResolveKey = string.Empty;
    ConstructionSiteState mediumResolvedSite;
    bool mediumResolveValid;
    MediumPreviewCable[] mediumPreviewCables = Array.Empty<MediumPreviewCable>();
    BlockPos[] mediumTurnObstacles = Array.Empty<BlockPos>();
    bool mediumTurnClear = true;
    CableObstacleScan mediumTurnScan;
    MediumCableWorldProbe mediumTurnProbe;

    string plannerConstructionProfile;
    ItemStack plannerPreviewStack;
    GuiDialogConstructionRadial constructionMenu;
    PlanningDistanceHud distanceHud;
    bool distanceShown;
    long nextDistanceUpdate;

    SmallCablePreviewMessage smallPreview;
    SmallCablePreviewMessage smallAimPreview;
    string smallAimKey = string.Empty;
    CableObstacleScan smallAimScan;
    SmallCableWorldProbe smallAimProbe;
    long smallAimNextCheck;
    long smallMeshCleanupMs;
    readonly Dictionary<string, CachedCableRoute> smallCableMeshes = new Dictionary<string, CachedCableRoute>(StringComparer.Ordinal);
    (SmallStructureKind, int, int, int, int, int, bool)? smallPreviewKey;
    long smallPreviewNextCheck;
    bool smallPreviewSpaceClear;
    bool smallPreviewAngleValid;
    string smallPreviewAnchor;
    long smallPreviewRevision;
    double smallDistanceSag;

    string draftConstructionProfile;
    BlockSelection draftSelection;
    float draftYaw;
    PlannerSelection draftPlanner;
    BlockPos draftResolvedPosition;
    double draftResolvedAngle;
    Vec3d draftMin;
    Vec3d draftMax;
    bool draftValid;
    BlockPos[] draftObstacles = Array.Empty<BlockPos>();
    long draftObstacleCheck;
    MeshRef draftObstacleMesh;
    ItemStack draftHeldStack;
    MeshRef structurePreviewMesh;
    (string, double)? structurePreviewMeshKey;

    /// <summary>
    /// Subscriptions that depend on the mod system are skipped when
    /// GondolaCableCarModSystem.For(api) yields null. Large-cable planning is wired only when
    /// ClientLargePlans is a ClientLargeSinglePlanningCache; otherwise largeCableClientCache and
    /// largeCableClientNetwork stay null.
    /// </summary>
    internal GondolaClientSystem(ICoreClientAPI api, GondolaCableCarConfig config, ClientRouteCache routes, GondolaNetwork network)
    {
        this.api = api;
        this.config = config;
        this.routes = routes;
        this.network = network;
        StartConstructionMenu();
        GondolaWalkingCamera.Start(api);
        routes.Changed += OnRoutesChanged;
        ClientSmallCircuitCache smallCircuits = GondolaCableCarModSystem.For(api)?.ClientSmallCircuits;
        if (smallCircuits != null) smallCircuits.Changed += SmallTopologyChanged;
        network.CablePreviewReceivedClient += OnCablePreviewReceived;
        network.SmallPreviewReceived += ReceiveSmallPreview;
        ClientMediumCircuitCache mediumCircuits = GondolaCableCarModSystem.For(api)?.ClientMediumCircuits;
        if (mediumCircuits != null) mediumCircuits.Changed += MediumTopologyChanged;
        GondolaCableCarModSystem modSystem = GondolaCableCarModSystem.For(api);
        if (modSystem != null) modSystem.MediumNetwork.PreviewReceived += ReceiveMediumPreview;
        if (modSystem?.ClientLargePlans is ClientLargeSinglePlanningCache largePlans)
        {
            largeCableClientCache = largePlans;
            largeCableClientNetwork = modSystem.LargePlanningNetwork;
            largePlans.Changed += LargeCableTopologyChanged;
            largeCableClientNetwork.PreviewReceived += ReceiveLargeCablePreview;
        }
        api.Event.BlockChanged += OnPreviewBlockChanged;
        // The same instance is registered for four stages. OnRenderFrame tells them apart by its
        // stage argument.
        api.Event.RegisterRenderer(this, EnumRenderStage.Before, "gondolacablecar-cabin-sway-begin");
        api.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "gondolacablecar-cables");
        api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "gondolacablecar-previews");
        api.Event.RegisterRenderer(this, EnumRenderStage.Done, "gondolacablecar-cabin-sway-end");
    }

    public double RenderOrder => CableRenderOrderValue;
    /// <summary>
    /// Range value the renderer reports to the engine's renderer registration.
    /// </summary>
    public int RenderRange => 640;

    /// <summary>
    /// Before and Done only open and close the cabin visual frame, and Opaque only draws built
    /// cables. Every other stage falls through to the preview path, which means AfterOIT given the
    /// registrations above.
    /// </summary>
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (stage == EnumRenderStage.Before)
        {
            GondolaCabinVisualRuntime.BeginRenderFrame();
            return;
        }
        if (stage == EnumRenderStage.Done)
        {
            GondolaCabinVisualRuntime.EndRenderFrame();
            return;
        }
        if (stage == EnumRenderStage.Opaque)
        {
            RenderCableMeshes();
            RenderSmallCables();
            RenderMediumCables();
            RenderLargeCables();
            return;
        }
        RenderObstaclePreview();
        // Reset each frame. It can be true at the final check only if a draw call in between set
        // it; otherwise the distance HUD is closed.
        distanceShown = false;
        // Short-circuit order: large, then medium, then small. The generic cable preview runs only
        // when none of those three reports that it drew.
        if (!DrawLargeCablePreview() && !DrawMediumPreview() && !DrawSmallPreview()) UpdateAndDrawCablePreview();
        RefreshStructureDraft();
        DrawPlanningPreview();
        if (!distanceShown) distanceHud?.TryClose();
    }

    /// <summary>
    /// Reverses the constructor. It stops the large-cable client, detaches every event handler,
    /// disposes each cached mesh set, clears draft state, stops the walking camera and unregisters
    /// all four render stages.
    /// </summary>
    public void Dispose()
    {
        StopLargeCableClient();
        ClientMediumCircuitCache mediumCircuits = GondolaCableCarModSystem.For(api)?.ClientMediumCircuits;
        if (mediumCircuits != null) mediumCircuits.Changed -= MediumTopologyChanged;
        foreach (CachedCableRoute cable in mediumCableMeshes.Values) cable.Dispose();
        mediumCableMeshes.Clear();
        GondolaCableCarModSystem modSystem = GondolaCableCarModSystem.For(api);
        if (modSystem != null) modSystem.MediumNetwork.PreviewReceived -= ReceiveMediumPreview;
        StopConstructionMenu();
        distanceHud?.Dispose();
        distanceHud = null;
        structurePreviewMesh?.Dispose();
        structurePreviewMesh = null;
        largePlacementScan = null;
        largeDraftGeometry = null;
        largeResolvedSite = null;
        largeResolveKey = string.Empty;
        ClearStructureDraft();
        GondolaWalkingCamera.Stop();
        routes.Changed -= OnRoutesChanged;
        ClientSmallCircuitCache smallCircuits = GondolaCableCarModSystem.For(api)?.ClientSmallCircuits;
        if (smallCircuits != null) smallCircuits.Changed -= SmallTopologyChanged;
        foreach (CachedCableRoute cable in smallCableMeshes.Values) cable.Dispose();
        smallCableMeshes.Clear();
        network.CablePreviewReceivedClient -= OnCablePreviewReceived;
        network.SmallPreviewReceived -= ReceiveSmallPreview;
        smallPreview = null;
        api.Event.BlockChanged -= OnPreviewBlockChanged;
        obstacleWatch = null;
        pinnedCablePreview.Clear();
        changedObstacleBlocks.Clear();
        foreach (CachedCableRoute cable in cableMeshes.Values) cable.Dispose();
        cableMeshes.Clear();
        obstaclePreviewBlocks.Clear();
        obstaclePreviewMesh?.Dispose();
        obstaclePreviewMesh = null;
        api.Event.UnregisterRenderer(this, EnumRenderStage.Before);
        api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
        api.Event.UnregisterRenderer(this, EnumRenderStage.AfterOIT);
        api.Event.UnregisterRenderer(this, EnumRenderStage.Done);
    }

    /// <summary>
    /// Uses the locked draftSelection when one exists, otherwise the player's live block selection.
    /// Yaw likewise comes from the lock or from the player's current facing. The draft site,
    /// reserved cells, scans and bounds are rebuilt only when the key changes. Existing scans are
    /// reset in place when they already cover the same cells. Min is the target plus the smallest
    /// cell offset, and max is the target plus the largest offset plus one, to cover the whole
    /// block; e.g. target X 10 with offsets -1..1 gives X 9..12.
    /// </summary>
    void DrawCabinConstructionPreview(IClientPlayer player)
    {
        BlockSelection selection = draftSelection ?? player.CurrentBlockSelection;
        if (selection == null || plannerConstructionProfile == null || !CabinConstructionProfiles.ByCode.TryGetValue(plannerConstructionProfile, out CabinConstructionProfile profile)) return;
        BlockPos target = DraftTarget(selection);
        float yaw = draftSelection == null ? player.Entity.Pos.Yaw : draftYaw;
        int heading = CabinConstructionPlacement.Heading(profile.Construction.Code, yaw);
        string key = $"{profile.Model}:{heading}:{target.X}:{target.Y}:{target.Z}:{target.dimension}";
        if (cabinDraftSite == null || cabinDraftKey != key)
        {
            cabinDraftKey = key;
            cabinDraftSite = ConstructionSiteState.Create(profile.Construction, "cabin-preview");
            ConstructionSiteState site = cabinDraftSite;
            site.X = target.X;
            site.Y = target.Y;
            site.Z = target.Z;
            site.Dimension = target.dimension;
            site.Heading = heading;
            Shape shape = CabinAssemblyAssets.Source(api, site);
            cabinDraftCells = CabinAssemblyAssets.ReservedCells(shape, site);
            CollisionCell[] groundContacts = CabinAssemblyAssets.GroundContacts(shape, site);
            if (cabinGroundScan?.Uses(groundContacts) ?? false) cabinGroundScan.Reset(target);
            else cabinGroundScan = new LargePlacementPreviewScan(groundContacts, target);
            if (cabinPlacementScan?.Uses(cabinDraftCells) ?? false) cabinPlacementScan.Reset(target);
            else cabinPlacementScan = new LargePlacementPreviewScan(cabinDraftCells, target);
            cabinDraftMin = new Vec3d(target.X + cabinDraftCells.Min(c => c.X), target.Y + cabinDraftCells.Min(c => c.Y), target.Z + cabinDraftCells.Min(c => c.Z));
            cabinDraftMax = new Vec3d(target.X + cabinDraftCells.Max(c => c.X) + 1, target.Y + cabinDraftCells.Max(c => c.Y) + 1, target.Z + cabinDraftCells.Max(c => c.Z) + 1);
        }
        // Heading counts 45-degree steps, so heading 2 is passed as 90.
        if (!KeepDraftTarget(target, heading * 45)) return;
        // The reach eye is computed between the two scan refreshes, but neither refresh depends on
        // it; it is only used by the reach test in Assess.
        cabinPlacementScan.Refresh(api.World.ElapsedMilliseconds, p => LargeSinglePlacementSpace.Probe(api, player, p));
        Vec3d eye = CabinConstructionPlacement.PlacementEye(player, target.dimension);
        cabinGroundScan.Refresh(api.World.ElapsedMilliseconds, p => CabinAssemblyAssets.ProbeGround(api, p));
        // Reports Checking until the ground scan is complete. After that, Assess weighs the face,
        // the placement scan, ground clearance, probe availability and reach.
        CabinPlacementIssue issue = !cabinGroundScan.Complete
            ? CabinPlacementIssue.Checking
            : CabinConstructionPlacement.Assess(selection.Face, cabinPlacementScan, cabinGroundScan.Clear, !cabinGroundScan.HasUnavailable,
                LargePlacementPreviewScan.WithinReach(cabinDraftCells, target, eye, player.WorldData.PickingRange));
        bool valid = issue == CabinPlacementIssue.None;
        UpdateDraftArea(cabinDraftMin, cabinDraftMax, valid, Array.Empty<BlockPos>(), true, cabinPlacementScan.Obstacles);
        // Missing-ground markers are shown only while the draft is locked; an unlocked preview
        // passes an empty array.
        DrawCabinGroundMarkers(target, draftSelection != null ? cabinGroundScan.Obstacles : Array.Empty<BlockPos>());
        // The error fires only when the issue changes during a locked draft, so it does not repeat
        // every frame. cabinDraftIssue is forced to None while unlocked, so locking again reports
        // the current issue afresh.
        if (draftSelection != null && issue != cabinDraftIssue)
        {
            string errorKey = CabinConstructionPlacement.IssueKey(issue);
            if (errorKey != null) api.TriggerIngameError(this, "gondola-cabin-placement", Lang.Get(errorKey));
        }
        cabinDraftIssue = draftSelection == null ? CabinPlacementIssue.None : issue;
        DrawStructureOutline(profile.Construction.Code, target, heading * 45, valid ? ColorUtil.ToRgba(255, 32, 255, 32) : ColorUtil.ToRgba(255, 255, 24, 24));
    }

    /// <summary>
    /// The mesh is rebuilt only when a different array reference arrives. Passing the same array
    /// reuses the uploaded mesh, and any new array rebuilds it even if its contents are equal. At
    /// most 100 outlines are built, with buffers sized at 96 vertices and 432 indices each, all
    /// positioned relative to target. Markers are drawn in yellow.
    /// </summary>
    void DrawCabinGroundMarkers(BlockPos target, BlockPos[] missing)
    {
        if (missing != cabinGroundMarkers)
        {
            cabinGroundMarkerMesh?.Dispose();
            cabinGroundMarkerMesh = null;
            cabinGroundMarkers = missing;
            if (missing.Length != 0)
            {
                int count = Math.Min(100, missing.Length);
                MeshData mesh = new MeshData(count * 96, count * 432, false, true, true, true);
                foreach (BlockPos pos in missing.Take(100)) AddBlockOutline(mesh, pos, target.ToVec3d(), -1);
                cabinGroundMarkerMesh = api.Render.UploadMesh(mesh);
            }
        }
        if (cabinGroundMarkerMesh != null) RenderStructureOutlineMesh(cabinGroundMarkerMesh, target, ColorUtil.ToRgba(255, 255, 210, 32));
    }

    /// <summary>
    /// Setting cabinDraftSite to null and emptying the key makes the next cabin preview rebuild its
    /// site and scans from scratch.
    /// </summary>
    void ClearCabinPlacementFeedback()
    {
        cabinGroundMarkerMesh?.Dispose();
        cabinGroundMarkerMesh = null;
        cabinGroundMarkers = Array.Empty<BlockPos>();
        cabinGroundScan = null;
        cabinPlacementScan = null;
        cabinDraftSite = null;
        cabinDraftKey = string.Empty;
        cabinDraftIssue = CabinPlacementIssue.None;
    }

    /// <summary>
    /// Unlike the cabin path, the site comes from ConstructionUtilityPlacement.Resolve, and nothing
    /// is drawn when it returns null. A cell is valid only if its chunk is loaded, its block is air
    /// (id 0) or has Replaceable of at least 6000, it has no block entity, and claims allow the
    /// player to build or break there. On top of that, every cell must be within picking range.
    /// </summary>
    void DrawUtilityConstructionPreview(IClientPlayer player)
    {
        BlockSelection selection = draftSelection ?? player.CurrentBlockSelection;
        if (selection == null || plannerConstructionProfile == null) return;
        ConstructionSiteState site = ConstructionUtilityPlacement.Resolve(player.Entity, plannerConstructionProfile, DraftTarget(selection));
        if (site == null) return;
        BlockPos origin = ConstructionSiteGeometry.Origin(site);
        if (!KeepDraftTarget(origin, site.Heading)) return;
        BlockPos[] cells = ConstructionUtilityPlacement.Layout(site).Select(c => c.Position).ToArray();
        bool valid = cells.All(p =>
            api.World.BlockAccessor.GetChunkAtBlockPos(p) != null
            && (api.World.BlockAccessor.GetBlock(p).Id == 0 || api.World.BlockAccessor.GetBlock(p).Replaceable >= 6000)
            && api.World.BlockAccessor.GetBlockEntity(p) == null
            && api.World.Claims.TryAccess(player, p, EnumBlockAccessFlags.BuildOrBreak));
        // The eye point is the entity position plus its local eye offset, measured against the
        // player's picking range.
        valid &= ConstructionSitePlacement.WithinReach(cells, player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos), player.WorldData.PickingRange);
        Vec3d min = new Vec3d(cells.Min(p => p.X), cells.Min(p => p.Y), cells.Min(p => p.Z));
        Vec3d max = new Vec3d(cells.Max(p => p.X) + 1, cells.Max(p => p.Y) + 1, cells.Max(p => p.Z) + 1);
        UpdateDraftArea(min, max, valid, cells, true, null);
        DrawBox(min, max, valid ? ColorUtil.ToRgba(255, 32, 255, 32) : ColorUtil.ToRgba(255, 255, 24, 24));
    }

    /// <summary>
    /// A reply with RequestId 0 bypasses both id filters. A nonzero id must equal
    /// lastSentPreviewRequest and, while a preview is pinned, must also match it.
    /// </summary>
    void OnCablePreviewReceived(CablePreviewResultMessage message)
    {
        if (message.RequestId != 0 && message.RequestId != lastSentPreviewRequest) return;
        if (pinnedCablePreview.Current != null && message.RequestId != 0 && !pinnedCablePreview.Matches(message)) return;
        // Cleared before the spool check, so a reply that is then dropped for a changed spool
        // still ends the in-flight request.
        previewRequestInFlight = false;
        CableSpoolSelection spool = GondolaUtil.ReadSpoolSelection(api.World.Player.Entity);
        // The player's spool must be set and its node must be the reply's first node; otherwise
        // nothing else changes.
        if (!spool.IsSet || !string.Equals(spool.NodeId, message.FirstNodeId, StringComparison.Ordinal)) return;
        suppressedCablePair = string.Empty;
        cablePreview = message;
        pinnedCablePreview.Accept(message);
        // Any status other than 2 keeps the obstacle preview and sets up a watch; status 2 clears
        // the obstacles.
        if (message.Status != 2)
        {
            var first = routes.FindNode(message.FirstNodeId);
            var second = routes.FindNode(message.SecondNodeId);
            if (first.HasValue && second.HasValue)
            {
                // Built only when both node ids resolve in the route cache. ExpectedRevision is
                // taken from the first node's route.
                obstacleWatch = new CablePreviewRequestMessage
                {
                    FirstRouteId = first.Value.Item1.RouteId,
                    FirstNodeId = message.FirstNodeId,
                    SecondRouteId = second.Value.Item1.RouteId,
                    SecondNodeId = message.SecondNodeId,
                    ExpectedRevision = first.Value.Item1.Revision
                };
                obstacleScanPending = message.HasMoreScanWork;
            }
            // Runs even when either node lookup fails, so obstacles are still shown without a
            // watch being set.
            SetObstaclePreview(message.Obstacles);
            return;
        }
        ClearObstaclePreview();
    }

    /// <summary>
    /// Incrementing the sequence makes any outstanding reply stale; e.g. with request 4 pending,
    /// the sequence moves to 5 and a reply carrying id 4 is dropped. The submitted pair is then
    /// suppressed until a matching preview is accepted or the selection is cleared.
    /// </summary>
    internal void OnCableEndpointSubmitted(string firstNodeId, string secondNodeId)
    {
        pinnedCablePreview.Clear();
        lastSentPreviewRequest = ++previewRequestSequence;
        previewRequestInFlight = false;
        suppressedCablePair = PreviewPairKey(firstNodeId, secondNodeId);
        // Emptied so that the next preview key compared against it differs.
        lastCablePreviewKey = string.Empty;
        ClearCableLinePreview();
    }

    /// <summary>
    /// Drops the large-cable preview, the suppression, the line preview and the obstacle overlay,
    /// but leaves the request sequence untouched.
    /// </summary>
    internal void ClearCableSelectionPreview()
    {
        ClearLargeCablePreview();
        suppressedCablePair = string.Empty;
        lastCablePreviewKey = string.Empty;
        ClearCableLinePreview();
        ClearObstaclePreview();
    }
}
