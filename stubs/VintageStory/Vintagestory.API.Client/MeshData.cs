// Stand-in of the game's type Vintagestory.API.Client.MeshData: mesh data: vertices are kept, nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Client
{
    public class MeshData
    {
        public int[] Rgba2;
        public int[] Normals;
        public int NormalsCount;
        public CustomMeshDataPartInt CustomInts;
        public CustomMeshDataPartFloat CustomFloats;
        public EnumDrawMode mode = EnumDrawMode.Triangles;
        public byte[] XyzFaces = Array.Empty<byte>();
        public byte[] ColorMapIds = Array.Empty<byte>();
        public void SetMode(EnumDrawMode mode) { this.mode = mode; }
        /// <summary>
        /// The colour is dropped here and no Rgba is kept, unlike the game, which stores it with
        /// the vertex.
        /// </summary>
        public void AddVertex(float x, float y, float z, float u, float v, int color) { AddVertexSkipTex(x, y, z, color); Uv = Uv.Concat(new[] { u, v }).ToArray(); }
        public void AddWithFlagsVertex(float x, float y, float z, float u, float v, int color, int flags) { AddVertex(x, y, z, u, v, color); Flags = (Flags ?? Array.Empty<int>()).Concat(new[] { flags }).ToArray(); FlagsCount++; }
        public void AddIndex(int index) { Indices = Indices.Concat(new[] { index }).ToArray(); IndicesCount++; }
        public void AddIndices(params int[] indices) { foreach (var i in indices) AddIndex(i); }
        public void AddQuadIndices(int offset) => AddIndices(offset, offset + 1, offset + 2, offset, offset + 2, offset + 3);
        public void AddTextureId(int textureId) { TextureIds = (TextureIds ?? Array.Empty<int>()).Concat(new[] { textureId }).ToArray(); }
        public void AddXyzFace(byte faceIndex) { XyzFaces = XyzFaces.Concat(new[] { faceIndex }).ToArray(); }
        public void AddColorMapIndex(byte climateMapIndex, byte seasonMapIndex, bool frostable = false) { ColorMapIds = ColorMapIds.Concat(new[] { climateMapIndex, seasonMapIndex }).ToArray(); }
        public void AddRenderPass(short renderPass) { RenderPassesAndExtraBits = RenderPassesAndExtraBits.Concat(new[] { renderPass }).ToArray(); }
        public float[] xyz = Array.Empty<float>();
        public float[] Uv = Array.Empty<float>();
        public int[] Indices = Array.Empty<int>();
        public int VerticesCount;
        public int IndicesCount;
        public int[] TextureIds;
        public byte[] TextureIndices;
        public int[] Flags;
        public int FlagsCount;
        public short[] RenderPassesAndExtraBits = Array.Empty<short>();
        public void AddVertexSkipTex(float x, float y, float z, int color = -1)
        {
            xyz = xyz.Concat(new[] { x, y, z }).ToArray();
            VerticesCount++;
        }
        /// <summary>Applies a model transform (scale and rotation about the origin, then translation) to the vertices.</summary>
        public MeshData ModelTransform(ModelTransform transform)
        {
            transform.EnsureDefaultValues();
            var o = transform.Origin;
            var m = new Matrixf().Translate(o.X, o.Y, o.Z)
                .Translate(transform.Translation.X, transform.Translation.Y, transform.Translation.Z)
                .RotateXDeg(transform.Rotation.X).RotateYDeg(transform.Rotation.Y).RotateZDeg(transform.Rotation.Z)
                .Scale(transform.ScaleXYZ.X, transform.ScaleXYZ.Y, transform.ScaleXYZ.Z)
                .Translate(-o.X, -o.Y, -o.Z);
            return MatrixTransform(m.Values);
        }
        public MeshData MatrixTransform(float[] matrix)
        {
            var a = (float[])xyz.Clone();
            var m = new Matrixf(matrix);
            for (int i = 0; i + 2 < a.Length; i += 3)
            {
                var v = m.TransformVector(new Vec4f(a[i], a[i + 1], a[i + 2], 1));
                a[i] = v.X; a[i + 1] = v.Y; a[i + 2] = v.Z;
            }
            xyz = a;
            return this;
        }
        public MeshData Rotate(float radX, float radY, float radZ) => Rotate(new Vec3f(0.5f, 0.5f, 0.5f), radX, radY, radZ);
        public MeshData Scale(float x, float y, float z) => Scale(new Vec3f(0.5f, 0.5f, 0.5f), x, y, z);
        public MeshData() { }
        public MeshData(bool initialiseArrays) { }
        public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true) { }
        /// <summary>
        /// This clone is shallow and shares its arrays with the original, unlike the game, which
        /// copies them.
        /// </summary>
        public MeshData Clone() => (MeshData)MemberwiseClone();
        public void AddMeshData(MeshData data)
        {
            // Only positions, UVs and indices are merged here; flags, texture ids, faces, colour
            // maps and render passes of the added mesh are lost.
            if (data == null) return;
            xyz = xyz.Concat(data.xyz).ToArray(); Uv = Uv.Concat(data.Uv).ToArray();
            Indices = Indices.Concat(data.Indices.Select(i => i + VerticesCount)).ToArray();
            VerticesCount += data.VerticesCount; IndicesCount += data.IndicesCount;
        }
        public void AddMeshData(MeshData data, float xOffset, float yOffset, float zOffset) => AddMeshData(data?.Clone().Translate(xOffset, yOffset, zOffset));
        public MeshData Translate(float x, float y, float z) { var a = (float[])xyz.Clone(); for (int i = 0; i + 2 < a.Length; i += 3) { a[i] += x; a[i + 1] += y; a[i + 2] += z; } xyz = a; return this; }
        public MeshData Translate(Vec3f v) => Translate(v.X, v.Y, v.Z);
        /// <summary>
        /// These return the mesh unchanged, unlike the game, which rotates or scales the vertices
        /// about the origin.
        /// </summary>
        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ) => this;
        public MeshData Scale(Vec3f origin, float x, float y, float z) => this;
        public int VerticesPerFace = 4;
        /// <summary>
        /// These allocate nothing here and just return the mesh.
        /// </summary>
        public MeshData WithRenderpasses() => this;
        public MeshData WithXyzFaces() => this;
        public MeshData WithColorMaps() => this;
        public void Dispose() { }
    }
}
