/*
 * Draws the furniture and workstations inside a large gondola cabin for one cabin entity, in two
 * render stages: opaque meshes in Opaque, then lamp glass, placement outlines and the anvil recipe
 * overlay in AfterOIT. Each frame first syncs caches of uploaded meshes against the cabin's
 * current layout and displayed anvils, forges, bloomeries, firepits and utilities. Each sync
 * returns early while the cabin hands back the same object references, so meshes are rebuilt only
 * when that data changes. Every draw computes its model matrix from the cabin's sway and yaw plus
 * the module's cell, floor height and quarter-turn rotation. Any uncaught exception stops this
 * renderer for the cabin, and Dispose unregisters it and frees every cached mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>
/// Registers itself for both the Opaque and AfterOIT stages in the constructor, so OnRenderFrame
/// runs twice per frame and branches on the stage. Dispose must be called to unregister it and
/// release the GPU meshes it owns.
/// </summary>
internal sealed class LargeCabinWorkplaceRenderer : IRenderer
{
    /// <summary>
    /// Order value reported to the engine's renderer scheduling for both registered stages.
    /// </summary>
    public double RenderOrder => 0.39;
    /// <summary>
    /// Also used as the culling radius in OnRenderFrame. The check compares squared distance
    /// against 96 * 96 = 9216, so a cabin 100 blocks from the camera is skipped.
    /// </summary>
    public int RenderRange => 96;

    private readonly ICoreClientAPI api;
    private readonly EntityLargeGondolaCabin cabin;
    /// <summary>
    /// Utility meshes keyed by module id, rebuilt by UpdateUtilities only when the layout, the
    /// display tree or its revision number changes.
    /// </summary>
    private readonly Dictionary<Guid, LargeUtilityRenderMesh> utilityMeshes = new();
    private IReadOnlyList<LargeHouseModulePlacement> utilityLayout;
    private ITreeAttribute utilityTree;
    /// <summary>
    /// Starts at -1, which is also the value read when the tree has no revision. A missing tree
    /// therefore compares equal on revision and only the reference checks decide.
    /// </summary>
    private long utilityRevision = -1;
    /// <summary>
    /// Flat draw list rebuilt by Rebuild. It pairs each placement with a mesh ref that one of the
    /// caches or the tesselator holds, so clearing it never disposes anything.
    /// </summary>
    private readonly List<(LargeHouseModulePlacement Placement, MultiTextureMeshRef Mesh)> meshes = new();
    /// <summary>
    /// Shared by every container module with the same block id and container type, so identical
    /// chests upload one mesh.
    /// </summary>
    private readonly Dictionary<(int Id, string Type), MultiTextureMeshRef> containerMeshes = new();
    /// <summary>
    /// Extra height added to a module's floor, filled by Rebuild for upper containers, upper mold
    /// racks and bloomery chimneys. It is read by the opaque, utility and chest label draws.
    /// </summary>
    private readonly Dictionary<Guid, float> upperOffsets = new();
    private readonly Dictionary<int, MultiTextureMeshRef> seatMeshes = new();
    private readonly Dictionary<int, MultiTextureMeshRef> bedMeshes = new();
    /// <summary>
    /// Animated bellows meshes keyed by block id. They are created lazily in OnRenderFrame when a
    /// stroke plays and dropped by Rebuild once no bellows of that block remains.
    /// </summary>
    private readonly Dictionary<int, LargeBellowsRenderMesh> bellowsMeshes = new();
    /// <summary>
    /// Block ids whose bellows animation threw once. They are not retried until Rebuild finds no
    /// bellows of that block in the layout.
    /// </summary>
    private readonly HashSet<int> unavailableBellowsAnimations = new();
    /// <summary>
    /// Start time in world milliseconds of the current stroke per bellows module. The entry is
    /// removed once the stroke has played for 1.3333334 seconds.
    /// </summary>
    private readonly Dictionary<Guid, long> bellowsStrokes = new();
    /// <summary>
    /// Keyed by block code, material, lining and glass, so lamps that look the same share one
    /// opaque and one glass mesh.
    /// </summary>
    private readonly Dictionary<(string Code, string Material, string Lining, string Glass), LargeLampRenderMesh> lampMeshes = new();
    /// <summary>
    /// Glass parts of lamps, kept apart from meshes so they are drawn with blending in AfterOIT
    /// after the opaque pass.
    /// </summary>
    private readonly List<(LargeHouseModulePlacement Placement, MultiTextureMeshRef Mesh)> lampGlass = new();
    /// <summary>
    /// Wall slot outline meshes keyed by the held-item kind from Outline. A null value caches an
    /// empty outline so it is not requested again every frame.
    /// </summary>
    private readonly Dictionary<int, MeshRef> wallOutlines = new();
    /// <summary>
    /// Rack display meshes keyed by item code, the tool string and which wall the rack sits on,
    /// since the same rack and tools look different per wall.
    /// </summary>
    private readonly Dictionary<(string Code, string Tools, int Wall), List<MultiTextureMeshRef>> rackMeshes = new();
    /// <summary>
    /// Per table module, the tool string the meshes were built for. A different string triggers a
    /// rebuild.
    /// </summary>
    private readonly Dictionary<Guid, (string Tools, List<MultiTextureMeshRef> Meshes)> tableMeshes = new();
    private readonly Dictionary<Guid, (LargeHouseModulePlacement Placement, LargeChestLabelMesh Mesh)> chestLabels = new();
    /// <summary>
    /// Container ids whose label failed to build or draw. They are skipped until the placement
    /// changes or the label disappears from the layout.
    /// </summary>
    private readonly HashSet<Guid> unavailableChestLabels = new();
    /// <summary>
    /// Scratch matrix overwritten by every draw path. Each caller must set it fully and hand it to
    /// the shader before the next computation replaces it.
    /// </summary>
    private readonly Matrixf matrix = new();
    /// <summary>
    /// Whole-block anchor for RenderLine in OutlineBox. Corner coordinates are written relative to
    /// it.
    /// </summary>
    private readonly BlockPos origin = new(0);
    private readonly Vec3d[] corners = new Vec3d[8];

    /// <summary>
    /// The twelve box edges as pairs of corner indices that differ in exactly one bit, matching the
    /// bit layout used in OutlineBox. For example (0, 1) differs in bit 0, which is the X edge at
    /// Y1, Z1.
    /// </summary>
    private static readonly (int A, int B)[] Edges = new[]
    {
        (0, 1), (0, 2), (0, 4), (1, 3), (1, 5), (2, 3),
        (2, 6), (3, 7), (4, 5), (4, 6), (5, 7), (6, 7)
    };

    private IReadOnlyList<LargeHouseModulePlacement> layout;
    private IReadOnlyList<LargeHouseModulePlacement> wallOutlineLayout;
    private LargeAnvilVisual anvilVisual;
    /// <summary>
    /// Mesh of the workpiece on the anvil in cabin.AnvilVisual. It is null when there is no visual
    /// or the generated mesh had no vertices.
    /// </summary>
    private MultiTextureMeshRef workpiece;
    /// <summary>
    /// Line mesh outlining the anvil's recipe voxels, drawn only while a hammer is held.
    /// </summary>
    private MeshRef recipe;
    /// <summary>
    /// Workpiece meshes for every displayed anvil, keyed by placement id, together with the visual
    /// object they were built from. The reference to that object detects changes.
    /// </summary>
    private readonly Dictionary<Guid, (LargeAnvilVisual Visual, MultiTextureMeshRef Mesh)> publicWorkpieces = new();
    private readonly Dictionary<Guid, LargeForgeRenderMesh> forgeMeshes = new();
    private readonly Dictionary<Guid, LargeBloomeryRenderMesh> bloomeryMeshes = new();
    private readonly Dictionary<Guid, LargeFirepitRenderMesh> firepitMeshes = new();
    private IReadOnlyList<LargeAnvilVisual> publicAnvils;
    private IReadOnlyList<LargeForgeVisual> publicForges;
    private IReadOnlyList<LargeBloomeryVisual> publicBloomeries;
    private IReadOnlyList<LargeFirepitVisual> publicFirepits;
    private readonly Matrixf lineMatrix = new();
    /// <summary>
    /// Scratch glow color reused by every draw that sets a glow, so each sets it just before use.
    /// </summary>
    private readonly Vec4f glow = new();
    private readonly Vec4f lineTint = new(1, 1, 1, 1);
    private readonly Vec3f zero = new();
    private bool disposed;
    /// <summary>
    /// Set once any uncaught exception reaches OnRenderFrame. From then on the renderer draws
    /// nothing for this cabin.
    /// </summary>
    private bool failed;

    internal LargeCabinWorkplaceRenderer(ICoreClientAPI api, EntityLargeGondolaCabin cabin)
    {
        this.api = api;
        this.cabin = cabin;
        // The corner array starts with null entries, so every slot needs an object before
        // OutlineBox can call Set on it.
        for (int i = 0; i < corners.Length; i++) corners[i] = new();
        // The names include the entity id, so each cabin's renderer registers under distinct names
        // in the two stages.
        api.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "gondolacablecar-large-workplaces-" + cabin.EntityId);
        api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "gondolacablecar-large-raster-" + cabin.EntityId);
    }

    /// <summary>
    /// Syncs utilityMeshes with the layout modules whose kind LargeUtilityDisplay accepts, using
    /// per-module values stored in the cabin's largeForgeDisplay watched attribute.
    /// </summary>
    private void UpdateUtilities()
    {
        IReadOnlyList<LargeHouseModulePlacement> layout = cabin.PublicHouseLayout;
        ITreeAttribute display = cabin.WatchedAttributes.GetTreeAttribute("largeForgeDisplay");
        long revision = display?.GetLong("revision", -1) ?? -1;
        // Both checks use references: a new layout list or tree object, or a bumped revision
        // number, forces a full pass.
        if (ReferenceEquals(layout, utilityLayout)
            && ReferenceEquals(display, utilityTree) && revision == utilityRevision) return;
        utilityLayout = layout;
        utilityTree = display;
        utilityRevision = revision;
        HashSet<Guid> usedUtilities = new();
        foreach (LargeHouseModulePlacement module in layout)
        {
            if (!LargeUtilityDisplay.Kind(module.Kind)) continue;
            // Per-module values sit under modules, keyed by the module id formatted with "N",
            // which is 32 hex digits without dashes.
            ITreeAttribute values = display?.GetTreeAttribute("modules")
                ?.GetTreeAttribute(module.Id.ToString("N"));
            // Values whose utility number differs from the module's kind are treated as absent, so
            // the module gets no utility mesh and its old mesh is disposed below.
            if (values == null || values.GetInt("utility", -1) != (int)module.Kind) continue;
            // Recorded before the try, so a module whose mesh build fails keeps no mesh, and the
            // next change of revision builds it again.
            usedUtilities.Add(module.Id);
            try
            {
                if (utilityMeshes.TryGetValue(module.Id, out var existing))
                {
                    // The placement type supports with, so != compares field values. A moved or
                    // rotated module gets a new mesh; an unchanged one only takes the new values.
                    if (existing.Module != module)
                    {
                        existing.Dispose();
                        utilityMeshes.Remove(module.Id);
                    }
                    else
                    {
                        existing.Update(values);
                        continue;
                    }
                }
                utilityMeshes.Add(module.Id, new LargeUtilityRenderMesh(api, module, values));
            }
            catch (Exception error)
            {
                // Drops whatever was left for this id, so a half-updated mesh is never drawn.
                if (utilityMeshes.Remove(module.Id, out var broken)) broken.Dispose();
                api.Logger.Warning("[GondolaCableCar] Utility appearance skipped for {0}: {1}", module.Id, error.Message);
            }
        }
        // Keys are copied first because removing from a dictionary while enumerating its keys
        // throws.
        foreach (Guid id in new List<Guid>(utilityMeshes.Keys))
        {
            if (!usedUtilities.Contains(id))
            {
                utilityMeshes[id].Dispose();
                utilityMeshes.Remove(id);
            }
        }
    }

    /// <summary>
    /// Draws each utility's content meshes and its top mesh. The top spins about the block center
    /// by the utility's angle, which advances every frame.
    /// </summary>
    private void RenderUtilities(float dx, float dy, float dz)
    {
        foreach (LargeUtilityRenderMesh utility in utilityMeshes.Values)
        {
            utility.AdvanceAngle(cabin.ClientGrindingQuern(utility.Module.Id));
            LargeHouseModulePlacement module = utility.Module;
            float floor = (float)LargeHouseWallFixtures.Floor(module.Cell);
            // The local function reads floor when it is called. The offset added after it is
            // declared still applies, because the closure captures the variable and not its value.
            void Draw(MultiTextureMeshRef mesh, bool top, int slot)
            {
                IStandardShaderProgram program = api.Render.PreparedStandardShader((int)cabin.Pos.X, (int)cabin.Pos.InternalY, (int)cabin.Pos.Z);
                program.AlphaTest = 0.05f;
                program.NormalShaded = 1;
                program.RgbaTint = ColorUtil.WhiteArgbVec;
                // Slot -1 marks the top mesh, which always uses 20. A content slot reads its
                // temperature key and falls back to 20 when absent.
                int temperature = slot < 0 ? 20 : utility.Values.GetInt("temperature" + slot, 20);
                program.OverlayOpacity = 0;
                program.TempGlowMode = 0;
                // Integer glow from temperature: 900 gives (900 - 500) / 4 = 100, 20 gives a
                // negative value clamped to 0, and 1600 gives 275 clamped to 255.
                program.ExtraGlow = GameMath.Clamp((temperature - 500) / 4, 0, 255);
                float[] incandescence = ColorUtil.GetIncandescenceColorAsColor4f(temperature);
                glow.Set(incandescence[0], incandescence[1], incandescence[2], 1f);
                program.RgbaGlowIn = glow;
                ModelMatrix(matrix, dx, dy, dz, cabin.Pos.Yaw, module, floor, cabin);
                // Translating by half a block, rotating, then translating back turns the top about
                // the cell center rather than its corner.
                if (top) matrix.Translate(0.5f, 0, 0.5f).RotateY(utility.Angle).Translate(-0.5f, 0, -0.5f);
                program.ModelMatrix = matrix.Values;
                program.ViewMatrix = api.Render.CameraMatrixOriginf;
                program.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
                // Stop runs in finally so the shader is not left in use if the draw throws.
                try { api.Render.RenderMultiTextureMesh(mesh, "tex", 0); }
                finally { program.Stop(); }
            }
            float offset;
            if (upperOffsets.TryGetValue(module.Id, out offset)) floor += offset;
            // Contents and ContentSlots are read with the same index, so each content mesh is
            // drawn with the temperature of its own slot.
            for (int i = 0; i < utility.Contents.Count; i++) Draw(utility.Contents[i], false, utility.ContentSlots[i]);
            if (utility.Top != null) Draw(utility.Top, true, -1);
        }
    }

    /// <summary>
    /// Starts or restarts a bellows stroke animation for one module. Only the start time is stored;
    /// OnRenderFrame computes the frame from it.
    /// </summary>
    internal void StartBellows(Guid module)
    {
        bellowsStrokes[module] = api.World.ElapsedMilliseconds;
    }

    // Build once when module identity, type, or placement changes, then render the
    // unchanged mesh refs without a per-frame mesh creation pass.
    private void Rebuild()
    {
        // Stored so OnRenderFrame can tell by reference whether the layout changed since the last
        // rebuild.
        layout = cabin.PublicHouseLayout;
        meshes.Clear();
        lampGlass.Clear();
        upperOffsets.Clear();
        // Each used set collects the cache keys the new layout needs. After the pass, cache
        // entries missing from their set are disposed.
        HashSet<(int, string)> usedContainers = new();
        HashSet<(string, string, string, string)> usedLamps = new();
        HashSet<(string, string, int)> usedRacks = new();
        HashSet<Guid> usedTables = new();
        HashSet<Guid> usedLabels = new();
        foreach (LargeHouseModulePlacement module in layout)
        {
            // Labels are built for containers with label text, independently of the container mesh
            // further down, which is why there is no continue here.
            if (module.Kind == LargeHouseModuleKind.Container && !string.IsNullOrEmpty(module.LabelText))
            {
                usedLabels.Add(module.Id);
                if (chestLabels.TryGetValue(module.Id, out var existing) && existing.Placement != module)
                {
                    existing.Mesh.Dispose();
                    chestLabels.Remove(module.Id);
                    // A changed placement gets a fresh attempt even if the old label had failed.
                    unavailableChestLabels.Remove(module.Id);
                }
                if (!chestLabels.ContainsKey(module.Id) && !unavailableChestLabels.Contains(module.Id))
                {
                    try { chestLabels.Add(module.Id, (module, new LargeChestLabelMesh(api, module))); }
                    catch (Exception error)
                    {
                        unavailableChestLabels.Add(module.Id);
                        api.Logger.Warning("[GondolaCableCar] Mobile chest label unavailable: {0}", error);
                    }
                }
            }
            // Tables also fall through to the later branches, so after their tool meshes they
            // normally add the table block's own mesh as well.
            if (module.Kind == LargeHouseModuleKind.Table && module.RackTools != null)
            {
                usedTables.Add(module.Id);
                if (!tableMeshes.TryGetValue(module.Id, out var existing) || existing.Tools != module.RackTools)
                {
                    // When TryGetValue fails, existing is the default tuple with null Meshes,
                    // hence the null check before disposing.
                    if (existing.Meshes != null) foreach (MultiTextureMeshRef displayed in existing.Meshes) displayed.Dispose();
                    List<MultiTextureMeshRef> mounted = new();
                    // Stored before the build loop fills the list, so the dictionary and existing
                    // refer to the same list.
                    tableMeshes[module.Id] = (module.RackTools, mounted);
                    foreach (MeshData displayMesh in LargeTableRenderMesh.Build(api, module))
                        mounted.Add(api.Render.UploadMultiTextureMesh(displayMesh));
                    existing = (module.RackTools, mounted);
                }
                foreach (MultiTextureMeshRef displayed in existing.Meshes) meshes.Add((module, displayed));
            }
            if (module.Kind == LargeHouseModuleKind.ToolRack && module.ItemCode != null && module.RackTools != null)
            {
                (string Code, string Tools, int Wall) key = (module.ItemCode, module.RackTools,
                    module.Cell == LargeHouseWallFixtures.RackCell ? 1
                    : module.Cell == LargeHouseWallFixtures.InteriorRackCell ? 2 : 0);
                usedRacks.Add(key);
                if (!rackMeshes.TryGetValue(key, out var mounted))
                {
                    mounted = new();
                    rackMeshes.Add(key, mounted);
                    foreach (MeshData displayMesh in LargeToolRackRenderMesh.Build(api, module))
                        mounted.Add(api.Render.UploadMultiTextureMesh(displayMesh));
                }
                foreach (MultiTextureMeshRef displayed in mounted) meshes.Add((module, displayed));
                // Racks stop here, so they never also receive a default block mesh.
                continue;
            }
            // Lamps whose display stack resolves to null fall through to the generic block path
            // below.
            if (module.Kind == LargeHouseModuleKind.Lamp && LargeLampFurniture.DisplayStack(api, module) != null)
            {
                var key = (module.BlockCode, module.Material, module.Lining, module.Glass);
                usedLamps.Add(key);
                if (!lampMeshes.TryGetValue(key, out var lamp))
                {
                    lamp = new LargeLampRenderMesh(api, module);
                    lampMeshes.Add(key, lamp);
                }
                if (lamp.Opaque != null) meshes.Add((module, lamp.Opaque));
                if (lamp.Glass != null) lampGlass.Add((module, lamp.Glass));
                continue;
            }
            // Upper seats skip this branch. A seat that fails to resolve falls through to the
            // later branches.
            if (module.Kind == LargeHouseModuleKind.Seat && !module.Upper)
            {
                CollectibleObject seat = LargeSeatFurniture.Resolve(api, module.ItemCode);
                if (seat != null)
                {
                    if (seat is Block seatBlock)
                    {
                        // The tesselator's default block mesh is not stored in seatMeshes, so the
                        // cleanup passes below never dispose it.
                        MultiTextureMeshRef seatMesh = api.TesselatorManager.GetDefaultBlockMeshRef(seatBlock);
                        if (seatMesh != null) meshes.Add((module, seatMesh));
                        continue;
                    }
                    if (!seatMeshes.TryGetValue(seat.Id, out MultiTextureMeshRef mesh))
                    {
                        var shape = Shape.TryGet(api, LargeSeatFurniture.ShapeCode((Item)seat));
                        // An item seat without a resolvable shape is skipped entirely rather than
                        // falling through.
                        if (shape == null) continue;
                        MeshData displayMesh = LargeSeatRenderMesh.Build(api, (Item)seat, shape);
                        mesh = api.Render.UploadMultiTextureMesh(displayMesh);
                        seatMeshes.Add(seat.Id, mesh);
                    }
                    meshes.Add((module, mesh));
                    continue;
                }
            }
            if (module.Kind == LargeHouseModuleKind.Container)
            {
                Block container = LargeContainerFurniture.Resolve(api, module.BlockCode, module.ContainerType);
                if (container != null)
                {
                    var key = (container.Id, module.ContainerType);
                    usedContainers.Add(key);
                    if (!containerMeshes.TryGetValue(key, out var mesh))
                    {
                        mesh = api.Render.UploadMultiTextureMesh(LargeContainerFurniture.Mesh(api, container, module.ContainerType));
                        containerMeshes.Add(key, mesh);
                    }
                    meshes.Add((module, mesh));
                    // An upper container sits on whatever is below it, so it is raised by the
                    // support height found for its cell and level.
                    if (module.Upper) upperOffsets[module.Id] = (float)LargeContainerFurniture.SupportHeight(layout, api, module.Cell, module.Level);
                    continue;
                }
            }
            // From here on only modules with a block code are drawn. Among upper modules, only
            // mold racks and bloomery chimneys continue.
            if (module.BlockCode == null || (module.Upper && module.Kind != LargeHouseModuleKind.MoldRack
                && module.Kind != LargeHouseModuleKind.BloomeryChimney)) continue;
            if (module.Kind == LargeHouseModuleKind.MoldRack && module.Upper)
                upperOffsets[module.Id] = (float)LargeContainerFurniture.SupportHeight(layout, api, module.Cell, module.Level);
            // Chimneys are always drawn one block above their cell's floor.
            if (module.Kind == LargeHouseModuleKind.BloomeryChimney) upperOffsets[module.Id] = 1;
            Block block = api.World.GetBlock(new AssetLocation(module.BlockCode));
            // A code that resolves to nothing or to block id 0 adds no mesh.
            if (block == null || block.Id == 0) continue;
            if (module.Kind == LargeHouseModuleKind.Bed && LargeBedFurniture.TryParts(api, block, out BlockBed foot, out BlockBed head))
            {
                // Foot and head are separate block variants, and each gets one shared uploaded
                // mesh per block id.
                foreach (BlockBed part in new[] { foot, head })
                {
                    if (!bedMeshes.ContainsKey(part.Id))
                        bedMeshes.Add(part.Id, api.Render.UploadMultiTextureMesh(LargeBedFurniture.Mesh(api, part)));
                }
                meshes.Add((module, bedMeshes[foot.Id]));
                (LargeHouseModulePlacement Placement, MultiTextureMeshRef Mesh) headPlacement = (module, bedMeshes[head.Id]);
                // The head mesh uses a copy of the placement whose Cell comes from
                // LargeBedFurniture.FeetCell for this cell and rotation, so both halves are drawn
                // in different cells.
                headPlacement.Placement = headPlacement.Placement with { Cell = LargeBedFurniture.FeetCell(module.Cell, module.Rotation) };
                meshes.Add(headPlacement);
                continue;
            }
            MultiTextureMeshRef mesh2 = api.TesselatorManager.GetDefaultBlockMeshRef(block);
            if (mesh2 != null) meshes.Add((module, mesh2));
        }
        // Seat meshes are keyed by block or item id, not module id, so usage is recounted over the
        // whole layout before any are disposed.
        HashSet<int> usedSeats = new();
        foreach (LargeHouseModulePlacement module in layout)
            if (module.Kind == LargeHouseModuleKind.Seat && LargeSeatFurniture.Resolve(api, module.ItemCode) is { } seat) usedSeats.Add(seat.Id);
        foreach (int id in new List<int>(seatMeshes.Keys))
            if (!usedSeats.Contains(id)) { seatMeshes[id].Dispose(); seatMeshes.Remove(id); }
        // Bed parts are recounted the same way, resolving each bed's block again to find both part
        // ids.
        HashSet<int> usedBeds = new();
        foreach (LargeHouseModulePlacement module in layout)
            if (module.Kind == LargeHouseModuleKind.Bed && module.BlockCode != null
                && LargeBedFurniture.TryParts(api, api.World.GetBlock(new AssetLocation(module.BlockCode)), out BlockBed foot, out BlockBed head))
            { usedBeds.Add(foot.Id); usedBeds.Add(head.Id); }
        foreach (int id in new List<int>(bedMeshes.Keys))
            if (!usedBeds.Contains(id)) { bedMeshes[id].Dispose(); bedMeshes.Remove(id); }
        foreach (var key in new List<(int, string)>(containerMeshes.Keys))
            if (!usedContainers.Contains(key)) { containerMeshes[key].Dispose(); containerMeshes.Remove(key); }
        foreach (var key in new List<(string, string, string, string)>(lampMeshes.Keys))
            if (!usedLamps.Contains(key)) { lampMeshes[key].Dispose(); lampMeshes.Remove(key); }
        foreach (var key in new List<(string, string, int)>(rackMeshes.Keys))
            if (!usedRacks.Contains(key)) { foreach (MultiTextureMeshRef displayed in rackMeshes[key]) displayed.Dispose(); rackMeshes.Remove(key); }
        foreach (Guid id in new List<Guid>(tableMeshes.Keys))
            if (!usedTables.Contains(id)) { foreach (MultiTextureMeshRef displayed in tableMeshes[id].Meshes) displayed.Dispose(); tableMeshes.Remove(id); }
        foreach (Guid id in new List<Guid>(chestLabels.Keys))
            if (!usedLabels.Contains(id)) { chestLabels[id].Mesh.Dispose(); chestLabels.Remove(id); }
        // Drops failure marks for labels no longer in the layout, so a label that returns gets a
        // fresh attempt.
        unavailableChestLabels.RemoveWhere(id => !usedLabels.Contains(id));
        // Bellows meshes are created during rendering, but the cleanup happens here, keyed by the
        // block id each bellows module resolves to.
        HashSet<int> usedBellows = new();
        foreach (LargeHouseModulePlacement module in layout)
            if (module.Kind == LargeHouseModuleKind.Bellows && module.BlockCode != null
                && api.World.GetBlock(new AssetLocation(module.BlockCode)) is Block block)
                usedBellows.Add(block.Id);
        foreach (int id in new List<int>(bellowsMeshes.Keys))
            if (!usedBellows.Contains(id)) { bellowsMeshes[id].Dispose(); bellowsMeshes.Remove(id); }
        unavailableBellowsAnimations.RemoveWhere(id => !usedBellows.Contains(id));
        HashSet<Guid> usedStrokes = new();
        foreach (LargeHouseModulePlacement module in layout)
            if (module.Kind == LargeHouseModuleKind.Bellows) usedStrokes.Add(module.Id);
        // Strokes of bellows modules that left the layout are forgotten.
        foreach (Guid id in new List<Guid>(bellowsStrokes.Keys))
            if (!usedStrokes.Contains(id)) bellowsStrokes.Remove(id);
    }

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        // Disposed or failed renderers and a missing player entity draw nothing.
        if (disposed || failed || api.World.Player?.Entity is not EntityPlayer player) return;
        double dx = cabin.Pos.X - player.CameraPos.X;
        double dy = cabin.Pos.InternalY - player.CameraPos.Y;
        double dz = cabin.Pos.Z - player.CameraPos.Z;
        if (dx * dx + dy * dy + dz * dz > RenderRange * RenderRange) return;
        try
        {
            // The sync calls run in both stages, but each returns early while the cabin's
            // references are unchanged, so the second call in a frame costs little.
            UpdateAnvil();
            UpdatePublicAnvils();
            UpdatePublicForges();
            UpdateBloomeries();
            UpdateFirepits();
            UpdateUtilities();
            if (stage == EnumRenderStage.AfterOIT)
            {
                // AfterOIT draws only the lamp glass, the placement outlines and the anvil recipe
                // overlay, then returns before the opaque work.
                RenderLampGlass((float)dx, (float)dy, (float)dz);
                Outline();
                RenderRecipe((float)dx, (float)dy, (float)dz);
                return;
            }
            if (stage != EnumRenderStage.Opaque) return;
            // Runs once per frame because only the Opaque stage reaches this line.
            cabin.MoveLampLights();
            IReadOnlyList<LargeHouseModulePlacement> currentLayout = cabin.PublicHouseLayout;
            // Rebuild runs only when the cabin returns a different layout list object; an
            // unchanged list reuses the existing draw list.
            if (!ReferenceEquals(layout, currentLayout)) Rebuild();
            foreach (var item in meshes)
            {
                LargeHouseModulePlacement module = item.Placement;
                double floor = LargeHouseWallFixtures.Floor(module.Cell);
                // Upper offsets apply to the non-lamp matrices below. Hanging lamps take their
                // placement from the lantern motion instead.
                if (upperOffsets.TryGetValue(module.Id, out float offset)) floor += offset;
                IStandardShaderProgram program = api.Render.PreparedStandardShader((int)cabin.Pos.X, (int)cabin.Pos.InternalY, (int)cabin.Pos.Z);
                program.AlphaTest = 0.05f; program.NormalShaded = 1; program.RgbaTint = ColorUtil.WhiteArgbVec;
                program.FogMinIn = api.Render.FogMin; program.FogDensityIn = api.Render.FogDensity; program.RgbaFogIn = api.Render.FogColor;
                // Hanging lamps use the swinging lantern matrix, other lamps the lamp furniture
                // matrix, and everything else the shared ModelMatrix.
                program.ModelMatrix = module.Kind == LargeHouseModuleKind.Lamp && LargeHouseLightMounts.Hanging(module.Cell)
                    ? LargeHangingLanternMotion.Matrix(matrix, (float)dx, (float)dy, (float)dz, cabin.Pos.Yaw, module, LargeHangingLanternMotion.For(cabin, module.Cell), cabin)
                    : module.Kind == LargeHouseModuleKind.Lamp
                        ? LargeLampFurniture.Matrix(matrix, (float)dx, (float)dy, (float)dz, cabin.Pos.Yaw, module, (float)floor, cabin)
                        : ModelMatrix(matrix, (float)dx, (float)dy, (float)dz, cabin.Pos.Yaw, module, (float)floor, cabin);
                program.ViewMatrix = api.Render.CameraMatrixOriginf;
                program.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
                api.Render.GLEnableDepthTest();
                api.Render.GlEnableCullFace();
                // A firepit with a built base mesh draws that instead of its layout mesh. A
                // utility base, checked next, overrides both.
                MultiTextureMeshRef displayedMesh = module.Kind == LargeHouseModuleKind.Firepit
                    && firepitMeshes.TryGetValue(module.Id, out LargeFirepitRenderMesh firepit)
                    ? firepit.Base ?? item.Mesh : item.Mesh;
                if (utilityMeshes.TryGetValue(module.Id, out LargeUtilityRenderMesh utility))
                    displayedMesh = utility.Base ?? displayedMesh;
                // An active stroke swaps the bellows mesh for one animation frame. A finished
                // stroke is removed, and the normal mesh shows again.
                if (module.Kind == LargeHouseModuleKind.Bellows && bellowsStrokes.TryGetValue(module.Id, out long strokedAt))
                {
                    float seconds = (api.World.ElapsedMilliseconds - strokedAt) / 1000f;
                    if (seconds >= 1.3333334f) bellowsStrokes.Remove(module.Id);
                    else if (module.BlockCode != null && api.World.GetBlock(new AssetLocation(module.BlockCode)) is Block bellowsBlock
                        && !unavailableBellowsAnimations.Contains(bellowsBlock.Id))
                    {
                        try
                        {
                            if (!bellowsMeshes.TryGetValue(bellowsBlock.Id, out LargeBellowsRenderMesh animation))
                            {
                                animation = new LargeBellowsRenderMesh(api, bellowsBlock);
                                bellowsMeshes.Add(bellowsBlock.Id, animation);
                            }
                            // Maps the elapsed stroke time onto frames 0 to 38. For example,
                            // 0.6667 seconds gives 0.6667 / 1.3333 * 39 = 19.5, truncated to frame
                            // 19.
                            displayedMesh = animation.Frame((int)(Math.Max(0f, seconds) / 1.3333334f * 39f));
                        }
                        catch (Exception error)
                        {
                            unavailableBellowsAnimations.Add(bellowsBlock.Id);
                            if (bellowsMeshes.Remove(bellowsBlock.Id, out LargeBellowsRenderMesh broken)) broken.Dispose();
                            api.Logger.Error("[GondolaCableCar] Mobile bellows animation unavailable for {0}: {1}",
                                bellowsBlock.Code, error);
                        }
                    }
                }
                try { api.Render.RenderMultiTextureMesh(displayedMesh, "tex", 0); }
                finally { program.Stop(); }
            }
            // Skips the displayed anvil whose placement matches the private anvil visual, since
            // that one is drawn just below from its own mesh.
            foreach (var public_ in publicWorkpieces.Values)
            {
                Guid id = public_.Visual.Placement.Id;
                LargeAnvilVisual visual = anvilVisual;
                if (id != visual?.Placement.Id && public_.Mesh != null)
                    RenderWorkpiece((float)dx, (float)dy, (float)dz, public_.Mesh, public_.Visual);
            }
            if (workpiece != null && anvilVisual != null)
                RenderWorkpiece((float)dx, (float)dy, (float)dz, workpiece, anvilVisual);
            foreach (LargeForgeRenderMesh meshes in forgeMeshes.Values)
                RenderForge((float)dx, (float)dy, (float)dz, meshes);
            foreach (LargeBloomeryRenderMesh bloomery in bloomeryMeshes.Values)
                RenderBloomery((float)dx, (float)dy, (float)dz, bloomery);
            foreach (LargeFirepitRenderMesh fire in firepitMeshes.Values)
                RenderFirepit((float)dx, (float)dy, (float)dz, fire);
            RenderUtilities((float)dx, (float)dy, (float)dz);
            // Each label draws in its own try, so one failing label is marked unavailable without
            // stopping the renderer.
            foreach (var label in chestLabels.Values)
            {
                if (unavailableChestLabels.Contains(label.Placement.Id)) continue;
                float floor = (float)LargeHouseWallFixtures.Floor(label.Placement.Cell);
                if (upperOffsets.TryGetValue(label.Placement.Id, out float offset)) floor += offset;
                try { label.Mesh.Draw(matrix, cabin, (float)dx, (float)dy, (float)dz, label.Placement, floor); }
                catch (Exception error)
                {
                    unavailableChestLabels.Add(label.Placement.Id);
                    api.Logger.Warning("[GondolaCableCar] Mobile chest text unavailable: {0}", error);
                }
            }
        }
        catch (Exception error)
        {
            failed = true;
            api.Logger.Error("[GondolaCableCar] Huge workplace renderer stopped for cabin {0}: {1}", cabin.EntityId, error);
        }
    }

    /// <summary>
    /// Builds a module's model matrix: sway and yaw from the cabin, a move to the cell's X and Z at
    /// the given floor height, a turn of Rotation quarter turns, then a half-block shift. The
    /// model's center therefore lands on the cell position; for example, Rotation 1 turns by -π/2.
    /// </summary>
    internal static float[] ModelMatrix(Matrixf matrix, float dx, float dy, float dz,
        float yaw, LargeHouseModulePlacement module, float floor,
        EntityLargeGondolaCabin cabin = null)
    {
        return LargeCabinSway.Start(matrix, cabin, dx, dy, dz, yaw)
            .Translate(LargeHouseLayout.X(module.Cell), floor, LargeHouseWallFixtures.Z(module.Cell))
            .RotateY(-module.Rotation * (MathF.PI / 2)).Translate(-0.5f, 0, -0.5f).Values;
    }

    /// <summary>
    /// Regenerates the private anvil's workpiece and recipe meshes whenever the cabin hands back a
    /// different visual object, disposing the old ones first.
    /// </summary>
    private void UpdateAnvil()
    {
        LargeAnvilVisual visual = cabin.AnvilVisual;
        if (ReferenceEquals(visual, anvilVisual)) return;
        workpiece?.Dispose();
        workpiece = null;
        recipe?.Dispose();
        recipe = null;
        anvilVisual = visual;
        // A null visual leaves both meshes null, so nothing is drawn for the private anvil.
        if (visual == null) return;
        MeshData displayed = ItemWorkItem.GenMesh(api, visual.Stack, visual.Voxels);
        // A null or empty generated mesh leaves workpiece null, which the render loop checks.
        if (displayed != null && displayed.VerticesCount > 0) workpiece = api.Render.UploadMultiTextureMesh(displayed);
        MeshData outline = LargeAnvilRenderMeshes.Outline(visual, api.ColorPreset.GetColor("anvilColorGreen"), api.ColorPreset.GetColor("anvilColorRed"));
        // The outline uses the color preset's anvil green and red entries, and an empty outline
        // leaves recipe null.
        if (outline.VerticesCount > 0) recipe = api.Render.UploadMesh(outline);
    }

    /// <summary>
    /// Keeps one workpiece mesh per displayed anvil, rebuilt when that anvil's visual object
    /// changes, and disposes meshes of anvils that left the list.
    /// </summary>
    private void UpdatePublicAnvils()
    {
        IReadOnlyList<LargeAnvilVisual> displayed = cabin.DisplayedAnvils;
        if (ReferenceEquals(displayed, publicAnvils)) return;
        publicAnvils = displayed;
        HashSet<Guid> used = new();
        foreach (LargeAnvilVisual visual in displayed)
        {
            Guid id = visual.Placement.Id;
            used.Add(id);
            if (!publicWorkpieces.TryGetValue(id, out var existing) || !ReferenceEquals(existing.Visual, visual))
            {
                // When the id is new, existing is the default tuple and its null Mesh makes this a
                // no-op.
                existing.Mesh?.Dispose();
                MeshData meshData = ItemWorkItem.GenMesh(api, visual.Stack, visual.Voxels);
                publicWorkpieces[id] = (visual, meshData != null && meshData.VerticesCount > 0
                    ? api.Render.UploadMultiTextureMesh(meshData) : null);
            }
        }
        foreach (Guid id in new List<Guid>(publicWorkpieces.Keys))
            if (!used.Contains(id)) { publicWorkpieces[id].Mesh?.Dispose(); publicWorkpieces.Remove(id); }
    }

    private void RenderWorkpiece(float dx, float dy, float dz, MultiTextureMeshRef mesh, LargeAnvilVisual visual)
    {
        RenderHotMetal(dx, dy, dz, mesh, visual.Placement, visual.Stack, 0);
    }

    /// <summary>
    /// Keeps one forge mesh set per displayed forge. Only the first appearance creates one; later
    /// changes go through Update.
    /// </summary>
    private void UpdatePublicForges()
    {
        IReadOnlyList<LargeForgeVisual> displayed = cabin.DisplayedForges;
        if (ReferenceEquals(displayed, publicForges)) return;
        publicForges = displayed;
        HashSet<Guid> used = new();
        foreach (LargeForgeVisual visual in displayed)
        {
            Guid id = visual.Placement.Id;
            used.Add(id);
            if (forgeMeshes.TryGetValue(id, out LargeForgeRenderMesh meshes))
            {
                if (!ReferenceEquals(meshes.Visual, visual)) meshes.Update(visual);
            }
            else if (api.World.GetBlock(new AssetLocation("game:forge")) is BlockForge forge)
            {
                LargeForgeRenderMesh item = new(api, forge, visual);
                forgeMeshes.Add(id, item);
            }
        }
        foreach (Guid id in new List<Guid>(forgeMeshes.Keys))
            if (!used.Contains(id)) { forgeMeshes[id].Dispose(); forgeMeshes.Remove(id); }
    }

    private void UpdateFirepits()
    {
        IReadOnlyList<LargeFirepitVisual> displayed = cabin.DisplayedFirepits;
        if (ReferenceEquals(displayed, publicFirepits)) return;
        publicFirepits = displayed;
        HashSet<Guid> used = new();
        foreach (LargeFirepitVisual visual in displayed)
        {
            Guid id = visual.Placement.Id;
            used.Add(id);
            if (firepitMeshes.TryGetValue(id, out LargeFirepitRenderMesh mesh))
            {
                if (!ReferenceEquals(mesh.Visual, visual)) mesh.Update(visual);
            }
            else firepitMeshes.Add(id, new LargeFirepitRenderMesh(api, visual));
        }
        foreach (Guid id in new List<Guid>(firepitMeshes.Keys))
            if (!used.Contains(id)) { firepitMeshes[id].Dispose(); firepitMeshes.Remove(id); }
    }

    private void UpdateBloomeries()
    {
        IReadOnlyList<LargeBloomeryVisual> displayed = cabin.DisplayedBloomeries;
        if (ReferenceEquals(displayed, publicBloomeries)) return;
        publicBloomeries = displayed;
        HashSet<Guid> used = new();
        foreach (LargeBloomeryVisual visual in displayed)
        {
            Guid id = visual.Placement.Id;
            used.Add(id);
            // Unlike the other syncs, bloomeries are updated on every list change, without
            // comparing the visual reference.
            if (bloomeryMeshes.TryGetValue(id, out LargeBloomeryRenderMesh mesh)) mesh.Update(visual);
            else bloomeryMeshes.Add(id, new LargeBloomeryRenderMesh(api, visual));
        }
        foreach (Guid id in new List<Guid>(bloomeryMeshes.Keys))
            if (!used.Contains(id)) { bloomeryMeshes[id].Dispose(); bloomeryMeshes.Remove(id); }
    }

    /// <summary>
    /// Draws a bloomery's contents mesh with its own bound texture, glowing according to the
    /// visual's Glow value.
    /// </summary>
    private void RenderBloomery(float dx, float dy, float dz, LargeBloomeryRenderMesh contents)
    {
        MeshRef mesh = contents.Mesh;
        if (mesh == null) return;
        LargeBloomeryVisual visual = contents.Visual;
        int bits = visual.Glow;
        // Glow raises red and green faster than blue. For example, Glow 128 sets the tint to 2, 2
        // and 1.25.
        glow.Set(1 + bits / 128f, 1 + bits / 128f, 1 + bits / 512f, 1);
        IStandardShaderProgram program = api.Render.PreparedStandardShader((int)cabin.Pos.X, (int)cabin.Pos.InternalY, (int)cabin.Pos.Z, glow);
        program.ExtraGlow = bits;
        program.AlphaTest = 0.05f; program.OverlayOpacity = 0; program.TempGlowMode = 0;
        ModelMatrix(matrix, dx, dy, dz, cabin.Pos.Yaw, visual.Placement, (float)LargeHouseWallFixtures.Floor(visual.Placement.Cell), cabin);
        // Centers the contents and lifts them by Fill / 32 blocks, so a Fill of 16 sits half a
        // block up.
        matrix.Translate(0.5f, visual.Fill / 32f, 0.5f);
        program.ModelMatrix = matrix.Values;
        program.ViewMatrix = api.Render.CameraMatrixOriginf;
        program.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
        api.Render.BindTexture2d(contents.Texture);
        try { api.Render.RenderMesh(mesh); }
        finally { program.Stop(); }
    }

    /// <summary>
    /// Draws a firepit's contents, lit by the stack's temperature, and then its lid if there is
    /// one.
    /// </summary>
    private void RenderFirepit(float dx, float dy, float dz, LargeFirepitRenderMesh fire)
    {
        LargeFirepitVisual visual = fire.Visual;
        // Without contents or a stack, nothing is drawn, including the lid.
        if (fire.Content == null || visual.Stack is not ItemStack stack) return;
        float floor = (float)LargeHouseWallFixtures.Floor(visual.Placement.Cell);
        int temperature = (int)stack.Collectible.GetTemperature(api.World, stack);
        IStandardShaderProgram program = api.Render.PreparedStandardShader((int)cabin.Pos.X, (int)cabin.Pos.InternalY, (int)cabin.Pos.Z);
        program.AlphaTest = 0.05f; program.NormalShaded = 1; program.RgbaTint = ColorUtil.WhiteArgbVec;
        program.OverlayOpacity = 0; program.TempGlowMode = 0;
        program.ExtraGlow = GameMath.Clamp((temperature - 500) / 4, 0, 255);
        float[] incandescence = ColorUtil.GetIncandescenceColorAsColor4f(temperature);
        glow.Set(incandescence[0], incandescence[1], incandescence[2], 1);
        program.RgbaGlowIn = glow;
        ModelMatrix(matrix, dx, dy, dz, cabin.Pos.Yaw, visual.Placement, floor, cabin);
        // Contents over a pot sit 0.0625 block higher, with a slight X and Z nudge.
        if (fire.Pot) matrix.Translate(0.001f, 0.0625f, -0.001f);
        program.ModelMatrix = matrix.Values;
        program.ViewMatrix = api.Render.CameraMatrixOriginf;
        program.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
        api.Render.GlDisableCullFace();
        try
        {
            api.Render.RenderMultiTextureMesh(fire.Content, "tex", 0);
            if (fire.Lid is { } lid)
            {
                // The matrix was moved for the contents, so it is rebuilt from the placement
                // before the lid matrix is applied.
                ModelMatrix(matrix, dx, dy, dz, cabin.Pos.Yaw, visual.Placement, floor, cabin);
                LargeFirepitRenderMesh.LidMatrix(matrix, api.World.ElapsedMilliseconds, temperature);
                program.ModelMatrix = matrix.Values;
                api.Render.RenderMultiTextureMesh(lid, "tex", 0);
            }
        }
        finally { program.Stop(); api.Render.GlEnableCullFace(); }
    }

    /// <summary>
    /// Draws a forge's hot metal, raised by the fuel-dependent metal height, and then its coal bed,
    /// lifted by the coal height.
    /// </summary>
    private void RenderForge(float dx, float dy, float dz, LargeForgeRenderMesh forge)
    {
        LargeForgeVisual visual = forge.Visual;
        if (forge.Metal is { } metal && visual.Stack is { } stack)
            RenderHotMetal(dx, dy, dz, metal, visual.Placement, stack, LargeForgeRenderMesh.MetalHeight(visual.Fuel));
        if (forge.Coals is not { } coals) return;
        IStandardShaderProgram program = api.Render.PreparedStandardShader((int)cabin.Pos.X, (int)cabin.Pos.InternalY, (int)cabin.Pos.Z);
        program.AlphaTest = 0.05f; program.NormalShaded = 0; program.RgbaTint = ColorUtil.WhiteArgbVec;
        program.OverlayOpacity = 0; program.ExtraGlow = 0; program.TempGlowMode = 1; program.RgbaLightIn = ColorUtil.WhiteArgbVec;
        // Burning coals glow with the incandescence color for 1100 degrees; unlit coals get a zero
        // glow.
        if (visual.Burning && ColorUtil.GetIncandescenceColorAsColor4f(1100) is float[] rgb) glow.Set(rgb[0], rgb[1], rgb[2], 1);
        else glow.Set(0, 0, 0, 0);
        program.RgbaGlowIn = glow;
        float floor = (float)LargeHouseWallFixtures.Floor(visual.Placement.Cell);
        ModelMatrix(matrix, dx, dy, dz, cabin.Pos.Yaw, visual.Placement, floor, cabin);
        matrix.Translate(0, LargeForgeRenderMesh.CoalHeight(visual.Fuel), 0);
        program.ModelMatrix = matrix.Values;
        program.ViewMatrix = api.Render.CameraMatrixOriginf;
        program.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
        api.Render.GlDisableCullFace();
        try { api.Render.RenderMultiTextureMesh(coals, "tex", 0); }
        finally { program.Stop(); api.Render.GlEnableCullFace(); }
    }

    /// <summary>
    /// Draws hot metal with the smithing work item shader from SurvivalCoreSystem. It sets every
    /// uniform directly, because the prepared standard shader is not used here.
    /// </summary>
    private void RenderHotMetal(float dx, float dy, float dz, MultiTextureMeshRef mesh, LargeHouseModulePlacement placement, ItemStack stack, float offset)
    {
        IShaderProgram shader = api.ModLoader.GetModSystem<SurvivalCoreSystem>()?.smithingWorkItemShader;
        // Without that mod system or its shader, hot metal is not drawn.
        if (shader == null) return;
        int temperature = (int)stack.Collectible.GetTemperature(api.World, stack);
        // Glow starts at 550 degrees: 1000 gives (1000 - 550) / 2 = 225, used as extraGlow and as
        // glow alpha 225 / 255 ≈ 0.88.
        int extraGlow = GameMath.Clamp((temperature - 550) / 2, 0, 255);
        float[] rgb = ColorUtil.GetIncandescenceColorAsColor4f(temperature);
        glow.Set(rgb[0], rgb[1], rgb[2], extraGlow / 255f);
        float floor = (float)LargeHouseWallFixtures.Floor(placement.Cell);
        ModelMatrix(matrix, dx, dy, dz, cabin.Pos.Yaw, placement, floor, cabin);
        matrix.Translate(0, offset, 0);
        api.Render.GlDisableCullFace();
        shader.Use();
        try
        {
            shader.Uniform("rgbaAmbientIn", api.Render.AmbientColor);
            shader.Uniform("rgbaFogIn", api.Render.FogColor);
            shader.Uniform("fogMinIn", api.Render.FogMin);
            shader.Uniform("fogDensityIn", api.Render.FogDensity);
            shader.Uniform("dontWarpVertices", 0);
            shader.Uniform("addRenderFlags", 0);
            shader.Uniform("rgbaTint", ColorUtil.WhiteArgbVec);
            // Block light is sampled at the cabin's position, not at the item's own cell.
            shader.Uniform("rgbaLightIn", api.World.BlockAccessor.GetLightRGBs((int)cabin.Pos.X, (int)cabin.Pos.InternalY, (int)cabin.Pos.Z));
            shader.Uniform("rgbaGlowIn", glow);
            shader.Uniform("extraGlow", extraGlow);
            shader.Uniform("tempGlowMode", 0);
            shader.UniformMatrix("modelMatrix", matrix.Values);
            shader.UniformMatrix("viewMatrix", api.Render.CameraMatrixOriginf);
            shader.UniformMatrix("projectionMatrix", api.Render.CurrentProjectionMatrix);
            api.Render.RenderMultiTextureMesh(mesh, "tex", 0);
        }
        finally { shader.Stop(); api.Render.GlEnableCullFace(); }
    }

    /// <summary>
    /// Shows the anvil's recipe outline only while the GUI is visible and the player holds a
    /// hammer.
    /// </summary>
    private void RenderRecipe(float dx, float dy, float dz)
    {
        if (recipe == null || anvilVisual is not LargeAnvilVisual visual || api.HideGuis
            || api.World.Player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is not ItemHammer) return;
        float floor = (float)LargeHouseWallFixtures.Floor(visual.Placement.Cell);
        ModelMatrix(matrix, dx, dy, dz, cabin.Pos.Yaw, visual.Placement, floor, cabin);
        // The line shader takes one model-view matrix, so the camera matrix is multiplied by the
        // anvil's model matrix here.
        lineMatrix.Set(api.Render.CameraMatrixOriginf).Mul(matrix.Values);
        IShaderProgram shader = api.Render.GetEngineShader(EnumShaderProgram.Subtitle);
        api.Render.GLEnableDepthTest();
        api.Render.GlToggleBlend(true);
        shader.Use();
        try
        {
            shader.Uniform("origin", zero);
            shader.Uniform("colorIn", lineTint);
            shader.UniformMatrix("projectionMatrix", api.Render.CurrentProjectionMatrix);
            shader.UniformMatrix("modelViewMatrix", lineMatrix.Values);
            api.Render.RenderMesh(recipe);
        }
        finally { shader.Stop(); }
    }

    /// <summary>
    /// Draws the placement guides in AfterOIT. While sneaking with a torch holder, lantern or tool
    /// rack near or on the cabin it shows wall slots; otherwise it boxes the module under the
    /// cursor.
    /// </summary>
    private void Outline()
    {
        IClientPlayer player = api.World.Player;
        EntityPlayer entity = player.Entity;
        ItemStack held = player.InventoryManager.ActiveHotbarSlot?.Itemstack;
        // Kinds are 2 for torch holders, 1 for lanterns, 3 for racks and 0 for anything else,
        // tested in that order, so the first match wins.
        int kind = LargeTorchHolderFurniture.IsHolder(held) ? 2
            : LargeLampFurniture.IsLantern(held) ? 1
            : LargeToolRackFurniture.IsRack(held) ? 3
            : 0;
        if (entity.Controls.ShiftKey && kind != 0)
        {
            // The player's position is converted to cabin-local coordinates so the nearness test
            // follows the cabin's yaw.
            Vec3d local = LargeHousePicking.ToLocal(entity.Pos.XYZ, cabin.Pos.XYZ, cabin.Pos.Yaw, false);
            // && binds tighter than ||, so either selecting the cabin or standing inside the local
            // box of |X| < 7, |Z| < 4 and -0.3 < Y < 9 shows the slots.
            if (ReferenceEquals(entity.EntitySelection?.Entity, cabin)
                || Math.Abs(local.X) < 7 && Math.Abs(local.Z) < 4 && local.Y > -0.3 && local.Y < 9)
                RenderWallSlots(kind);
            return;
        }
        // Only a house pick on the selected cabin with a non-zero Index is outlined.
        if (!ReferenceEquals(player.Entity.EntitySelection?.Entity, cabin) || cabin.CurrentHousePick is not { Index: not 0 } pick) return;
        // Empty cells and occupied cells get different line colors.
        OutlineBox(pick.Box, pick.EmptyCell ? ColorUtil.ToRgba(255, 70, 225, 70) : ColorUtil.ToRgba(255, 0, 0, 0));
    }

    /// <summary>
    /// Draws the wall slot outline for one kind. Outlines are cached per kind and discarded
    /// whenever the layout reference changes.
    /// </summary>
    private void RenderWallSlots(int kind)
    {
        if (!ReferenceEquals(wallOutlineLayout, cabin.PublicHouseLayout))
        {
            foreach (MeshRef stale in wallOutlines.Values) stale?.Dispose();
            wallOutlines.Clear();
            wallOutlineLayout = cabin.PublicHouseLayout;
        }
        if (!wallOutlines.TryGetValue(kind, out MeshRef mesh))
        {
            MeshData data = cabin.WallSlotOutlineMesh(kind);
            // The cache stores null for an empty outline, so the cabin is not asked to build it
            // again until the layout changes.
            wallOutlines[kind] = mesh = data.VerticesCount == 0 ? null : api.Render.UploadMesh(data);
        }
        if (mesh == null) return;
        EntityPlayer player = api.World.Player.Entity;
        Vec3d camera = player.CameraPos;
        LargeCabinSway.Start(matrix, cabin,
            (float)(cabin.Pos.X - camera.X), (float)(cabin.Pos.InternalY - camera.Y), (float)(cabin.Pos.Z - camera.Z), cabin.Pos.Yaw);
        lineMatrix.Set(api.Render.CameraMatrixOriginf).Mul(matrix.Values);
        IShaderProgram shader = api.Render.GetEngineShader(EnumShaderProgram.Subtitle);
        shader.Use();
        try
        {
            api.Render.GLEnableDepthTest();
            // Depth writes are off so the lines do not hide each other, and blending is on. Both
            // are restored in finally.
            api.Render.GLDepthMask(false);
            api.Render.GlToggleBlend(true);
            shader.Uniform("origin", zero);
            shader.Uniform("colorIn", lineTint);
            shader.Uniform("extraGlow", 0f);
            shader.UniformMatrix("projectionMatrix", api.Render.CurrentProjectionMatrix);
            shader.UniformMatrix("modelViewMatrix", lineMatrix.Values);
            api.Render.RenderMesh(mesh);
        }
        finally { shader.Stop(); api.Render.GLDepthMask(true); api.Render.GlToggleBlend(false); }
    }

    /// <summary>
    /// Draws the eight corners of a cabin-local box as twelve world lines. The corners are
    /// transformed by the sway matrix relative to the cabin's whole-block position.
    /// </summary>
    private void OutlineBox(Cuboidd box, int color)
    {
        origin.Set((int)Math.Floor(cabin.Pos.X), (int)Math.Floor(cabin.Pos.Y), (int)Math.Floor(cabin.Pos.Z));
        origin.dimension = cabin.Pos.Dimension;
        // The matrix starts from the cabin's offset within its block, so transformed corners are
        // relative to origin as RenderLine expects.
        LargeCabinSway.Start(matrix, cabin,
            (float)(cabin.Pos.X - origin.X), (float)(cabin.Pos.Y - origin.Y), (float)(cabin.Pos.Z - origin.Z), cabin.Pos.Yaw);
        float[] values = matrix.Values;
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of the index pick the max X, Y and Z. For example, i = 5 (binary
            // 101) gives X2, Y1, Z2.
            double x = (i & 1) == 0 ? box.X1 : box.X2, y = (i & 2) == 0 ? box.Y1 : box.Y2, z = (i & 4) == 0 ? box.Z1 : box.Z2;
            // Multiplies the point by the column-major 4x4 matrix, keeping only the translated X,
            // Y and Z.
            corners[i].Set(values[0] * x + values[4] * y + values[8] * z + values[12],
                values[1] * x + values[5] * y + values[9] * z + values[13], values[2] * x + values[6] * y + values[10] * z + values[14]);
        }
        foreach (var edge in Edges)
            api.Render.RenderLine(origin, (float)corners[edge.A].X, (float)corners[edge.A].Y, (float)corners[edge.A].Z,
                (float)corners[edge.B].X, (float)corners[edge.B].Y, (float)corners[edge.B].Z, color);
    }

    /// <summary>
    /// Draws all lamp glass after the opaque pass, with blending on, depth writes off and no
    /// culling, then restores those states in finally.
    /// </summary>
    private void RenderLampGlass(float dx, float dy, float dz)
    {
        if (lampGlass.Count == 0) return;
        IStandardShaderProgram program = api.Render.PreparedStandardShader((int)cabin.Pos.X, (int)cabin.Pos.InternalY, (int)cabin.Pos.Z);
        try
        {
            program.AlphaTest = 0.001f; program.NormalShaded = 1; program.RgbaTint = ColorUtil.WhiteArgbVec; program.OverlayOpacity = 0; program.ExtraGlow = 0; program.TempGlowMode = 0;
            // The glow input gets a fresh zero vector rather than the shared glow, which other
            // draws leave set to their last color.
            program.RgbaGlowIn = new Vec4f();
            program.Uniform("damageEffect", 0f);
            program.Uniform("extraZOffset", 0f);
            program.FogMinIn = api.Render.FogMin; program.FogDensityIn = api.Render.FogDensity; program.RgbaFogIn = api.Render.FogColor;
            program.ViewMatrix = api.Render.CameraMatrixOriginf;
            program.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
            api.Render.GLEnableDepthTest();
            api.Render.GLDepthMask(false);
            api.Render.GlDisableCullFace();
            api.Render.GlToggleBlend(true);
            foreach (var item in lampGlass)
            {
                LargeHouseModulePlacement module = item.Placement;
                // Uses the same matrix choice as the opaque lamp draw, so glass stays aligned with
                // its lamp, including a swinging hanging lantern.
                program.ModelMatrix = LargeHouseLightMounts.Hanging(module.Cell)
                    ? LargeHangingLanternMotion.Matrix(matrix, dx, dy, dz, cabin.Pos.Yaw, module, LargeHangingLanternMotion.For(cabin, module.Cell), cabin)
                    : LargeLampFurniture.Matrix(matrix, dx, dy, dz, cabin.Pos.Yaw, module, (float)LargeHouseWallFixtures.Floor(module.Cell), cabin);
                api.Render.RenderMultiTextureMesh(item.Mesh, "tex", 0);
            }
        }
        finally { api.Render.GLDepthMask(true); api.Render.GlToggleBlend(false); api.Render.GlEnableCullFace(); program.Stop(); }
    }

    /// <summary>
    /// Safe to call more than once because of the disposed flag, which OnRenderFrame also checks
    /// before drawing.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
        api.Event.UnregisterRenderer(this, EnumRenderStage.AfterOIT);
        // The draw list only holds refs that the caches or the tesselator keep, so it is cleared
        // rather than disposed item by item.
        meshes.Clear();
        lampGlass.Clear();
        layout = null;
        foreach (MeshRef mesh in wallOutlines.Values) mesh?.Dispose();
        wallOutlines.Clear();
        wallOutlineLayout = null;
        foreach (MultiTextureMeshRef mesh in seatMeshes.Values) mesh.Dispose();
        seatMeshes.Clear();
        foreach (MultiTextureMeshRef mesh in bedMeshes.Values) mesh.Dispose();
        bedMeshes.Clear();
        foreach (LargeBellowsRenderMesh bellows in bellowsMeshes.Values) bellows.Dispose();
        bellowsMeshes.Clear();
        bellowsStrokes.Clear();
        foreach (LargeLampRenderMesh lamp in lampMeshes.Values) lamp.Dispose();
        lampMeshes.Clear();
        foreach (List<MultiTextureMeshRef> displayed in rackMeshes.Values)
            foreach (MultiTextureMeshRef mesh in displayed) mesh.Dispose();
        rackMeshes.Clear();
        // Deconstructs each tuple value, disposing only the meshes and ignoring the tool string.
        foreach ((string _, List<MultiTextureMeshRef> meshes) in tableMeshes.Values)
            foreach (MultiTextureMeshRef mesh in meshes) mesh.Dispose();
        tableMeshes.Clear();
        foreach (var label in chestLabels.Values) label.Mesh.Dispose();
        chestLabels.Clear();
        unavailableChestLabels.Clear();
        foreach (MultiTextureMeshRef mesh in containerMeshes.Values) mesh.Dispose();
        containerMeshes.Clear();
        upperOffsets.Clear();
        workpiece?.Dispose();
        workpiece = null;
        recipe?.Dispose();
        recipe = null;
        anvilVisual = null;
        foreach (var visual in publicWorkpieces.Values) visual.Mesh?.Dispose();
        publicWorkpieces.Clear();
        publicAnvils = null;
        foreach (LargeForgeRenderMesh forge in forgeMeshes.Values) forge.Dispose();
        forgeMeshes.Clear();
        publicForges = null;
        foreach (LargeBloomeryRenderMesh bloomery in bloomeryMeshes.Values) bloomery.Dispose();
        bloomeryMeshes.Clear();
        publicBloomeries = null;
        foreach (LargeFirepitRenderMesh fire in firepitMeshes.Values) fire.Dispose();
        firepitMeshes.Clear();
        publicFirepits = null;
        foreach (LargeUtilityRenderMesh utility in utilityMeshes.Values) utility.Dispose();
        // Clearing the reference fields makes the next check treat everything as changed. In
        // practice OnRenderFrame never reaches it after Dispose.
        utilityMeshes.Clear(); utilityLayout = null; utilityTree = null;
    }
}
