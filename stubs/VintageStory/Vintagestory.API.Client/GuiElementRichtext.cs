// Stand-in of the game's type Vintagestory.API.Client.GuiElementRichtext: a block of rich text: lays its components out along a flow path and composes them onto a Cairo surface.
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
    public class GuiElementRichtext : GuiElement
    {
        public RichTextComponentBase[] Components;
        /// <summary>The tallest the text is laid out (taller text is cut).</summary>
        public double MaxHeight = 1000;
        /// <summary>
        /// The layout width in pixels is 600 unless it is set, whereas the game's element takes its
        /// width from its bounds.
        /// </summary>
        public double Width = 600;
        public double TotalHeight;
        public Cairo.ImageSurface Surface;

        public GuiElementRichtext(ICoreClientAPI capi, RichTextComponentBase[] components) : base(capi) { Components = components ?? Array.Empty<RichTextComponentBase>(); }

        public void SetNewText(string vtmlCode, CairoFont baseFont) => SetNewText(VtmlUtil.Richtextify(api, vtmlCode, baseFont));
        public void SetNewText(RichTextComponentBase[] comps) { Components = comps; RecomposeText(); }

        public void CalcHeightAndPositions()
        {
            var flowPath = new[] { new TextFlowPath(Width) };
            double posX = 0, posY = 0, lineHeight = 0, bottom = 0;
            foreach (var comp in Components)
            {
                var result = comp.CalcBounds(flowPath, lineHeight, posX, posY, out double nextX);
                var last = comp.BoundsPerLine.Length > 0 ? comp.BoundsPerLine[comp.BoundsPerLine.Length - 1] : null;
                if (result != EnumCalcBoundsResult.Continue && last != null) { posY = last.Y; lineHeight = 0; }
                if (last != null) { lineHeight = Math.Max(lineHeight, last.Height); bottom = Math.Max(bottom, last.Y + last.Height); }
                posX = nextX;
            }
            TotalHeight = bottom;
            // The element's bounds take the height of the text, unscaled.
            if (Bounds != null) Bounds.fixedHeight = TotalHeight / GuiScale;
        }

        public void RecomposeText()
        {
            CalcHeightAndPositions();
            Surface?.Dispose();
            Surface = new Cairo.ImageSurface(Cairo.Format.Argb32, (int)Math.Ceiling(Width), Math.Max(1, (int)Math.Ceiling(TotalHeight)));
            using var ctx = new Cairo.Context(Surface);
            foreach (var comp in Components) comp.ComposeElements(ctx, Surface);
            Surface.Flush();
        }

        public override void Dispose() { Surface?.Dispose(); Surface = null; }
    }
}
