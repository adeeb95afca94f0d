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
        readonly DrawDelegateWithBounds onDraw;
        public GuiElementCustomDraw(ICoreClientAPI capi, ElementBounds bounds, DrawDelegateWithBounds onDraw) : base(capi, bounds) { this.onDraw = onDraw; }
        public override void ComposeElements(Cairo.Context ctx, Cairo.ImageSurface surface)
        {
            ctx.Save();
            onDraw(ctx, surface, Bounds);
            ctx.Restore();
        }
        /// <summary>Draws the element again on a fresh real Cairo surface of its size.</summary>
        public void Redraw()
        {
            int w = Math.Max(1, (int)Math.Ceiling(Bounds?.OuterWidth ?? 1)), h = Math.Max(1, (int)Math.Ceiling(Bounds?.OuterHeight ?? 1));
            using (var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, w, h))
            using (var ctx = new Cairo.Context(surface))
                ComposeElements(ctx, surface);
        }
    }
}
