/*
 * Provides a rounded-rectangle path helper for Cairo icons.
 */
using System;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    internal static class IconHelpers
    {
        /// <summary>
        /// Starts a fresh path, joins four quarter arcs clockwise from the top-left corner and
        /// closes it. Nothing is drawn here, so the caller must stroke or fill the result.
        /// </summary>
        public static void RoundRectangle(Context ctx, double x, double y, double w, double h, double r)
        {
            ctx.NewPath();
            ctx.Arc(x + r, y + r, r, Math.PI, Math.PI * 1.5);
            ctx.Arc(x + w - r, y + r, r, Math.PI * 1.5, 0);
            ctx.Arc(x + w - r, y + h - r, r, 0, Math.PI * 0.5);
            ctx.Arc(x + r, y + h - r, r, Math.PI * 0.5, Math.PI);
            ctx.ClosePath();
        }
    }
}
