// Stand-in of the game's type Vintagestory.GameContent.ForgeContentsRenderer: the renderer of a forge's coal and work item; draws nothing.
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
    public class ForgeContentsRenderer : IRenderer
    {
        MultiTextureMeshRef workItemMeshRef;
        public ItemStack Stack;
        public float FuelLevel;
        public bool Burning;
        public ForgeContentsRenderer(Block block, BlockPos pos, ICoreClientAPI capi, object renderSettings = null) { }
        /// <summary>
        /// Ignores regen and glowLevel; the game's renderer rebuilds its work item mesh when regen
        /// is set.
        /// </summary>
        public void SetContents(ItemStack stack, float fuelLevel, bool burning, bool regen, float glowLevel) { Stack = stack; FuelLevel = fuelLevel; Burning = burning; }
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }
}
