/*
 * Builds the client meshes for a placed large tool rack: the rack body first, then one mesh for
 * each displayed tool. The body shape is picked from the item code and tessellated. It is then
 * narrowed for two wall cells and pushed 0.1 along Z. Each tool mesh is taken from the
 * collectible's contained-mesh interface or from the tessellator. It is then transformed, shrunk
 * and turned, and handed to Fit, which scales it into its slot's box and moves it into place. If
 * the rack, visuals or shape are missing, the result is an empty list, and a failing tool is
 * logged and left out.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class LargeToolRackRenderMesh
{
    /// <summary>
    /// The returned list is never null; its first entry is the body and the tool meshes follow in
    /// visual order, with any that fail dropped.
    /// </summary>
    internal static IReadOnlyList<MeshData> Build(ICoreClientAPI api, LargeHouseModulePlacement placed)
    {
        var meshes = new List<MeshData>();
        ItemStack rack = LargeToolRackFurniture.DisplayRack(api, placed.ItemCode);
        // Both lookups must succeed before anything is drawn; the 3 passed here matches the three
        // slots that Fit accepts.
        if (rack == null ||
            !LargeToolRackFurniture.TryVisuals(
                placed.RackTools,
                out IReadOnlyList<LargeToolRackFurniture.Visual> visuals,
                3))
        {
            return meshes;
        }
        // Only the gold rack code has its own shape; every other code uses the cabintoolrack
        // shape.
        string rackShape = placed.ItemCode == "gondolacablecar:toolrack-gold"
            ? "toolrack-gold"
            : "cabintoolrack";
        Shape source = Shape.TryGet(
            api,
            "gondolacablecar:shapes/item/" + rackShape + ".json")?.Clone();
        if (source == null)
        {
            return meshes;
        }
        MeshData body;
        // An item-backed rack is tessellated with the item's own textures; otherwise the textures
        // are resolved from the same shape file through a ShapeTextureSource.
        if (rack.Item != null)
        {
            api.Tesselator.TesselateShape(
                rack.Item,
                source,
                out body);
        }
        else
        {
            api.Tesselator.TesselateShape(
                "Large interior toolrack",
                source,
                out body,
                new ShapeTextureSource(
                    api,
                    source,
                    new AssetLocation(
                        "gondolacablecar:shapes/item/" + rackShape + ".json")),
                default(Vec3f),
                0);
        }
        // The two cell checks are independent, and a rack in any other cell keeps its full body
        // width.
        if (placed.Cell == LargeHouseWallFixtures.RackCell)
        {
            TrimBalconyBody(body);
        }
        if (placed.Cell == LargeHouseWallFixtures.InteriorRackCell)
        {
            TrimInteriorBody(body);
        }
        // The body moves 0.1 forward in Z, and Fit later puts each tool's back face at 0.1015625,
        // just in front of that offset.
        body.Translate(0, 0, 0.1f);
        meshes.Add(body);
        foreach (LargeToolRackFurniture.Visual visual in visuals)
        {
            ItemStack tool = LargeToolRackFurniture.DisplayTool(api, visual, false);
            if (tool == null)
            {
                continue;
            }
            try
            {
                MeshData data;
                // A mesh source is tried in this order: the collectible's IContainedMeshSource,
                // then its item, then its block.
                IContainedMeshSource meshSource = tool.Collectible
                    .GetCollectibleInterface<IContainedMeshSource>();
                if (meshSource != null)
                {
                    MeshData generated = meshSource.GenMesh(
                        new DummySlot(tool),
                        api.BlockTextureAtlas,
                        new BlockPos(0));
                    if (generated == null)
                    {
                        continue;
                    }
                    // The transforms below change only this copy, not the mesh that GenMesh
                    // returned.
                    data = generated.Clone();
                }
                else if (tool.Item != null)
                {
                    api.Tesselator.TesselateItem(
                        tool.Item,
                        out data);
                }
                else
                {
                    api.Tesselator.TesselateBlock(
                        tool.Block,
                        out data);
                }
                // The order matters: the rack's model transform comes first, then a uniform 0.6
                // shrink about the block centre, then quarter turns about Y and Z.
                data.ModelTransform(GondolaAttachmentGeometry.ToolRackTransform(tool));
                data.Scale(
                    new Vec3f(0.5f, 0.5f, 0.5f),
                    0.6f,
                    0.6f,
                    0.6f);
                data.Rotate(
                    new Vec3f(0.5f, 0.5f, 0.5f),
                    0f,
                    (float)(System.Math.PI / 2d),
                    (float)(System.Math.PI / 2d));

                string path = tool.Collectible.Code.Path;
                // Chisels and soldering irons get an extra half turn about X, and bug nets a half
                // turn about Y, after the common rotation.
                if (path.StartsWith("chisel-", StringComparison.Ordinal) ||
                    path.StartsWith("solderingiron", StringComparison.Ordinal))
                {
                    data.Rotate(
                        new Vec3f(0.5f, 0.5f, 0.5f),
                        (float)Math.PI,
                        0f,
                        0f);
                }
                if (path.StartsWith("bugnet", StringComparison.Ordinal))
                {
                    data.Rotate(
                        new Vec3f(0.5f, 0.5f, 0.5f),
                        0f,
                        (float)Math.PI,
                        0f);
                }
                // A mesh that Fit rejects, such as a flat or empty one, is dropped without a
                // warning.
                if (Fit(data, visual.Slot))
                {
                    meshes.Add(data);
                }
            }
            catch (Exception ex)
            {
                // An exception skips only this tool; the body and the other tools are still
                // returned.
                api.Logger.Warning(
                    "[GondolaCableCar] Large toolrack display skipped {0}: {1}",
                    tool.Collectible.Code,
                    ex.Message);
            }
        }
        return meshes;
    }

    /// <summary>
    /// Fit never enlarges a mesh: it scales it uniformly into a 0.75 × 1.4 × 0.275 box and then
    /// places it. For example, a mesh 1.5 wide, 0.7 tall and 0.2 deep gives the ratios 0.5, 2 and
    /// 1.375, so the scale is 0.5. In slot 2 the mesh is then centred at x = 0.8, its top sits at
    /// 0.78 and its back at 0.1015625.
    /// </summary>
    internal static bool Fit(MeshData data, int slot)
    {
        if (slot < 0 || slot >= 3 ||
            !Bounds(data, out Vec3f min, out Vec3f max))
        {
            return false;
        }
        // Bounds succeeds only when every extent is positive, so none of these divisions can be by
        // zero.
        float scale = Math.Min(
            1f,
            Math.Min(
                0.75f / (max.X - min.X),
                Math.Min(
                    1.4f / (max.Y - min.Y),
                    0.275f / (max.Z - min.Z))));
        if (!float.IsFinite(scale) || scale <= 0f)
        {
            return false;
        }
        // Scaling about the origin also moves the mesh, so the bounds are measured again before it
        // is translated.
        data.Scale(new Vec3f(), scale, scale, scale);
        if (!Bounds(data, out min, out max))
        {
            return false;
        }
        data.Translate(
            0.2f + slot * 0.3f - (min.X + max.X) / 2f,
            0.78f - max.Y,
            0.1015625f - min.Z);
        return true;
    }

    /// <summary>
    /// The body is narrowed to 81.25% about x = 0.5, so a span from 0 to 1 becomes 0.09375 to
    /// 0.90625.
    /// </summary>
    internal static void TrimBalconyBody(MeshData body)
    {
        body.Scale(new Vec3f(0.5f, 0, 0), 0.8125f, 1f, 1f);
    }

    /// <summary>
    /// The body is narrowed to 85% about x = 0.5, so a span from 0 to 1 becomes 0.075 to 0.925.
    /// </summary>
    internal static void TrimInteriorBody(MeshData body) =>
        body.Scale(new Vec3f(0.5f, 0, 0), 0.85f, 1f, 1f);

    /// <summary>
    /// Bounds scans the xyz triples of the vertices. It returns false when there are no vertices,
    /// when the array is too short, when any coordinate is not finite, or when the mesh has zero
    /// extent on any axis. In those cases min and max are only partly filled and must not be used.
    /// </summary>
    private static bool Bounds(MeshData data, out Vec3f min, out Vec3f max)
    {
        min = new Vec3f(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        max = new Vec3f(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
        if (data.VerticesCount <= 0 || data.xyz == null ||
            data.xyz.Length < data.VerticesCount * 3)
        {
            return false;
        }
        for (int i = 0; i < data.VerticesCount * 3; i += 3)
        {
            float x = data.xyz[i];
            float y = data.xyz[i + 1];
            float z = data.xyz[i + 2];
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z))
            {
                return false;
            }
            min.X = Math.Min(min.X, x);
            min.Y = Math.Min(min.Y, y);
            min.Z = Math.Min(min.Z, z);
            max.X = Math.Max(max.X, x);
            max.Y = Math.Max(max.Y, y);
            max.Z = Math.Max(max.Z, z);
        }
        return max.X > min.X && max.Y > min.Y && max.Z > min.Z;
    }
}
