// Stand-in of the maker's library type ArcanumLib.Gui.Theme.BrassTheme: the brass look of the maker's dialogs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ArcanumLib.Gui.Theme
{
    public static class BrassTheme
    {
        public static GuiThemePalette Palette = new GuiThemePalette();

        /// <summary>A sunken slot well: dark gradient fill, shadow rim at the top and a highlight at the foot.</summary>
        public static void DrawRecessedWell(Context ctx, double x, double y, double w, double h, GuiThemePalette pal)
        {
            double r = System.Math.Min(w, h) * 0.1;
            ArcanumGuiTheme.RoundedRectPath(ctx, x, y, w, h, r);
            using (var grad = new LinearGradient(x, y, x, y + h))
            {
                grad.AddColorStop(0, new Color(pal.SurfaceDeepest.R, pal.SurfaceDeepest.G, pal.SurfaceDeepest.B, pal.SurfaceDeepest.A));
                grad.AddColorStop(1, new Color(pal.SurfaceBase.R, pal.SurfaceBase.G, pal.SurfaceBase.B, pal.SurfaceBase.A));
                ctx.SetSource(grad);
                ctx.Fill();
            }
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, h - 1, r, pal.BorderShadow, 1.5);
            pal.Accent.WithAlpha(0.3).Apply(ctx);
            ctx.LineWidth = 1;
            ctx.MoveTo(x + r, y + h - 0.5);
            ctx.LineTo(x + w - r, y + h - 0.5);
            ctx.Stroke();
        }
    }
}
