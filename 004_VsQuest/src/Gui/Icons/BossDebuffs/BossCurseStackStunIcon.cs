/*
 * Strokes six spokes radiating from the centre, then fills a small dot over their hub.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    /// <summary>Stun stars</summary>
    [IconKey("vsquest:bosscursestack:stun")]
    internal sealed class BossCurseStackStunIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            // The spokes are π/3 apart, start at angle 0 and are each 0.30 sz long. All six build
            // one path that is stroked once.
            for (int i = 0; i < 6; i++)
            {
                var a = i * (2 * System.Math.PI / 6);
                ctx.MoveTo(cx, cy);
                ctx.LineTo(cx + System.Math.Cos(a) * sz * 0.30f, cy + System.Math.Sin(a) * sz * 0.30f);
            }
            ctx.Stroke();
            // The Stroke above cleared the spoke path, so this Fill covers only the 0.05 sz dot.
            ctx.Arc(cx, cy, sz * 0.05f, 0, 2 * System.Math.PI);
            ctx.Fill();
        }
    }
}
