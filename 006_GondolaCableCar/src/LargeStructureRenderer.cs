/*
 * Draws one block-anchored structure shape as a single uploaded mesh, in the opaque pass and in
 * both shadow passes. It can turn the shape about its centre or roll it about a pivot on every
 * frame. The constructor loads the shape, fills in tiled UVs and tessellates once. When the
 * supplied textures list glass, faces with those textures are split off into a child renderer that
 * draws in the transparent pass without writing depth. OnRenderFrame builds a camera-relative
 * model matrix and sends shadow stages to RenderShadow. Any failure while drawing turns the
 * renderer off instead of throwing, and Dispose unregisters each stage that was registered and
 * releases the mesh along with the glass child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal sealed class LargeStructureRenderer : IRenderer, IDisposable
{
    private const int MaximumVisibleDistance = 512;
    private const float ModelUnitsPerTextureTile = 16f;
    private const float UvUnitsPerTextureTile = 16f;
    private const int TextureAtlasTiles = 16;
    internal const double RenderOrderValue = .39;
    private readonly ICoreClientAPI api;
    private readonly BlockPos position;
    private MultiTextureMeshRef mesh;
    private bool disposed;
    private bool renderFailed, shadowRenderFailed, registered, shadowFarRegistered, shadowNearRegistered;
    private readonly Func<float> animatedYaw;
    private float frameYaw;
    private readonly Vec3f rollPivot;
    private readonly float rollHeading;
    private readonly bool glassPass;
    private readonly Func<bool> enabled;
    private LargeStructureRenderer glassRenderer;

    /// <summary>
    /// This derives the shape name from the structure profile and the rotation from the quarter
    /// turns, adding 45 degrees for the diagonal style. It uses a default configuration when the
    /// mod system is not found.
    /// </summary>
    internal LargeStructureRenderer(ICoreClientAPI api, BlockPos position, BlockPos textureSourcePosition,
        GondolaNodeKind kind, GondolaStructureStyle structureStyle, int quarterTurns)
        : this(api, position, textureSourcePosition,
            StructureProfile.Resolve(kind, structureStyle, GondolaCableCarModSystem.For(api)?.Config ?? new GondolaCableCarConfig()).ShapeName,
            ModelRotationDegrees(quarterTurns) + (structureStyle == GondolaStructureStyle.Diagonal ? 45f : 0f))
    {
    }

    internal LargeStructureRenderer(ICoreClientAPI api, BlockPos position, BlockPos textureSourcePosition,
        string shapeName, float modelRotationDegrees, Func<float> animatedYaw = null, Vec3f rollPivot = null,
        bool brokenWheel = false, Shape suppliedShape = null, Block suppliedTextureBlock = null,
        ITexPositionSource suppliedTextures = null, bool glassPass = false, Func<bool> enabled = null)
    {
        this.api = api;
        this.glassPass = glassPass;
        this.enabled = enabled;
        this.position = position.Copy();
        this.animatedYaw = animatedYaw;
        this.rollPivot = rollPivot;
        rollHeading = modelRotationDegrees * GameMath.DEG2RAD;
        try
        {
            // A supplied shape is cloned because the steps below replace its elements and face
            // UVs.
            Shape shape = suppliedShape?.Clone() ??
                Shape.TryGet(api, new AssetLocation("gondolacablecar", "shapes/block/" + shapeName + ".json"));
            Block textureBlock = suppliedTextureBlock ?? api.World.BlockAccessor.GetBlock(textureSourcePosition);
            // If the shape or the texture block is missing, this returns with no mesh and nothing
            // registered, so Initialised stays false and OnRenderFrame does nothing.
            if (shape == null || textureBlock.Id == 0)
            {
                api.Logger.Error("[GondolaCableCar] Could not create large structure renderer for {0} at {1}.", shapeName, position);
                return;
            }
            if (brokenWheel) shape.Elements = RollerDamageVisual.Filter(shape.Elements);
            // Glass is split only in the non-glass pass, so the child never makes a child of its
            // own. The child keeps only the glass faces, and this renderer keeps the rest.
            if (!glassPass && suppliedTextures is ConstructionMaterialTextures materials && materials.GlassTextures.Count > 0)
            {
                glassRenderer = new LargeStructureRenderer(api, position, textureSourcePosition, shapeName + "-glass",
                    modelRotationDegrees, suppliedShape: GlassShape(shape, materials.GlassTextures, true),
                    suppliedTextureBlock: textureBlock, suppliedTextures: suppliedTextures, glassPass: true, enabled: enabled);
                shape = GlassShape(shape, materials.GlassTextures, false);
            }
            // Tiled UVs are filled in for shapes loaded from assets, or for supplied shapes whose
            // texture is at least 256 wide. Faces that already have four UV values keep them.
            if (suppliedShape == null || shape.TextureWidth >= 256) ApplyTiledLargeShapeUvs(shape.Elements);
            MeshData data;
            if (suppliedTextures != null)
                api.Tesselator.TesselateShape(shapeName, shape, out data, suppliedTextures,
                    new Vec3f(0, modelRotationDegrees, 0));
            else
                api.Tesselator.TesselateShape(textureBlock, shape, out data,
                    new Vec3f(0, modelRotationDegrees, 0));
            // An empty tessellation returns before any mesh is uploaded or any stage registered.
            if (data.VerticesCount == 0) return;
            mesh = api.Render.UploadMultiTextureMesh(data);
            api.Event.RegisterRenderer(this, glassPass ? EnumRenderStage.AfterOIT : EnumRenderStage.Opaque,
                "gondolacablecar-" + shapeName + "-" + position);
            registered = true;
            // The glass pass skips both shadow stages, so only the opaque geometry casts shadows.
            if (glassPass) return;
            api.Event.RegisterRenderer(this, EnumRenderStage.ShadowFar, "gondolacablecar-" + shapeName + "-shadowfar-" + position);
            shadowFarRegistered = true;
            api.Event.RegisterRenderer(this, EnumRenderStage.ShadowNear, "gondolacablecar-" + shapeName + "-shadownear-" + position);
            shadowNearRegistered = true;
        }
        catch (Exception exception)
        {
            // Dispose runs on the partly built renderer, and its flags make it unregister only the
            // stages reached before the exception.
            renderFailed = true;
            Dispose();
            api.Logger.Error("[GondolaCableCar] Could not initialise large structure renderer for {0} at {1}: {2}",
                shapeName, position, exception);
        }
    }

    /// <summary>
    /// Face indices 0 and 2 take width by height, 1 and 3 take depth by height, and the other faces
    /// take width by depth. The sizes come from the element's From and To, with a minimum of 1, and
    /// the walk recurses through every child element.
    /// </summary>
    private static void ApplyTiledLargeShapeUvs(ShapeElement[] elements)
    {
        if (elements == null) return;
        foreach (ShapeElement element in elements)
        {
            if (element.FacesResolved != null && element.From?.Length >= 3 && element.To?.Length >= 3)
            {
                float width = (float)Math.Max(1d, Math.Abs(element.To[0] - element.From[0]));
                float height = (float)Math.Max(1d, Math.Abs(element.To[1] - element.From[1]));
                float depth = (float)Math.Max(1d, Math.Abs(element.To[2] - element.From[2]));
                for (int i = 0; i < element.FacesResolved.Length; i++)
                {
                    ShapeElementFace face = element.FacesResolved[i];
                    if (face == null || face.Uv?.Length >= 4) continue;
                    int seed = FaceUvSeed(element.Name, i);
                    face.Uv = i switch
                    {
                        0 or 2 => FaceUvForRotation(width, height, face.Rotation, seed),
                        1 or 3 => FaceUvForRotation(depth, height, face.Rotation, seed),
                        _ => FaceUvForRotation(width, depth, face.Rotation, seed),
                    };
                }
            }
            ApplyTiledLargeShapeUvs(element.Children);
        }
    }

    /// <summary>
    /// This maps quarter turns to clockwise degrees: 1 gives -90, and -1 gives Mod 3, so -270.
    /// </summary>
    internal static float ModelRotationDegrees(int quarterTurns)
        => -GameMath.Mod(quarterTurns, 4) * 90f;

    /// <summary>
    /// Each axis covers a whole number of tiles, and the seed picks an offset cell that keeps the
    /// face inside the 16-tile atlas. For example, axes 40 and 16 give 3 and 1 tiles. Seed 100 then
    /// gives firstCell 100 % 14 = 2 and secondCell (100 / 16) % 16 = 6, so the UV is [32, 96, 80,
    /// 112].
    /// </summary>
    internal static float[] FaceUv(float firstAxis, float secondAxis, int seed = 0)
    {
        int firstTiles = TextureTileCount(firstAxis), secondTiles = TextureTileCount(secondAxis);
        int offsetSeed = seed & int.MaxValue;
        int firstSpan = TextureAtlasTiles - firstTiles, secondSpan = TextureAtlasTiles - secondTiles;
        int firstCell = firstSpan == 0 ? 0 : offsetSeed % (firstSpan + 1);
        int secondCell = secondSpan == 0 ? 0 : (offsetSeed / TextureAtlasTiles) % (secondSpan + 1);
        return
        [
            firstCell * UvUnitsPerTextureTile,
            secondCell * UvUnitsPerTextureTile,
            (firstCell + firstTiles) * UvUnitsPerTextureTile,
            (secondCell + secondTiles) * UvUnitsPerTextureTile,
        ];
    }

    internal static float[] FaceUvForRotation(float firstAxis, float secondAxis, float rotation, int seed = 0)
    {
        // The rotation is rounded and wrapped into 0 to 359, so -90 counts as 270 and swaps the
        // two axes.
        int normalized = GameMath.Mod((int)Math.Round(rotation), 360);
        return normalized is 90 or 270 ? FaceUv(secondAxis, firstAxis, seed)
            : FaceUv(firstAxis, secondAxis, seed);
    }

    /// <summary>
    /// Lengths up to 8 give one tile, because 0.5 rounds away from zero, and 24 gives 2. The result
    /// is always between 1 and 16.
    /// </summary>
    internal static int TextureTileCount(float axisLength)
        => Math.Clamp(
            (int)Math.Round(Math.Max(1f, Math.Abs(axisLength)) / ModelUnitsPerTextureTile,
                MidpointRounding.AwayFromZero),
            1, TextureAtlasTiles);

    /// <summary>
    /// This is the 32-bit FNV-1a hash of the element name, with the face index mixed in last. A
    /// given name and face always get the same texture offset, a null name hashes like an empty
    /// one, and the mask keeps the result non-negative.
    /// </summary>
    internal static int FaceUvSeed(string elementName, int faceIndex)
    {
        uint hash = 2166136261u;
        string name = elementName ?? string.Empty;
        for (int i = 0; i < name.Length; i++)
        {
            hash ^= name[i];
            hash *= 16777619u;
        }
        hash ^= unchecked((uint)faceIndex);
        hash *= 16777619u;
        return unchecked((int)hash) & int.MaxValue;
    }

    public double RenderOrder => RenderOrderValue;
    public int RenderRange => MaximumVisibleDistance;
    /// <summary>
    /// This is true only after a mesh was uploaded, and it stays false once the renderer is
    /// disposed or rendering has failed.
    /// </summary>
    internal bool Initialised => !disposed && !renderFailed && mesh != null;

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (disposed || renderFailed || mesh == null || enabled?.Invoke() == false ||
            api.World.Player?.Entity == null) return;
        Vec3d camera = api.World.Player.Entity.CameraPos;
        // The animated angle is sampled before the distance cut, so it updates even on frames that
        // draw nothing.
        frameYaw = animatedYaw?.Invoke() ?? 0f;
        double dx = position.X - camera.X, dy = position.Y - camera.Y, dz = position.Z - camera.Z;
        // The offset from the camera is squared and compared with 512 squared, so beyond 512
        // blocks nothing is drawn in any stage.
        if (dx * dx + dy * dy + dz * dz > 512d * 512d) return;
        if (stage is EnumRenderStage.ShadowFar or EnumRenderStage.ShadowNear)
        {
            RenderShadow(dx, dy, dz);
            return;
        }
        IStandardShaderProgram shader = api.Render.PreparedStandardShader(position.X, position.Y, position.Z, null);
        shader.AlphaTest = 0.05f; shader.NormalShaded = 1;
        shader.RgbaTint = ColorUtil.WhiteArgbVec;
        shader.FogMinIn = api.Render.FogMin; shader.FogDensityIn = api.Render.FogDensity;
        shader.RgbaFogIn = api.Render.FogColor;
        // The model matrix carries the camera-relative offset, which is why the view matrix is the
        // camera matrix at the origin.
        shader.ModelMatrix = FrameModelMatrix((float)dx, (float)dy, (float)dz);
        shader.ViewMatrix = api.Render.CameraMatrixOriginf;
        shader.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
        try
        {
            api.Render.GLEnableDepthTest(); api.Render.GlEnableCullFace();
            // Glass is blended and does not write depth; the finally block restores depth writes
            // and turns blending off, even after an exception.
            if (glassPass)
            {
                api.Render.GLDepthMask(false);
                api.Render.GlToggleBlend(true, EnumBlendMode.Standard);
            }
            api.Render.RenderMultiTextureMesh(mesh, "tex", 0);
        }
        catch (Exception exception)
        {
            // After one failed draw the renderer stays off for the rest of its life, and every
            // later frame returns early.
            renderFailed = true;
            api.Logger.Error("[GondolaCableCar] Disabled failed large structure renderer at {0}: {1}", position, exception);
        }
        finally
        {
            if (glassPass)
            {
                api.Render.GLDepthMask(true);
                api.Render.GlToggleBlend(false, EnumBlendMode.Standard);
            }
            shader.Stop();
        }
    }

    private void RenderShadow(double dx, double dy, double dz)
    {
        if (shadowRenderFailed || mesh == null) return;
        IShaderProgram active = api.Render.CurrentActiveShader;
        IShaderProgram shadow = api.Render.GetEngineShader(EnumShaderProgram.Shadowmapmodel);
        // The shadow-map shader is started only when it is not already active, and the shader that
        // was active before is started again in finally.
        bool replaced = active != shadow;
        bool used = false;
        try
        {
            if (replaced) { active?.Stop(); shadow.Use(); used = true; }
            // The engine's projection and modelview are copied to 16 values before the matrix
            // products are computed from them.
            float[] projection = SnapshotMatrix(api.Render.CurrentProjectionMatrix);
            float[] modelView = SnapshotMatrix(api.Render.CurrentModelviewMatrix);
            shadow.Uniform("origin", 0f, 0f, 0f);
            // The shader gets projection times modelview times this frame's model matrix, with
            // origin set to zero because the offset is already in the model matrix.
            shadow.UniformMatrix("mvpMatrix", Mat4f.Mul(new float[16], projection,
                Mat4f.Mul(new float[16], modelView, FrameModelMatrix((float)dx, (float)dy, (float)dz))));
            shadow.Uniform("subpixelPaddingX", 0f);
            shadow.Uniform("subpixelPaddingY", 0f);
            api.Render.GLEnableDepthTest();
            api.Render.GlEnableCullFace();
            api.Render.RenderMultiTextureMesh(mesh, "tex2d");
        }
        catch (Exception exception)
        {
            // A failed shadow draw turns off only the shadow passes; the main pass keeps drawing.
            shadowRenderFailed = true;
            api.Logger.Error("[GondolaCableCar] Disabled failed large-structure shadow renderer at {0}: {1}", position, exception);
        }
        finally
        {
            if (used) shadow.Stop();
            if (replaced) active?.Use();
        }
    }

    /// <summary>
    /// This composes projection times modelview times the yaw model matrix, as RenderShadow does
    /// when there is no roll pivot, but with an explicit yaw.
    /// </summary>
    internal static float[] BuildShadowMvp(float[] projectionMatrix, float[] modelViewMatrix,
        float dx, float dy, float dz, float yaw = 0f)
    {
        float[] model = ModelMatrix(dx, dy, dz, yaw);
        float[] modelView = Mat4f.Mul(new float[16], modelViewMatrix, model);
        return Mat4f.Mul(new float[16], projectionMatrix, modelView);
    }

    internal static float[] SnapshotMatrix(float[] source)
    {
        float[] snapshot = new float[16];
        // If the source is shorter than 16, the remaining entries stay zero; if it is longer, the
        // extra entries are dropped.
        Array.Copy(source, snapshot, Math.Min(source.Length, snapshot.Length));
        return snapshot;
    }

    private static float[] ModelMatrix(float dx, float dy, float dz, float yaw)
    {
        var model = new Matrixf().Identity().Translate(dx, dy, dz);
        if (yaw != 0f)
            model.Translate(.5f, 0f, .5f).RotateY(yaw).Translate(-.5f, 0f, -.5f);
        return model.Values;
    }

    private float[] FrameModelMatrix(float dx, float dy, float dz)
    {
        if (rollPivot == null) return ModelMatrix(dx, dy, dz, frameYaw);
        // With a roll pivot, the frame angle becomes a rotation about X at the pivot. The model is
        // first turned into its own heading, so the pivot and the roll axis follow the model's
        // rotation, and the heading is turned back afterwards.
        return new Matrixf().Identity().Translate(dx + .5f, dy, dz + .5f).RotateY(rollHeading)
            .Translate(rollPivot.X, rollPivot.Y, rollPivot.Z).RotateX(frameYaw)
            .Translate(-rollPivot.X, -rollPivot.Y, -rollPivot.Z).RotateY(-rollHeading)
            .Translate(-.5f, 0f, -.5f).Values;
    }

    public void Dispose()
    {
        // Repeated calls do nothing, and each stage is unregistered only if its flag shows it was
        // registered.
        if (disposed) return;
        disposed = true;
        glassRenderer?.Dispose(); glassRenderer = null;
        if (registered)
        {
            api.Event.UnregisterRenderer(this, glassPass ? EnumRenderStage.AfterOIT : EnumRenderStage.Opaque);
            registered = false;
        }
        if (shadowFarRegistered)
        {
            api.Event.UnregisterRenderer(this, EnumRenderStage.ShadowFar);
            shadowFarRegistered = false;
        }
        if (shadowNearRegistered)
        {
            api.Event.UnregisterRenderer(this, EnumRenderStage.ShadowNear);
            shadowNearRegistered = false;
        }
        mesh?.Dispose(); mesh = null;
    }

    internal static Shape GlassShape(Shape source, HashSet<string> glass, bool keepGlass)
    {
        // Each face is either kept or replaced with null, depending on whether its texture key,
        // with a leading '#' removed, is in the glass set. A face is kept when that answer matches
        // keepGlass.
        Shape result = source.Clone();
        foreach (ShapeElement element in result.Elements) FilterFaces(element);
        return result;

        void FilterFaces(ShapeElement element)
        {
            if (element.FacesResolved != null)
            {
                element.FacesResolved = element.FacesResolved.Select(face =>
                {
                    if (face == null || glass.Contains(face.Texture?.TrimStart('#') ?? "") != keepGlass) return null;
                    // Kept faces are rebuilt with their own copies of the UV and wind arrays, so
                    // the glass and non-glass shapes share no face objects with each other or with
                    // the source.
                    return new ShapeElementFace
                    {
                        Texture = face.Texture,
                        Uv = face.Uv?.ToArray(),
                        Rotation = face.Rotation,
                        Enabled = face.Enabled,
                        Glow = face.Glow,
                        ReflectiveMode = face.ReflectiveMode,
                        WindMode = face.WindMode?.ToArray(),
                        WindData = face.WindData?.ToArray(),
                    };
                }).ToArray();
            }
            if (element.Children != null)
                foreach (ShapeElement child in element.Children) FilterFaces(child);
        }
    }
}
