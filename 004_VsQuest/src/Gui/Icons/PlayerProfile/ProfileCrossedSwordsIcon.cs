/*
 * Strokes two mirrored sword shapes crossing in an X, one per loop pass with side = −1 and then
 * +1. Each pass draws a long segment from an upper outer corner toward the centre, a short tilted
 * bar, a lower segment that continues across to the opposite side, and a small ring at its end.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.PlayerProfile
{
    [IconKey("vsquest:profile-crossed-swords")]
    internal sealed class ProfileCrossedSwordsIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;
            ctx.LineWidth = sz * 0.09;
            // Two diagonal sword lines crossing — proper X with crossguards.
            for (int side = -1; side <= 1; side += 2)
            {
                // For side = +1 the upper segment runs from (cx+0.46·sz, cy−0.5·sz) to
                // (cx+0.06·sz, cy+0.12·sz); side = −1 mirrors it about cx.
                double hX = cx + side * sz * 0.46;
                double hY = cy - sz * 0.5;
                double tX = cx + side * sz * 0.06;
                double tY = cy + sz * 0.12;
                // guardY is the midpoint between tY and the lower end at cy+0.4·sz, which is
                // cy+0.26·sz.
                double guardY = (tY + (cy + sz * 0.4)) / 2;
                ctx.MoveTo(hX, hY);
                ctx.LineTo(tX, tY);
                ctx.Stroke();
                // gX is likewise the lower segment's x midpoint, cx−0.04·side·sz, so the bar is
                // centred on that segment with ends 0.13·sz out and 0.07·sz up or down.
                double gX = (tX + cx - side * sz * 0.14) / 2;
                ctx.MoveTo(gX - side * sz * 0.13, guardY - sz * 0.07);
                ctx.LineTo(gX + side * sz * 0.13, guardY + sz * 0.07);
                ctx.Stroke();
                ctx.MoveTo(tX, tY);
                ctx.LineTo(cx - side * sz * 0.14, cy + sz * 0.4);
                ctx.Stroke();
                // The ring sits at cx−0.14·side·sz, so each lower segment ends on the side
                // opposite its upper segment; the Stroke just before it leaves no current point,
                // so no line joins it.
                ctx.Arc(cx - side * sz * 0.14, cy + sz * 0.4, sz * 0.06, 0, System.Math.PI * 2);
                ctx.Stroke();
            }
        }
    }
}
