// Stand-in of the game's type Vintagestory.API.Client.ITesselatorAPI: turns shapes into meshes (meshes are empty in the stand-in).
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
        void TesselateShapeWithJointIds(string typeForLogging, Shape shapeBase, ref MeshData modeldata, ITexPositionSource texSource, Vec3f rotation, int? quantityElements = null, string[] selectiveElements = null) { modeldata ??= new MeshData(); modeldata.CustomInts ??= new CustomMeshDataPartInt(); }
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null, string[] selectionElements = null)
            => modeldata = new MeshData();
        void TesselateShape(CollectibleObject collectible, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null, string[] selectionElements = null)
            => modeldata = new MeshData();
        void TesselateBlock(Block block, out MeshData modeldata) => modeldata = new MeshData();
        void TesselateShape(TesselationMetaData meta, Shape shapeBase, out MeshData modeldata) => modeldata = new MeshData();
        void TesselateItem(Item item, out MeshData modeldata) => modeldata = new MeshData();
        void TesselateItem(Item item, out MeshData modeldata, ITexPositionSource texSource) => modeldata = new MeshData();
        /// <summary>The block's textures: the stand-in draws nothing, so every code gives the atlas's unknown texture.</summary>
        ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false)
            => returnNullWhenMissing || this is not ICoreClientAPI capi ? null : new ShapeTextureSource(capi, null, block?.Code?.ToString());
        ITexPositionSource GetTextureSource(Item item, bool returnNullWhenMissing = false) => null;
    }
}
