// Stand-in of the game's type Vintagestory.API.Client.CairoFont: a font for GUI text: size and name (the engine draws no text).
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
    public class CairoFont
    {
        public double[] StrokeColor;
        public double StrokeWidth;
        public CairoFont WithStroke(double[] color, double width) { StrokeColor = color; StrokeWidth = width; return this; }
        /// <summary>The font's extents, measured on a small real Cairo surface.</summary>
        public Cairo.FontExtents GetFontExtents() { using var s = new Cairo.ImageSurface(Cairo.Format.Argb32, 1, 1); using var ctx = new Cairo.Context(s); SetupContext(ctx); return ctx.FontExtents; }
        public Cairo.TextExtents GetTextExtents(string text) { using var s = new Cairo.ImageSurface(Cairo.Format.Argb32, 1, 1); using var ctx = new Cairo.Context(s); SetupContext(ctx); return ctx.TextExtents(text ?? ""); }
        public CairoFont() { }
        public CairoFont(double unscaledFontSize, string fontName) { UnscaledFontsize = unscaledFontSize; Fontname = fontName; }
        public CairoFont(double unscaledFontSize, string fontName, double[] color, double[] strokeColor = null) : this(unscaledFontSize, fontName) { Color = color; StrokeColor = strokeColor; }
        public EnumTextOrientation Orientation = EnumTextOrientation.Left;
        public CairoFont WithOrientation(EnumTextOrientation orientation) { Orientation = orientation; return this; }
        public double[] Color = { 1, 1, 1, 1 };
        public string Fontname = "Sans";
        public double UnscaledFontsize = 14;
        public Cairo.FontWeight FontWeight = Cairo.FontWeight.Normal;
        public Cairo.FontSlant Slant = Cairo.FontSlant.Normal;
        public static CairoFont WhiteSmallText() => new CairoFont { UnscaledFontsize = 14 };
        public static CairoFont WhiteDetailText() => new CairoFont { UnscaledFontsize = 12 };
        public static CairoFont WhiteSmallishText() => new CairoFont { UnscaledFontsize = 16 };
        public static CairoFont WhiteMediumText() => new CairoFont { UnscaledFontsize = 20 };
        public double LineHeightMultiplier = 1;
        public CairoFont WithLineHeightMultiplier(double lineHeightMul) { LineHeightMultiplier = lineHeightMul; return this; }
        public CairoFont WithFontSize(float fontSize) { UnscaledFontsize = fontSize; return this; }
        public CairoFont WithWeight(Cairo.FontWeight weight) { FontWeight = weight; return this; }
        public CairoFont WithColor(double[] color) { Color = (double[])color.Clone(); return this; }
        public CairoFont Clone() { var f = (CairoFont)MemberwiseClone(); f.Color = (double[])Color.Clone(); return f; }
        /// <summary>Sizes the font so the text fits the bounds' width (only smaller unless onlyShrink is false).</summary>
        public void AutoFontSize(string text, ElementBounds bounds, bool onlyShrink = true)
        {
            double width = GetTextExtents(text).Width;
            if (width <= 0 || bounds == null) return;
            double fitting = UnscaledFontsize * GuiElement.scaled(bounds.fixedWidth) / width;
            UnscaledFontsize = onlyShrink ? Math.Min(UnscaledFontsize, fitting) : fitting;
        }
        /// <summary>Sets this font and colour on a Cairo context.</summary>
        public void SetupContext(Cairo.Context ctx)
        {
            ctx.SelectFontFace(Fontname, Slant, FontWeight);
            ctx.SetFontSize(GuiElement.scaled(UnscaledFontsize));
            ctx.SetSourceRGBA(Color[0], Color[1], Color[2], Color.Length > 3 ? Color[3] : 1);
        }
    }
}
