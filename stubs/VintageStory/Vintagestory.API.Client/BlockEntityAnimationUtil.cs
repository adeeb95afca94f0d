// Stand-in of the game's type Vintagestory.API.Client.BlockEntityAnimationUtil: a block entity's animation driver: keeps the running animations, draws nothing.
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
using Vintagestory.GameContent;

namespace Vintagestory.API.Client
{
    public class BlockEntityAnimationUtil : IDisposable
    {
        protected ICoreAPI api;
        protected BlockEntity be;
        public Dictionary<string, AnimationMetaData> activeAnimationsByAnimCode = new Dictionary<string, AnimationMetaData>();
        public BlockEntityAnimationUtil(ICoreAPI api, BlockEntity be) { this.api = api; this.be = be; }
        /// <summary>
        /// Here the shape is returned unchanged with an empty MeshData, and InitializeAnimator
        /// gives an empty mesh too; the game tesselates the shape into a real mesh.
        /// </summary>
        public MeshData CreateMesh(string nameForLogging, Shape shape, out Shape resultingShape, ITexPositionSource texSource, TesselationMetaData meta = null)
        {
            resultingShape = shape;
            return new MeshData();
        }
        public AnimatorBase animator;
        public void InitializeAnimator(string cacheDictKey, MeshData mesh, Shape shape, Vec3f rotation, EnumRenderStage renderStage = EnumRenderStage.Opaque) { animator = new AnimatorBase(); }
        public MeshData InitializeAnimator(string cacheDictKey, Shape shape = null, ITexPositionSource texSource = null, Vec3f rotationDeg = null) { animator = new AnimatorBase(); return new MeshData(); }
        public bool StartAnimation(AnimationMetaData meta)
        {
            if (activeAnimationsByAnimCode.ContainsKey(meta.Code)) return false;
            activeAnimationsByAnimCode[meta.Code] = meta;
            return true;
        }
        public void StopAnimation(string code) { activeAnimationsByAnimCode.Remove(code); }
        public void Dispose() { activeAnimationsByAnimCode.Clear(); }
    }
}
