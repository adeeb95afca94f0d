/*
 * Draws the large cabin entity from shared meshes, placing each part by a cabin matrix from
 * LargeCabinSway relative to the camera, times a part matrix for door, lever or grip movement. The
 * opaque pass draws opaque meshes, or in a shadow pass feeds them to the shadow-map shader; the
 * pass after OIT draws glass with blending and depth writes off. An error in model drawing
 * disposes the meshes and stops drawing for good, while a shadow error stops only shadows.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

public sealed class LargeCabinRenderer(Entity entity, ICoreClientAPI api) : EntityRenderer(entity, api)
{
    private readonly EntityLargeGondolaCabin cabin = (EntityLargeGondolaCabin)entity;
    private LargeCabinModelMeshes? models;
    private readonly LargeCabinDoorAnimation animation = new();
    private readonly LargeCabinLeverAnimation lever = new();
    /// <summary>
    /// Scratch matrices reused every frame; ModelMatrix writes into local and matrix.
    /// </summary>
    private readonly Matrixf house = new(), local = new(), matrix = new();
    private readonly float[] projection = new float[16], view = new float[16];
    private readonly float[] shadowView = new float[16], mvp = new float[16];
    /// <summary>
    /// The failure flags are never reset once set.
    /// </summary>
    private bool disposed, failed, shadowFailed;

    public override void DoRender3DOpaque(float dt, bool isShadowPass)
    {
        if (!Prepare()) return;
        if (isShadowPass) RenderShadow();
        else RenderStandard(false);
    }

    public override void DoRender3DAfterOIT(float dt, bool isShadowPass)
    {
        if (isShadowPass || !Prepare()) return;
        RenderStandard(true);
    }

    private bool Prepare()
    {
        if (disposed || failed || capi.World.Player?.Entity is not { } player) return false;
        // Meshes are acquired once from the build stored in the cabin's watched attributes; a read
        // or build error disables the renderer.
        try { models ??= LargeCabinModelMeshes.Acquire(capi, CabinBuildCodec.Read(cabin.WatchedAttributes, "large-gondola-cabin")); }
        catch (Exception error) { Fail(error); return false; }
        var eye = player.CameraPos;
        // Cabin position is taken relative to the camera, matching the origin-based view matrix
        // set in RenderStandard.
        _ = LargeCabinSway.Start(house, cabin,
            (float)(cabin.Pos.X - eye.X), (float)(cabin.Pos.InternalY - eye.Y), (float)(cabin.Pos.Z - eye.Z),
            cabin.Pos.Yaw);
        // Prepare runs in each render method, so animations advance on each call.
        animation.Update(cabin.HouseDoors, capi.World.ElapsedMilliseconds);
        lever.Update(cabin.WatchedAttributes.GetInt("largeRouteDirection"), capi.World.ElapsedMilliseconds);
        return true;
    }

    private float[] ModelMatrix(LargeCabinModelPart part)
    {
        // Grip jaws drop by 1 minus extension (.25 gives -.75); the grip pad is scaled in Y about
        // 10.32 by (.29 + extension) / 1.29, full height at 1 and about .22 at 0.
        var partMatrix = part == LargeCabinModelPart.CaptainLever ?
            LargeCabinLeverAnimation.LocalMatrix(local, lever.Value) :
            part is LargeCabinModelPart.GripJaws or LargeCabinModelPart.GripPad ?
            part == LargeCabinModelPart.GripJaws ?
                local.Identity().Translate(0, (float)System.Math.Clamp(cabin.WatchedAttributes.GetDouble("largeGripExtension"), 0, 1) - 1, 0).Values :
                local.Identity().Translate(0, 10.32f, 0)
                    .Scale(1, (.29f + (float)System.Math.Clamp(cabin.WatchedAttributes.GetDouble("largeGripExtension"), 0, 1)) / 1.29f, 1)
                    .Translate(0, -10.32f, 0).Values :
            LargeCabinDoorAnimation.LocalMatrix(local, part, animation.Openness(part));
        // Returns matrix.Values, rewritten by the next call, so each result is used before the
        // next part is asked for.
        return Mat4f.Mul(matrix.Values, house.Values, partMatrix);
    }

    private void RenderStandard(bool glass)
    {
        var shader = capi.Render.PreparedStandardShader(
            (int)cabin.Pos.X, (int)cabin.Pos.InternalY, (int)cabin.Pos.Z);
        try
        {
            shader.AlphaTest = .05f;
            shader.NormalShaded = 1;
            shader.RgbaTint = ColorUtil.WhiteArgbVec;
            shader.FogMinIn = capi.Render.FogMin;
            shader.FogDensityIn = capi.Render.FogDensity;
            shader.RgbaFogIn = capi.Render.FogColor;
            shader.ViewMatrix = capi.Render.CameraMatrixOriginf;
            shader.ProjectionMatrix = capi.Render.CurrentProjectionMatrix;
            capi.Render.GLEnableDepthTest();
            capi.Render.GlEnableCullFace();
            // Glass blends over earlier draws without writing depth.
            if (glass)
            {
                capi.Render.GLDepthMask(false);
                capi.Render.GlToggleBlend(true);
            }
            foreach (var piece in models!.Meshes)
            {
                var mesh = glass ? piece.Glass : piece.Opaque;
                if (mesh is null) continue;
                shader.ModelMatrix = ModelMatrix(piece.Part);
                capi.Render.RenderMultiTextureMesh(mesh, "tex");
            }
        }
        catch (Exception error) { Fail(error); }
        finally
        {
            // Restored in finally so later draws keep depth writes and no blending even after an
            // error.
            if (glass)
            {
                capi.Render.GLDepthMask(true);
                capi.Render.GlToggleBlend(false);
            }
            shader.Stop();
        }
    }

    private void RenderShadow()
    {
        if (shadowFailed) return;
        var original = capi.Render.CurrentActiveShader;
        var shader = capi.Render.GetEngineShader(EnumShaderProgram.Shadowmapshadow);
        // The shadow shader is switched in only when not already active; the earlier shader is
        // restored afterwards.
        var switched = !ReferenceEquals(original, shader);
        var used = false;
        try
        {
            if (switched)
            {
                original?.Stop();
                shader.Use();
                used = true;
            }
            Array.Copy(capi.Render.CurrentProjectionMatrix, projection, 16);
            Array.Copy(capi.Render.CurrentModelviewMatrix, view, 16);
            shader.Uniform("origin", 0f, 0f, 0f);
            shader.Uniform("subpixelPaddingX", 0f);
            shader.Uniform("subpixelPaddingY", 0f);
            capi.Render.GLEnableDepthTest();
            capi.Render.GlEnableCullFace();
            foreach (var piece in models!.Meshes)
            {
                if (piece.Opaque is null) continue;
                // Each part's transform is projection × modelview × part matrix.
                shader.UniformMatrix("mvpMatrix", Mat4f.Mul(mvp, projection,
                    Mat4f.Mul(shadowView, view, ModelMatrix(piece.Part))));
                capi.Render.RenderMultiTextureMesh(piece.Opaque, "tex2d");
            }
        }
        catch (Exception error)
        {
            shadowFailed = true;
            capi.Logger.Error("[GondolaCableCar] Huge cabin shadow rendering stopped for {0}: {1}", cabin.EntityId, error);
        }
        finally
        {
            if (used) shader.Stop();
            if (switched) original?.Use();
        }
    }

    private void Fail(Exception error)
    {
        // Only the first error is logged and disposes the meshes.
        if (failed) return;
        failed = true;
        models?.Dispose();
        models = null;
        capi.Logger.Error("[GondolaCableCar] Huge cabin model rendering stopped for {0}: {1}", cabin.EntityId, error);
    }

    public override void Dispose()
    {
        if (disposed) return;
        disposed = true;
        models?.Dispose();
        models = null;
    }
}
