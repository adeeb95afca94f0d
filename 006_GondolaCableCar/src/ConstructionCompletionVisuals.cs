/*
 * Holds three pieces of construction support. CompletedConstructionVisual builds a finished
 * structure's renderer from a material-textured shape, and falls back to the plain model on any
 * failure. ConstructionAssemblyOutlineRenderer uploads an outline mesh once and draws it tinted
 * and translucent in the AfterOIT stage through the shared static Draw.
 * ConstructionBuildCoordinator lets each site and each player take part in only one operation at a
 * time. Within that lock, TryBuild checks the request against the stored state, reserves payment,
 * records the stage, persists it and only then commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

/// <summary>Creates a completed structure's renderer using the materials recorded in its
/// construction, falling back to the original model when they cannot be applied.</summary>
internal static class CompletedConstructionVisual
{
    internal static LargeStructureRenderer Create(ICoreClientAPI api, BlockPos origin, BlockPos controller, string shapeName,
        float rotation, ConstructionSiteState construction,
        out ConstructionMaterialTextures lease)
    {
        // Null unless the material renderer is returned, so a fallback never hands out a lease.
        lease = null;
        if (construction != null)
        {
            try
            {
                // Thrown so that invalid data takes the same logged fallback as any other failure.
                if (!CompletedConstructionData.Valid(construction))
                {
                    throw new InvalidOperationException("Incomplete construction appearance.");
                }
                Shape prepared = ConstructionMaterialShape.Prepare(Shape.TryGet(api, new AssetLocation("gondolacablecar",
                    "shapes/block/" + shapeName + ".json")) ?? throw new InvalidOperationException("Missing completed structure shape."),
                    construction, out Dictionary<string, ConstructionTextureBinding> bindings);
                Block controllerBlock = api.World.BlockAccessor.GetBlock(controller);
                // The lease goes to the caller through the out parameter together with the
                // material renderer.
                lease = new ConstructionMaterialTextures(api, controllerBlock, bindings);
                return new LargeStructureRenderer(api, origin, controller, shapeName, rotation, suppliedShape: prepared,
                    suppliedTextureBlock: controllerBlock, suppliedTextures: lease);
            }
            catch (Exception ex)
            {
                // The lease may exist already when the renderer constructor throws, so it is
                // disposed here.
                lease?.Dispose();
                lease = null;
                api.Logger.Error("[GondolaCableCar] Material appearance unavailable at {0}; using original model: {1}", origin, ex);
            }
        }
        // Used both when there is no construction and after a failed material attempt.
        return new LargeStructureRenderer(api, origin, controller, shapeName, rotation);
    }
}

/// <summary>Draws a translucent outline of a planned structure at its origin.</summary>
internal sealed class ConstructionAssemblyOutlineRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI api;
    private readonly BlockPos origin;
    /// <summary>
    /// Stays 0 when the outline is empty and nothing is loaded.
    /// </summary>
    private readonly int texture;
    private MeshRef mesh;
    private bool registered;
    private readonly Func<bool> enabled;

    /// <summary>
    /// With no predicate, the outline is always visible.
    /// </summary>
    internal bool Visible => enabled?.Invoke() ?? true;

    public double RenderOrder => 0.395;

    /// <summary>
    /// Compared squared in OnRenderFrame, so 96 blocks gives a 9216 limit.
    /// </summary>
    public int RenderRange => 96;

    internal ConstructionAssemblyOutlineRenderer(ICoreClientAPI api, BlockPos origin, Shape shape, float rotation,
        Func<bool> enabled = null, float minimumThickness = 0.025f)
    {
        this.api = api;
        // Copied, so later changes to the caller's position do not move the outline.
        this.origin = origin.Copy();
        this.enabled = enabled;
        MeshData outline = GondolaClientSystem.BuildStructureOutline(shape.Elements, rotation, 0.06f, 256, minimumThickness);
        // An empty outline leaves no mesh and no registration. Rendering returns at once and
        // Dispose has nothing to release.
        if (outline.VerticesCount == 0)
        {
            return;
        }
        texture = api.Render.GetOrLoadTexture(new AssetLocation("game", "textures/block/metal/sheet-plain/iron1.png"));
        try
        {
            mesh = api.Render.UploadMesh(outline);
            // The origin in the name separates renderers of different sites.
            api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "gondola-construction-target-" + origin);
            registered = true;
        }
        catch
        {
            // If registration throws, the uploaded mesh is released before rethrowing.
            mesh?.Dispose();
            mesh = null;
            throw;
        }
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (mesh == null || !Visible || api.World.Player.Entity.Pos.Dimension != origin.dimension)
        {
            return;
        }
        // A camera 100 blocks away gives 10000 > 9216 and is skipped.
        if (api.World.Player.Entity.CameraPos.SquareDistanceTo(origin.X, origin.Y, origin.Z) > RenderRange * RenderRange)
        {
            return;
        }
        Draw(api, mesh, origin, texture, new Vec4f(0.25f, 1f, 0.35f, 0.85f));
    }

    internal static void Draw(ICoreClientAPI api, MeshRef mesh, BlockPos origin, int texture, Vec4f tint)
    {
        // The model matrix translates by origin minus camera and is paired with the camera-origin
        // view matrix, keeping float offsets small near the player.
        Vec3d camera = api.World.Player.Entity.CameraPos;
        IStandardShaderProgram shader = api.Render.PreparedStandardShader(origin.X, origin.Y, origin.Z, null);
        shader.Tex2D = texture;
        shader.AlphaTest = 0f;
        shader.NormalShaded = 0;
        shader.RgbaTint = tint;
        shader.FogMinIn = api.Render.FogMin;
        shader.FogDensityIn = api.Render.FogDensity;
        shader.RgbaFogIn = api.Render.FogColor;
        shader.ModelMatrix = new Matrixf().Identity()
            .Translate((float)(origin.X - camera.X), (float)(origin.Y - camera.Y), (float)(origin.Z - camera.Z)).Values;
        shader.ViewMatrix = api.Render.CameraMatrixOriginf;
        shader.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
        api.Render.GLEnableDepthTest();
        // Depth is tested but not written, so the translucent outline does not hide geometry drawn
        // after it.
        api.Render.GLDepthMask(false);
        api.Render.GlDisableCullFace();
        api.Render.GlToggleBlend(true, EnumBlendMode.Standard);
        try
        {
            api.Render.RenderMesh(mesh);
        }
        finally
        {
            // Restores blend, culling and depth writes even if rendering throws.
            api.Render.GlToggleBlend(false, EnumBlendMode.Standard);
            api.Render.GlEnableCullFace();
            api.Render.GLDepthMask(true);
            shader.Stop();
        }
    }

    public void Dispose()
    {
        if (registered)
        {
            api.Event.UnregisterRenderer(this, EnumRenderStage.AfterOIT);
            registered = false;
        }
        mesh?.Dispose();
        mesh = null;
    }
}

/// <summary>Runs one build step at a time per site and per player. The stage payment is
/// reserved first and committed only after the recorded stage has been saved.</summary>
internal sealed class ConstructionBuildCoordinator
{
    /// <summary>
    /// Ids of sites and players currently inside an exclusive operation.
    /// </summary>
    private readonly HashSet<string> sites = new(StringComparer.Ordinal);
    private readonly HashSet<string> players = new(StringComparer.Ordinal);

    internal int ActiveCount => sites.Count;

    internal bool TryBuild(string siteId, long revision, string stageCode, string playerId,
        Func<string, ConstructionSiteState> read, Func<ConstructionSiteState, long, bool> save,
        Func<ConstructionSiteState, bool> authorize, Func<IEnumerable<ItemSlot>> inventory,
        Func<ItemStack> held, bool creative, double hours, double? calendarDays = null,
        Func<ConstructionSiteState, ConstructionSiteState, ConstructionPayment, bool> persistPayment = null,
        Action insufficientMaterials = null)
    {
        return TryExclusive(siteId, playerId, () =>
        {
            ConstructionSiteState state = read(siteId);
            ConstructionStage next;
            ItemStack required;
            // A stale revision, a different next stage, a failed authorization or an empty hand
            // rejects the request before anything is reserved.
            if (state == null || state.Revision != revision || (next = state.NextStage()) == null || next.Code != stageCode
                || !authorize(state) || (required = held()) is null)
            {
                return false;
            }
            // Snapshot from before the stage is recorded. It feeds persistPayment's before/after
            // pair and the first-roller check.
            ConstructionSiteState original = Serializer.DeepClone(state);
            if (!ConstructionPayment.TryReserve(inventory(), next, required, creative, out ConstructionPayment payment, insufficientMaterials))
            {
                return false;
            }
            // Every early return inside leaves the payment uncommitted when using disposes it.
            using (payment)
            {
                var receipt = payment.CreateReceipt(hours);
                if (!state.TryRecordStage(revision, receipt))
                {
                    return false;
                }
                if (receipt.Roller != null && !original.Built.Exists(r => r.Roller != null))
                {
                    // The first roller starts the native wear clock.
                    state.NativeWearLastDecayDays = calendarDays;
                }
                // Outside creative mode, a supplied persistPayment takes over persistence, and
                // neither save nor Commit runs here.
                if (!creative && persistPayment != null)
                {
                    return persistPayment(original, state, payment);
                }
                if (!save(state, revision))
                {
                    return false;
                }
                // Committed only after the recorded stage has been saved under the original
                // revision.
                payment.Commit();
            }
            return true;
        });
    }

    /// <summary>
    /// Rejects empty ids and any site or player already busy. Player A building site S blocks B on
    /// S and A on any other site. Both keys are released in finally even if the operation throws.
    /// </summary>
    internal bool TryExclusive(string siteId, string playerId, Func<bool> operation)
    {
        if (string.IsNullOrEmpty(siteId) || string.IsNullOrEmpty(playerId)
            || sites.Contains(siteId) || players.Contains(playerId))
        {
            return false;
        }
        sites.Add(siteId);
        players.Add(playerId);
        try
        {
            return operation();
        }
        finally
        {
            sites.Remove(siteId);
            players.Remove(playerId);
        }
    }
}
