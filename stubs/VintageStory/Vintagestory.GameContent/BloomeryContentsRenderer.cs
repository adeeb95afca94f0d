// Stand-in of the game's type Vintagestory.GameContent.BloomeryContentsRenderer: the renderer of a bloomery's glowing contents; draws nothing.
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

namespace Vintagestory.GameContent
{
    public class BloomeryContentsRenderer : IRenderer
    {
        MeshRef cubeModelRef;
        int textureId;
        public float FillLevel;
        public BlockPos Pos;
        /// <summary>
        /// Ignores api and loads nothing; the game's constructor builds the contents mesh.
        /// </summary>
        public BloomeryContentsRenderer(BlockPos pos, ICoreClientAPI api) { Pos = pos; }
        public void SetFillLevel(float fillLevel) { FillLevel = fillLevel; }
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }
}
