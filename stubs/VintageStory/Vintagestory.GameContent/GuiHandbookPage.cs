// Stand-in of the game's type Vintagestory.GameContent.GuiHandbookPage: one page of the handbook.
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
    public abstract class GuiHandbookPage : IDisposable
    {
        public int PageNumber;
        public LoadedTexture Texture;
        public abstract string PageCode { get; }
        public virtual bool IsDuplicate => false;
        public abstract string CategoryCode { get; }
        public abstract void RenderListEntryTo(ICoreClientAPI capi, float dt, double x, double y, double cellWidth, double cellHeight);
        public virtual void Dispose() { Texture?.Dispose(); Texture = null; }
    }
}
