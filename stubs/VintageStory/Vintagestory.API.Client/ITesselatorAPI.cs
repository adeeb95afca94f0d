// Stand-in of the game's type Vintagestory.API.Client.ITesselatorAPI: turns shapes into meshes (a shape's element boxes; the rest are empty).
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
    public interface ITesselatorAPI
    {
        /// <summary>
        /// This stub builds no geometry and only makes sure the mesh and its CustomInts exist,
        /// unlike the game, which tesselates the shape.
        /// </summary>
        void TesselateShapeWithJointIds(string typeForLogging, Shape shapeBase, ref MeshData modeldata, ITexPositionSource texSource, Vec3f rotation, int? quantityElements = null, string[] selectiveElements = null) { modeldata ??= new MeshData(); modeldata.CustomInts ??= new CustomMeshDataPartInt(); }
        /// <summary>
        /// This gives only box faces: the rotation, glow, colour maps, texture source and element
        /// filters are ignored.
        /// </summary>
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null, string[] selectionElements = null)
            => modeldata = Boxes(shapeBase);
        void TesselateShape(CollectibleObject collectible, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null, string[] selectionElements = null)
            => modeldata = Boxes(shape);
        /// <summary>
        /// These give an empty mesh, unlike the game, which builds the block's or item's geometry.
        /// </summary>
        void TesselateBlock(Block block, out MeshData modeldata) => modeldata = new MeshData();
        void TesselateShape(TesselationMetaData meta, Shape shapeBase, out MeshData modeldata) => modeldata = new MeshData();
        void TesselateItem(Item item, out MeshData modeldata) => modeldata = new MeshData();
        void TesselateItem(Item item, out MeshData modeldata, ITexPositionSource texSource) => modeldata = new MeshData();
        /// <summary>The block's textures: the stand-in draws nothing, so every code gives the atlas's unknown texture.</summary>
        ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false)
            => returnNullWhenMissing || this is not ICoreClientAPI capi ? null : new ShapeTextureSource(capi, null, block?.Code?.ToString());
        /// <summary>
        /// This stub always gives null for items.
        /// </summary>
        ITexPositionSource GetTextureSource(Item item, bool returnNullWhenMissing = false) => null;

        /// <summary>A quad for each face of each element's box (children inside their parent's from), in block units; unrotated, untextured.</summary>
        private static MeshData Boxes(Shape shape)
        {
            var mesh = new MeshData();
            void Add(ShapeElement[] elements, double ox, double oy, double oz)
            {
                foreach (var e in elements ?? Array.Empty<ShapeElement>())
                {
                    double x1 = ox + e.From[0], y1 = oy + e.From[1], z1 = oz + e.From[2], x2 = ox + e.To[0], y2 = oy + e.To[1], z2 = oz + e.To[2];
                    if (x1 != x2 && y1 != y2 && z1 != z2)
                        foreach (var (axis, at) in new[] { (0, x1), (0, x2), (1, y1), (1, y2), (2, z1), (2, z2) })
                        {
                            int start = mesh.VerticesCount;
                            double[][] corners = axis switch
                            {
                                0 => new[] { new[] { at, y1, z1 }, new[] { at, y2, z1 }, new[] { at, y2, z2 }, new[] { at, y1, z2 } },
                                1 => new[] { new[] { x1, at, z1 }, new[] { x2, at, z1 }, new[] { x2, at, z2 }, new[] { x1, at, z2 } },
                                _ => new[] { new[] { x1, y1, at }, new[] { x2, y1, at }, new[] { x2, y2, at }, new[] { x1, y2, at } }
                            };
                            foreach (var c in corners) mesh.AddVertex((float)(c[0] / 16), (float)(c[1] / 16), (float)(c[2] / 16), 0, 0, -1);
                            mesh.AddQuadIndices(start);
                        }
                    Add(e.Children, ox + e.From[0], oy + e.From[1], oz + e.From[2]);
                }
            }
            Add(shape?.Elements, 0, 0, 0);
            return mesh;
        }
    }
}
