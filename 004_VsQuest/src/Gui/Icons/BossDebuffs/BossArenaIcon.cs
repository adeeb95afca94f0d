/*
 * Outlines a rounded square through IconHelpers.RoundRectangle, then fills a dot at its centre in
 * the context's current source.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    /// <summary>Rounded square with dot (world constraint)</summary>
    [IconKey("vsquest:bossarena")]
    internal sealed class BossArenaIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            // The top-left corner lies 0.22 sz up and left of centre and each side is 0.44 sz
            // long, so the square is centred on (cx, cy).
            IconHelpers.RoundRectangle(ctx, cx - sz * 0.22f, cy - sz * 0.22f, sz * 0.44f, sz * 0.44f, sz * 0.04f);
            ctx.Stroke();
            // The dot has a radius of 0.07 sz. The preceding Stroke cleared the square's path, so
            // Fill covers only this dot.
            ctx.Arc(cx, cy, sz * 0.07f, 0, 2 * System.Math.PI);
            ctx.Fill();
        }
    }
}
