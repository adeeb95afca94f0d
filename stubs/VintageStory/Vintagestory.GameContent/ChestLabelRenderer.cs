// Stand-in of the game's type Vintagestory.GameContent.ChestLabelRenderer: the renderer of a labeled chest's text; keeps the text, draws nothing.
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
    public class ChestLabelRenderer : IRenderer
    {
        protected ICoreClientAPI api;
        protected BlockPos pos;
        protected LoadedTexture loadedTexture;
        protected MeshRef quadModelRef;
        protected float fontSize = 20;
        public string Text;
        public int Color;
        public virtual float QuadWidth => 0.9f;
        public virtual float QuadHeight => 0.21f;
        public ChestLabelRenderer(BlockPos pos, ICoreClientAPI api) { this.pos = pos; this.api = api; }
        public virtual void SetNewText(string text, int color) { Text = text; Color = color; }
        /// <summary>
        /// Gives a blank texture; the game's version draws Text into it.
        /// </summary>
        public virtual LoadedTexture RenderText() => new LoadedTexture(api);
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public virtual void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        /// <summary>
        /// Frees nothing; the game's version disposes the texture and quad mesh.
        /// </summary>
        public virtual void Dispose() { }
    }
}
