/*
 * Builds extruder block meshes from a shape asset plus extra textured quads listed in the same
 * JSON under ExtruderSurfaces. Load tesselates the shape and reads the asset text again for the
 * surfaces. It converts them through the block's texture source, appends them, and can rotate the
 * result about the block centre around the Y axis. Surfaces turns each four-vertex surface into
 * one quad of the mesh.
 */
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

static class CableExtruderModelMesh
{
    /// <summary>
    /// Case-insensitive matching lets "extruderSurfaces" in the asset fill ExtruderSurfaces.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    { PropertyNameCaseInsensitive = true };

    internal sealed class Surface
    {
        public string Name { get; set; } = "";
        public string Texture { get; set; } = "";
        public float[][] Vertices { get; set; } = Array.Empty<float[]>();
        public float[][] Uv { get; set; } = Array.Empty<float[]>();
        public float[] Normal { get; set; } = Array.Empty<float>();
    }

    private sealed class Model
    {
        public Surface[] ExtruderSurfaces { get; set; } = Array.Empty<Surface>();
    }

    /// <summary>
    /// A null deserialization result throws; JSON without the property yields the empty default
    /// array.
    /// </summary>
    internal static Surface[] Read(string json) =>
        JsonSerializer.Deserialize<Model>(json, JsonOptions)?.ExtruderSurfaces ??
            throw new InvalidOperationException("Extruder surface model is missing.");

    internal static MeshData Load(ICoreClientAPI api, Block block, string name, float rotation = 0f)
    {
        var location = new AssetLocation("gondolacablecar",
            "shapes/block/" + name + ".json");
        var shape = Shape.TryGet(api, location) ??
            throw new InvalidOperationException("Extruder shape is missing: " + name);
        api.Tesselator.TesselateShape(block, shape, out MeshData mesh);
        var textures = api.Tesselator.GetTextureSource(block);
        mesh.AddMeshData(Surfaces(
            Read(api.Assets.Get(location).ToText()),
            code => textures[code] ?? throw new InvalidOperationException(
                "Extruder texture is missing: " + code)));
        // Rotation is in degrees, converted to radians and applied around Y only; 0 skips the
        // rotation.
        if (rotation != 0f)
            mesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0f, rotation * GameMath.DEG2RAD, 0f);
        return mesh;
    }

    internal static MeshData Surfaces(
        Surface[] surfaces,
        Func<string, TextureAtlasPosition> texture
    )
    {
        // Capacity is four vertices and six indices per surface, one quad each.
        var mesh = new MeshData(
            surfaces.Length * 4,
            surfaces.Length * 6,
            false, true, true, true)
            .WithXyzFaces().WithColorMaps().WithRenderpasses();
        foreach (var surface in surfaces)
        {
            // Every surface must be exactly four vertices, four UV pairs and a three-component
            // normal, or it throws.
            if (surface.Vertices.Length != 4 ||
                surface.Uv.Length != 4 ||
                surface.Normal.Length != 3)
                throw new InvalidOperationException(
                    "Invalid extruder surface: " + surface.Name);
            Vec3f normal = new(
                surface.Normal[0], surface.Normal[1], surface.Normal[2]);
            BlockFacing facing = BlockFacing.FromNormal(normal);
            var atlas = texture(surface.Texture) ??
                throw new InvalidOperationException(
                    "Extruder texture is missing: " + surface.Texture);
            int offset = mesh.VerticesCount;
            int packedNormal = VertexFlags.PackNormal(normal);
            // Vertex coordinates are in block pixels (16 per block) and UVs run 0 to 16 across the
            // atlas rectangle; e.g. u 8 with x1 0.2 and x2 0.3 gives 0.25.
            const float pixels = 1f / 16f;
            const float uv = 1f / 16f;
            for (int i = 0; i < 4; i++)
            {
                var vertex = surface.Vertices[i];
                var coordinate = surface.Uv[i];
                if (vertex.Length != 3 || coordinate.Length != 2)
                    throw new InvalidOperationException(
                        "Invalid extruder vertex: " + surface.Name);
                mesh.AddWithFlagsVertex(
                    vertex[0] * pixels, vertex[1] * pixels, vertex[2] * pixels,
                    atlas.x1 + (atlas.x2 - atlas.x1) * coordinate[0] * uv,
                    atlas.y1 + (atlas.y2 - atlas.y1) * coordinate[1] * uv,
                    -1, packedNormal);
            }
            // Indexes the four vertices just added, starting at offset, as one quad.
            mesh.AddQuadIndices(offset);
            mesh.AddTextureId(atlas.atlasTextureId);
            mesh.AddXyzFace((byte)(facing.Index + 1));
            mesh.AddColorMapIndex((byte)0, (byte)0, false);
            mesh.AddRenderPass((short)0);
        }
        return mesh;
    }
}
