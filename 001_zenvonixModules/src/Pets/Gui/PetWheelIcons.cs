using System;
using Cairo;

namespace zenvonix.Modules.Pets.Gui
{
    // Stroke glyphs for the pet wheel (stay-pin / follow-arrow / shoulder-bust /
    // head-bust / down-arrow / sparkles / dismiss-door). Coordinates are authored
    // on a 50 px reference, scaled to the given size and translated to the
    // given origin. Consistent stroke weight.
    public static class PetWheelIcons
    {
        /// <summary>
        /// Every public glyph must pair this with End, since the Save here is only undone by the
        /// Restore there; an unpaired call leaks the translate, scale and stroke settings into
        /// later drawing.
        /// </summary>
        private static void Begin(Context ctx, float x, float y, float size)
        {
            ctx.Save();
            ctx.Translate(x, y);
            // Unit scale from the 50 px reference, e.g. size 32 gives u = 0.64, so path
            // coordinates and the 1.9 line width shrink together.
            float u = size / 50f;
            ctx.Scale(u, u);
            // Set after Scale, so the width is in reference units and stays proportional to the
            // icon size.
            ctx.LineWidth = 1.9;
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;
            ctx.NewPath();
        }

        private static void End(Context ctx)
        {
            ctx.Restore();
        }

        /// <summary>
        /// Starts a fresh path so any open subpath left by the caller is not stroked twice or
        /// joined to the circle.
        /// </summary>
        private static void Circle(Context ctx, double cx, double cy, double r, bool fill = false)
        {
            ctx.NewPath();
            ctx.Arc(cx, cy, r, 0, Math.PI * 2);
            if (fill) ctx.Fill(); else ctx.Stroke();
        }

        // Stay: simple location pin with a dot in the middle
        public static void Stay(Context ctx, float x, float y, float size)
        {
            Begin(ctx, x, y, size);
            // Pin tip at the bottom; the four curves trace both sides up to the round top and back
            // to the tip.
            ctx.MoveTo(0, 10.5);
            ctx.CurveTo(-2.5, 7, -7.5, 2.8, -7.5, -2.5);
            ctx.CurveTo(-7.5, -6.8, -4.2, -10, 0, -10);
            ctx.CurveTo(4.2, -10, 7.5, -6.8, 7.5, -2.5);
            ctx.CurveTo(7.5, 2.8, 2.5, 7, 0, 10.5);
            ctx.ClosePath();
            ctx.Stroke();
            Circle(ctx, 0, -2.5, 2.6);
            End(ctx);
        }

        // Follow: clean arrow
        public static void Follow(Context ctx, float x, float y, float size)
        {
            Begin(ctx, x, y, size);
            // arrow
            ctx.MoveTo(-3, 0);
            ctx.LineTo(9.5, 0);
            ctx.Stroke();
            ctx.MoveTo(4.5, -5);
            ctx.LineTo(9.5, 0);
            ctx.LineTo(4.5, 5);
            ctx.Stroke();
            // trail dashes behind the arrow
            ctx.MoveTo(-6.5, 0);
            ctx.LineTo(-7.5, 0);
            ctx.Stroke();
            ctx.MoveTo(-10.5, 0);
            ctx.LineTo(-11.0, 0);
            ctx.Stroke();
            End(ctx);
        }

        // Outlined head-and-shoulders bust
        private static void Bust(Context ctx, double headY, double headR)
        {
            Circle(ctx, 0, headY, headR);
            ctx.MoveTo(-8.5, 11);
            // Shoulders rise to just under the head: the control and end points sit at headY +
            // headR + 1.5, leaving a 1.5 unit gap below the circle.
            ctx.CurveTo(-8.5, 5.5, -4.5, headY + headR + 1.5, 0, headY + headR + 1.5);
            ctx.CurveTo(4.5, headY + headR + 1.5, 8.5, 5.5, 8.5, 11);
            ctx.Stroke();
        }

