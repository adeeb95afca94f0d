/*
 * Draws a station axle mesh on the client that turns with a mechanical power consumer's current
 * angle. The constructor loads either the override shape or one of three built-in shapes,
 * tessellates it with the block at the position, uploads it and registers for the opaque stage. A
 * failure there is logged and leaves the renderer disabled. Each opaque frame within 192 blocks of
 * the camera spins the mesh about the block centre: around Y for vertical axles, or around X or Z
 * for horizontal ones with the consumer's axis sign applied. Dispose unregisters the renderer and
 * frees the mesh once.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar;

internal sealed class StationPowerAxleRenderer : IRenderer, IDisposable
{
    private const int MaximumVisibleDistance = 192;
    internal const double RenderOrderValue = 0.392;

    private readonly ICoreClientAPI api;
    private readonly BlockPos position;
    private readonly BEBehaviorMPConsumer consumer;
    private readonly bool horizontal;
    private readonly int quarterTurns;
    /// <summary>
    /// A null mesh, a set renderFailed or a set disposed each stop drawing. renderFailed stays set
    /// after any construction or draw error.
    /// </summary>
    private MultiTextureMeshRef? mesh;
    private bool registered;
    private bool disposed;
    private bool renderFailed;

    internal StationPowerAxleRenderer(ICoreClientAPI api, BlockPos position,
        BEBehaviorMPConsumer consumer, bool horizontal = false, int quarterTurns = 0,
        bool downward = false, string? shapeOverride = null)
    {
        this.api = api;
        this.position = position.Copy();
        this.consumer = consumer;
        this.horizontal = horizontal;
        this.quarterTurns = GameMath.Mod(quarterTurns, 4);

        try
        {
            var shape = Shape.TryGet(api, new AssetLocation("gondolacablecar",
                shapeOverride ?? (horizontal ? "shapes/block/stationpoweraxlehorizontal.json" :
                    downward ? "shapes/block/stationpoweraxlebottom.json" : "shapes/block/stationpoweraxle.json")));
            var block = api.World.BlockAccessor.GetBlock(position);
            // A missing shape, or block id 0 at the position, disables the renderer before
            // anything is uploaded.
            if (shape == null || block.Id == 0)
            {
                api.Logger.Error("[GondolaCableCar] Could not create station axle renderer at {0}.", position);
                renderFailed = true;
                return;
            }
            // Only horizontal axles get their quarter-turn orientation baked into the mesh;
            // vertical ones are tessellated unrotated.
            api.Tesselator.TesselateShape(block, shape, out MeshData meshData, new Vec3f(0f,
                horizontal ? LargeStructureRenderer.ModelRotationDegrees(this.quarterTurns) : 0f, 0f));
            mesh = api.Render.UploadMultiTextureMesh(meshData);
            api.Event.RegisterRenderer(this, EnumRenderStage.Opaque, $"gondolacablecar-station-axle-{position}");
            registered = true;
        }
        catch (Exception exception)
        {
            renderFailed = true;
            // Any mesh uploaded before the exception is freed, and mesh is set back to null so
            // frames skip drawing.
            mesh?.Dispose();
            mesh = null;
            api.Logger.Error("[GondolaCableCar] Could not initialise station axle renderer at {0}: {1}",
                position, exception);
        }
    }

    public double RenderOrder => RenderOrderValue;
    public int RenderRange => MaximumVisibleDistance;

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (disposed || renderFailed || mesh == null || stage != EnumRenderStage.Opaque ||
            api.World.Player?.Entity == null) return;

        var camera = api.World.Player.Entity.CameraPos;
        double x = position.X - camera.X, y = position.Y - camera.Y, z = position.Z - camera.Z;
        // The offsets are relative to the camera, and comparing squared distances avoids a square
        // root, so the limit is 192 × 192 = 36864.
        if (x * x + y * y + z * z > MaximumVisibleDistance * MaximumVisibleDistance) return;

        var shader = api.Render.PreparedStandardShader(position.X, position.Y, position.Z);
        shader.AlphaTest = 0.05f;
        shader.NormalShaded = 1;
        shader.RgbaTint = ColorUtil.WhiteArgbVec;
        shader.FogMinIn = api.Render.FogMin;
        shader.FogDensityIn = api.Render.FogDensity;
        shader.RgbaFogIn = api.Render.FogColor;
        float displayedAngle = consumer.AngleRad;
        if (horizontal)
        {
            displayedAngle *= HorizontalAxisSign(consumer.AxisSign, quarterTurns);
        }
        shader.ModelMatrix = BuildModelMatrix((float)x, (float)y, (float)z, displayedAngle,
            horizontal, quarterTurns);
        shader.ViewMatrix = api.Render.CameraMatrixOriginf;
        shader.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
        try
        {
            api.Render.GLEnableDepthTest();
            api.Render.GlEnableCullFace();
            api.Render.RenderMultiTextureMesh(mesh, "tex");
        }
        catch (Exception exception)
        {
            renderFailed = true;
            api.Logger.Error("[GondolaCableCar] Disabled failed station axle renderer at {0}: {1}", position, exception);
        }
        finally
        {
            // Stopping in finally releases the shader even when the draw call throws.
            shader.Stop();
        }
    }

    /// <summary>
    /// Translating by +0.5, rotating, then translating by -0.5 spins the mesh about the block's
    /// centre instead of its corner. Horizontal axles with even quarter turns rotate about X and
    /// odd ones about Z, so 1 turn uses RotateZ.
    /// </summary>
    internal static float[] BuildModelMatrix(float dx, float dy, float dz, float angleRad,
        bool horizontal = false, int quarterTurns = 0)
    {
        var matrix = new Matrixf().Identity()
            .Translate(dx + 0.5f, dy + 0.5f, dz + 0.5f);
        if (!horizontal) matrix.RotateY(angleRad);
        else if (GameMath.Mod(quarterTurns, 2) == 0) matrix.RotateX(angleRad);
        else matrix.RotateZ(angleRad);
        return matrix.Translate(-0.5f, -0.5f, -0.5f).Values;
    }

    /// <summary>
    /// Even turns read axisSign index 0 (X) and odd turns index 2 (Z). A null array, a short array
    /// or a zero entry yields 1, and anything else yields its sign, so {0, 0, -3} with 1 turn gives
    /// -1.
    /// </summary>
    internal static int HorizontalAxisSign(int[]? axisSign, int quarterTurns)
    {
        int axis = GameMath.Mod(quarterTurns, 2) == 0 ? 0 : 2;
        return axisSign == null || axis >= axisSign.Length || axisSign[axis] == 0
            ? 1
            : Math.Sign(axisSign[axis]);
    }

    public void Dispose()
    {
        // The early return makes repeated Dispose calls harmless, and the flag also stops later
        // frames from drawing.
        if (disposed) return;
        disposed = true;
        if (registered)
        {
            api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
            registered = false;
        }
        mesh?.Dispose();
        mesh = null;
    }
}
