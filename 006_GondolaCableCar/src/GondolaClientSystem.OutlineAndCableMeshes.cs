/*
 * Builds and draws the client-side meshes for cable routes and for the tinted outlines of
 * structures. BuildStructureOutline walks a shape's element tree through Outline, adding an
 * outline box for each element that is large enough. Each box is carried through its own matrix
 * and every parent matrix, then turned about the vertical axis through the block centre. A shared
 * counter caps how many boxes the whole shape gets. BuildCableMesh uploads a tube for a point list
 * into a CachedCableRoute, which owns those mesh refs until it is disposed.
 * RenderStructureOutlineMesh draws an outline mesh at a block position as translucent geometry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vec3d = Vintagestory.API.MathTools.Vec3d;
using Vec4f = Vintagestory.API.MathTools.Vec4f;

namespace GondolaCableCar;

internal sealed partial class GondolaClientSystem : IRenderer, IDisposable
{
    private void RenderStructureOutlineMesh(MeshRef mesh, BlockPos target, int color)
    {
        // A texture id of zero means the texture has not been loaded yet, so it is loaded once and
        // reused on later calls.
        if (cableTextureId == 0)
        {
            cableTextureId = api.Render.GetOrLoadTexture(
                new AssetLocation("game", "textures/block/metal/sheet-plain/iron1.png")
            );
        }
        var camera = api.World.Player.Entity.CameraPos;
        var shader = api.Render.PreparedStandardShader(
            target.X,
            target.Y,
            target.Z,
            null
        );
        shader.Tex2D = cableTextureId;
        shader.AlphaTest = 0f;
        shader.NormalShaded = 0;
        shader.RgbaTint = StructureOutlineTint(color);
        shader.FogMinIn = api.Render.FogMin;
        shader.FogDensityIn = api.Render.FogDensity;
        shader.RgbaFogIn = api.Render.FogColor;
        // The translation is the target minus the camera position, so the mesh is placed relative
        // to the camera, to match the origin-based camera matrix set below.
        shader.ModelMatrix = new Matrixf()
            .Identity()
            .Translate(
                (float)(target.X - camera.X),
                (float)(target.Y - camera.Y),
                (float)(target.Z - camera.Z)
            )
            .Values;
        shader.ViewMatrix = api.Render.CameraMatrixOriginf;
        shader.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
        api.Render.GLEnableDepthTest();
        // Depth testing stays on so terrain can hide the outline, but depth writes are off so the
        // translucent outline does not block later draws; culling is off so back faces are drawn
        // too.
        api.Render.GLDepthMask(false);
        api.Render.GlDisableCullFace();
        api.Render.GlToggleBlend(true, EnumBlendMode.Standard);
        try
        {
            api.Render.RenderMesh(mesh);
        }
        finally
        {
            // The finally block restores blending, culling and depth writes even if RenderMesh
            // throws, and only then stops the shader.
            api.Render.GlToggleBlend(false);
            api.Render.GlEnableCullFace();
            api.Render.GLDepthMask(true);
            shader.Stop();
        }
    }
    /// <summary>
    /// The match is on exact packed values: only the two listed colors get green or amber, and any
    /// other value falls through to red, all at 0.9 alpha.
    /// </summary>
    internal static Vec4f StructureOutlineTint(int color) =>
        color switch
        {
            var fittable when fittable == ColorUtil.ToRgba(255, 32, 255, 32) =>
                new Vec4f(.12f, 1, .12f, .9f),
            var incomplete when incomplete == ColorUtil.ToRgba(255, 255, 210, 32) =>
                new Vec4f(1, .82f, .12f, .9f),
            _ => new Vec4f(1, .08f, .08f, .9f)
        };
    /// <summary>
    /// Revision records which version of the route these meshes were built from; Dispose frees
    /// every mesh and then empties the list.
    /// </summary>
    private sealed class CachedCableRoute : IDisposable
    {
        internal List<CachedCableMesh> Meshes { get; } = [];
        internal CachedCableRoute(long revision) => Revision = revision;
        internal long Revision { get; }
        public void Dispose()
        {
            foreach (var item in Meshes) item.Mesh.Dispose();
            Meshes.Clear();
        }
    }
    private sealed record CachedCableMesh(MeshRef Mesh, Vec3d Origin, Vec3d Midpoint, double VisibleRange);
    internal static MeshData BuildStructureOutline(
        ShapeElement[] elements,
        double angleDegrees,
        float minimumFeatureSize = .4f,
        int maximumElements = 192,
        float minimumThickness = .025f
    )
    {
        var mesh = new MeshData(4096, 8192, false, true, true, true);
        var radians = angleDegrees * Math.PI / 180;
        var cosine = Math.Cos(radians);
        var sine = Math.Sin(radians);
        // The count is passed by ref through every top-level element and child, so maximumElements
        // caps the whole shape, not each branch.
        var count = 0;
        foreach (var element in elements)
            Outline(
                element,
                Array.Empty<float[]>(),
                ref mesh,
                minimumFeatureSize,
                minimumThickness,
                ref count,
                maximumElements,
                cosine,
                sine
            );
        return mesh;
    }
    private void BuildCableMesh(
        IReadOnlyList<Vec3d> points,
        ref CachedCableRoute result
    )
    {
        // The origin is the block corner that contains the first point, and the diameter is halved
        // to give the tube's radius.
        var origin = new Vec3d(
            Math.Floor(points[0].X),
            Math.Floor(points[0].Y),
            Math.Floor(points[0].Z)
        );
        var mesh = api.Render.UploadMesh(
            BuildCableTube(points, origin, config.CableDiameterBlocks * 0.5)
        );
        // VisibleRange adds half the chord length to RenderRange, because the midpoint is at most
        // that far from either endpoint; endpoints 40 apart with RenderRange 100 give 120.
        result.Meshes.Add(new(
            mesh,
            origin,
            (points[0] + points[^1]) * 0.5,
            RenderRange + points[0].DistanceTo(points[^1]) * 0.5
        ));
    }
    private static void Outline(
        ShapeElement element,
        IReadOnlyList<float[]> parents,
        ref MeshData mesh,
        float minimumFeatureSize,
        float minimumThickness,
        ref int count,
        int maximumElements,
        double cosine,
        double sine
    )
    {
        // The element's own matrix comes first, then its ancestors from nearest to root, so
        // applying them in list order moves a vertex from local space to shape space.
        var matrices = new List<float[]>
        {
            element.GetLocalTransformMatrix(0)
        };
        matrices.AddRange(parents);
        // Elements without at least three From and To values add no box, but their children are
        // still visited.
        if (element.From is [_, _, _, ..] && element.To is [_, _, _, ..])
        {
            // Shape coordinates are in sixteenths of a block, so From 0 and To 8 give 0.5.
            var dx = (float)Math.Abs(element.To[0] - element.From[0]) / 16;
            var dy = (float)Math.Abs(element.To[1] - element.From[1]) / 16;
            var dz = (float)Math.Abs(element.To[2] - element.From[2]) / 16;
            var thickness = Math.Min(dx, Math.Min(dy, dz));
            if (
                Math.Max(dx, Math.Max(dy, dz)) >= minimumFeatureSize
                && thickness >= minimumThickness
            )
            {
                // The counter goes up for every element that qualifies, even past the cap, but
                // only the first maximumElements of them add a box.
                var index = count++;
                if (index < maximumElements)
                {
                    var start = mesh.VerticesCount;
                    // The last argument is capped at half the element's thickest-allowed side, so
                    // a thickness of .025 gives .0125 instead of 1/64.
                    AddOutlineBox(
                        mesh,
                        new BlockPos(0, 0, 0),
                        new Vec3d(),
                        -1,
                        new Cuboidf(0, 0, 0, dx, dy, dz),
                        Math.Min(1f / 64, thickness / 2)
                    );
                    // Only the vertices this call appended, from start onward, are transformed, so
                    // earlier boxes are left as they were.
                    for (var i = start; i < mesh.VerticesCount; i++)
                    {
                        var vertex = new[]
                        {
                            mesh.xyz[i * 3],
                            mesh.xyz[i * 3 + 1],
                            mesh.xyz[i * 3 + 2],
                            1f
                        };
                        foreach (var transform in matrices)
                            vertex = Mat4f.MulWithVec4(transform, vertex);
                        // Rotation is about x = z = .5. At 90 degrees (cos 0, sin 1), the point
                        // (1, y, .5) gives x = .5 and z = 0, so it ends at (.5, y, 1).
                        var x = vertex[0] - .5;
                        var z = vertex[2] - .5;
                        mesh.xyz[i * 3] = (float)(.5 + x * cosine - z * sine);
                        mesh.xyz[i * 3 + 1] = vertex[1];
                        mesh.xyz[i * 3 + 2] = (float)(.5 + x * sine + z * cosine);
                    }
                }
            }
        }

        // Children get this element's matrix list even when this element added no box, so they
        // still inherit its transform.
        if (element.Children is { } children)
        {
            foreach (var child in children)
                Outline(
                    child,
                    matrices,
                    ref mesh,
                    minimumFeatureSize,
                    minimumThickness,
                    ref count,
                    maximumElements,
                    cosine,
                    sine
                );
        }
    }
}
