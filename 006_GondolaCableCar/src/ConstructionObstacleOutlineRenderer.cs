/*
 * Draws red outlines around blocks that obstruct a planned placement or excavation, for as long as
 * the renderer stays registered. Block changes are passed to the scan, each nearby frame refreshes
 * it, and the outline mesh is rebuilt only when the obstacle list changes.
 */
namespace GondolaCableCar;
using System; using Vintagestory.API.Client; using Vintagestory.API.Common; using Vintagestory.API.Common.Entities; using Vintagestory.API.MathTools;

internal sealed class ConstructionObstacleOutlineRenderer : IRenderer, IDisposable
{
    internal ConstructionObstacleOutlineRenderer(ICoreClientAPI api, BlockPos origin, System.Collections.Generic.IReadOnlyList<CollisionCell> cells, string excavationSite = "")
    {
        // The origin is copied, so later changes the caller makes to its position do not move the
        // outline.
        this.api = api; this.origin = origin.Copy(); this.excavationSite = excavationSite; scan = new(cells, this.origin);
        api.Event.BlockChanged += Changed;
        // If registration throws, the block-change handler is removed before rethrowing, so a
        // failed constructor leaves no subscription behind.
        try { api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "gondola-construction-obstacles-" + origin); }
        catch { api.Event.BlockChanged -= Changed; throw; }
    }
    internal bool Clear => scan.Clear;
    public double RenderOrder => 0.395;
    public int RenderRange => 96;
    void Changed(BlockPos pos, Block old) => scan.Changed(pos);
    /// <summary>
    /// An empty excavationSite probes cells for placement. Otherwise they are probed for excavating
    /// that site.
    /// </summary>
    internal void Refresh() => scan.Refresh(api.World.ElapsedMilliseconds, p => excavationSite.Length == 0 ? LargeSinglePlacementSpace.Probe(api, api.World.Player, p) : LargeSinglePlacementSpace.ProbeExcavation(api, api.World.Player, p, excavationSite));
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        // Frames are skipped after disposal, in another dimension, or when the camera is beyond 96
        // blocks. Squared distance is compared against 9216.
        if (disposed || api.World.Player.Entity.Pos.Dimension != origin.dimension || api.World.Player.Entity.CameraPos.SquareDistanceTo(origin.X, origin.Y, origin.Z) > RenderRange * RenderRange) return;
        Refresh();
        var obstacles = scan.Obstacles;
        // The mesh is rebuilt only when the obstacle positions differ in content or order from
        // those last drawn.
        if (!obstacles.AsSpan().SequenceEqual(drawn))
        {
            mesh?.Dispose(); mesh = null; drawn = obstacles;
            if (obstacles.Length != 0)
            {
                var data = new MeshData(9600, 43200, false, true, true, true);
                foreach (var pos in obstacles) GondolaClientSystem.AddBlockOutline(data, pos, origin.ToVec3d(), -1);
                mesh = api.Render.UploadMesh(data);
            }
        }
        if (mesh == null) return;
        // A texture id of 0 means the texture is not loaded yet, so it is fetched on the first
        // draw.
        if (texture == 0) texture = api.Render.GetOrLoadTexture(new AssetLocation("game", "textures/block/metal/sheet-plain/iron1.png"));
        ConstructionAssemblyOutlineRenderer.Draw(api, mesh, origin, texture, new Vec4f(1f, 0.08f, 0.08f, 0.9f));
    }
    /// <summary>
    /// The disposed flag makes repeated calls harmless and prevents a second unsubscribe.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; api.Event.BlockChanged -= Changed; api.Event.UnregisterRenderer(this, EnumRenderStage.AfterOIT); mesh?.Dispose(); mesh = null; drawn = []; }
    readonly ICoreClientAPI api; readonly BlockPos origin; readonly LargePlacementPreviewScan scan; MeshRef? mesh; BlockPos[] drawn = []; int texture; bool disposed; readonly string excavationSite;
}