        // Miniature cat (round head + ears) at (cx, cy) with head radius r
        private static void Pet(Context ctx, double cx, double cy, double r)
        {
            Circle(ctx, cx, cy, r);
            // Each ear is an open two-segment stroke starting on the head circle; all coordinates
            // scale with r, so the cat keeps its shape at any head radius.
            ctx.MoveTo(cx - r * 0.85, cy - r * 0.45);
            ctx.LineTo(cx - r * 0.7, cy - r * 1.55);
            ctx.LineTo(cx - r * 0.15, cy - r * 0.98);
            ctx.MoveTo(cx + r * 0.85, cy - r * 0.45);
            ctx.LineTo(cx + r * 0.7, cy - r * 1.55);
            ctx.LineTo(cx + r * 0.15, cy - r * 0.98);
            ctx.Stroke();
        }

        // Camp: you with the pet standing at your shoulder
        public static void Shoulder(Context ctx, float x, float y, float size)
        {
            Begin(ctx, x, y, size);
            // Extra shift inside the scaled space, in reference units, to centre the bust and pet
            // pair as a group.
            ctx.Translate(-1.5, 1);
            Bust(ctx, -2.5, 4);
            // Pet head at x = 7 sits beside the bust head (radius 4), so the two circles do not
            // overlap.
            Pet(ctx, 7, -2.8, 2.7);
            End(ctx);
        }

        // Curiosity: you with the pet sitting on top of your head
        public static void Head(Context ctx, float x, float y, float size)
        {
            Begin(ctx, x, y, size);
            // Pushed down 3 units to make room for the pet drawn above the head at y = -9.6.
            ctx.Translate(0, 3);
            Bust(ctx, -1.5, 4);
            // -9.6 with r = 2.7 puts the cat bottom at -6.9, just above the bust head top at -5.5
            // before the shift.
            Pet(ctx, 0, -9.6, 2.7);
            End(ctx);
        }

        // Recall: simple down arrow with a floor/base line underneath
        public static void Down(Context ctx, float x, float y, float size)
        {
            Begin(ctx, x, y, size);
            // shaft with the arrow head pointing down
            ctx.MoveTo(0, -9);
            ctx.LineTo(0, 5.5);
            ctx.Stroke();
            ctx.MoveTo(-5, 0.5);
            ctx.LineTo(0, 5.5);
            ctx.LineTo(5, 0.5);
            ctx.Stroke();
            ctx.MoveTo(-8, 10);
            ctx.LineTo(8, 10);
            ctx.Stroke();
            End(ctx);
        }

        // Trick: large sparkle with two small ones, around the origin
        public static void Trick(Context ctx, float x, float y, float size)
        {
            Begin(ctx, x, y, size);

            Sparkle(ctx, -1.5, 0.5, 8.5, 2.2);
            Sparkle(ctx, 7.5, -7.5, 3.4, 1.0);
            Sparkle(ctx, 6.5, 8, 2.6, 0.8);

            End(ctx);
        }

        /// <summary>
        /// Four-point star: tips at distance r on the axes, inner corners at inner on the
        /// diagonals; a smaller inner gives thinner points.
        /// </summary>
        private static void Sparkle(Context ctx, double cx, double cy, double r, double inner)
        {
            // Each sparkle starts its own path so its ClosePath closes only this star.
            ctx.NewPath();
            ctx.MoveTo(cx, cy - r);
            ctx.LineTo(cx + inner, cy - inner);
            ctx.LineTo(cx + r, cy);
            ctx.LineTo(cx + inner, cy + inner);
            ctx.LineTo(cx, cy + r);
            ctx.LineTo(cx - inner, cy + inner);
            ctx.LineTo(cx - r, cy);
            ctx.LineTo(cx - inner, cy - inner);
            ctx.ClosePath();
            ctx.Stroke();
        }

        // Dismiss: open door with an exit arrow
        public static void Dismiss(Context ctx, float x, float y, float size)
        {
            Begin(ctx, x, y, size);
            // door frame (open on the right)
            ctx.MoveTo(-1, -9.5);
            ctx.LineTo(-8.5, -9.5);
            ctx.LineTo(-8.5, 9.5);
            ctx.LineTo(-1, 9.5);
            ctx.Stroke();
            // exit arrow to the right
            ctx.MoveTo(-3, 0);
            ctx.LineTo(9.5, 0);
            ctx.Stroke();
            ctx.MoveTo(5, -4.5);
            ctx.LineTo(9.5, 0);
            ctx.LineTo(5, 4.5);
            ctx.Stroke();
            End(ctx);
        }
    }
}
