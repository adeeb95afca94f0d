// Stand-in of the game's type Vintagestory.API.Client.IconComponent: an icon in a rich text, drawn from the SVG asset at its path.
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
    public class IconComponent : RichTextComponentBase
    {
        protected ICoreClientAPI capi;
        protected string iconName;
        protected string iconPath;
        protected CairoFont font;
        public double sizeMulSvg = 1;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public IconComponent(ICoreClientAPI capi, string iconName, string iconPath, CairoFont font) : base(capi)
        {
            this.capi = capi;
            this.iconName = iconName;
            this.iconPath = iconPath;
            this.font = font;
            double size = GuiElement.scaled(font.UnscaledFontsize);
            BoundsPerLine = new[] { new LineRectangled(0, 0, size, size) };
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override EnumCalcBoundsResult CalcBounds(TextFlowPath[] flowPath, double currentLineHeight, double offsetX, double lineY, out double nextOffsetX)
        {
            double size = GuiElement.scaled(font.UnscaledFontsize) * sizeMulSvg;
            BoundsPerLine = new[] { new LineRectangled(offsetX + GuiElement.scaled(PaddingLeft), lineY, size, size) };
            nextOffsetX = BoundsPerLine[0].X + size;
            return EnumCalcBoundsResult.Continue;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void ComposeElements(Cairo.Context ctx, Cairo.ImageSurface surface)
        {
            // iconName is never read, so the stub draws only the SVG at iconPath and draws nothing
            // when that asset is missing; the game falls back to its built-in icon by name.
            var asset = capi.Assets.TryGet(new AssetLocation(iconPath).WithPathPrefixOnce("textures/"));
            if (asset == null) return;
            var b = BoundsPerLine[0];
            capi.Gui.DrawSvg(asset, surface, (int)b.X, (int)b.Y, (int)b.Width, (int)b.Height, null);
        }
    }
}
