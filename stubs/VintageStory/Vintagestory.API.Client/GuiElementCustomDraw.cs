// Stand-in of the game's type Vintagestory.API.Client.GuiElementCustomDraw: an element drawn by the caller's own Cairo code.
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
    public class GuiElementCustomDraw : GuiElement
    {
        public void Redraw() { }
        readonly DrawDelegateWithBounds onDraw;
        public GuiElementCustomDraw(ICoreClientAPI capi, ElementBounds bounds, DrawDelegateWithBounds onDraw) : base(capi, bounds) { this.onDraw = onDraw; }
        public override void ComposeElements(Cairo.Context ctx, Cairo.ImageSurface surface)
        {
            ctx.Save();
            onDraw(ctx, surface, Bounds);
            ctx.Restore();
        }
    }
}
