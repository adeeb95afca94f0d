// Stand-in of the game's type Vintagestory.API.Client.RichTextComponent: a run of plain text in a rich text; a run that is a line break moves to the next line; the text is measured roughly and not drawn.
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
    public class RichTextComponent : RichTextComponentBase
    {
        public string DisplayText;
        protected CairoFont font;
        public RichTextComponent(ICoreClientAPI api, string displayText, CairoFont font) : base(api) { DisplayText = displayText; this.font = font; }
        public override EnumCalcBoundsResult CalcBounds(TextFlowPath[] flowPath, double currentLineHeight, double offsetX, double lineY, out double nextOffsetX)
        {
            double lineHeight = GuiElement.scaled(font.UnscaledFontsize);
            if (DisplayText == "\n")
            {
                BoundsPerLine = new[] { new LineRectangled(0, lineY + Math.Max(currentLineHeight, lineHeight), 0, lineHeight) };
                nextOffsetX = 0;
                return EnumCalcBoundsResult.Nextline;
            }
            double width = DisplayText.Length * lineHeight * 0.5;
            BoundsPerLine = new[] { new LineRectangled(offsetX, lineY, width, lineHeight) };
            nextOffsetX = offsetX + width;
            return EnumCalcBoundsResult.Continue;
        }
    }
}
