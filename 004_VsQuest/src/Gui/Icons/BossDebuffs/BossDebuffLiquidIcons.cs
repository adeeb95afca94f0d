/*
 * Draws two icons as separately stroked paths built from fractions of sz about (cx, cy). The first
 * is a balance with a post, a level beam and two hanging pans. The second is a pair of wave curves
 * that meet at the centre.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using System;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

/// <summary>
/// The attribute carries three keys for this one class.
/// </summary>
[IconKey("vsquest:bossmaatscales", "vsquest:bosskhetarverdict", "vsquest:bossscalesbeam")]
internal sealed class BossMaatScalesIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Fulcrum post in the middle.
        ctx.MoveTo(cx, cy - (sz * 0.28));
        ctx.LineTo(cx, cy);
        ctx.Stroke();

        // Level beam.
        ctx.MoveTo(cx - (sz * 0.24), cy);
        ctx.LineTo(cx + (sz * 0.24), cy);
        ctx.Stroke();

        // Left pan hanging down.
        ctx.MoveTo(cx - (sz * 0.18), cy);
        ctx.LineTo(cx - (sz * 0.18), cy + (sz * 0.12));
        ctx.Stroke();

        // Right pan hanging down.
        ctx.MoveTo(cx + (sz * 0.18), cy);
        ctx.LineTo(cx + (sz * 0.18), cy + (sz * 0.12));
        ctx.Stroke();

        // Left pan curve.
        ctx.Arc(cx - (sz * 0.18), cy + (sz * 0.16), sz * 0.08, 0, Math.PI);
        // The arc runs from 0 to π and passes through π/2, which points straight down in Cairo's
        // default y-down space. The half circle is therefore a bowl whose rim lies 0.16·sz below
        // the beam and whose lowest point lies 0.24·sz below it.
        ctx.Stroke();

        // Right pan curve.
        ctx.Arc(cx + (sz * 0.18), cy + (sz * 0.16), sz * 0.08, 0, Math.PI);
        ctx.Stroke();
    }
}

[IconKey("vsquest:bossniletorrent")]
internal sealed class BossNileTorrentIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Flowing wave lines suggesting torrent of water.
        ctx.MoveTo(cx - (sz * 0.26), cy - (sz * 0.12));
        // At t = 0.5 a cubic is at (P0 + 3P1 + 3P2 + P3) / 8, which gives y = (−0.12 + 0.36 − 0.36
        // + 0.12) / 8 = 0 for this curve. The second curve, with control points at ±0.24·sz, also
        // gives 0. Both waves therefore pass through (cx, cy) at their midpoints.
        ctx.CurveTo(cx - (sz * 0.10), cy + (sz * 0.12), cx + (sz * 0.10), cy - (sz * 0.12), cx + (sz * 0.26), cy + (sz * 0.12));
        ctx.Stroke();

        ctx.MoveTo(cx - (sz * 0.26), cy);
        ctx.CurveTo(cx - (sz * 0.10), cy + (sz * 0.24), cx + (sz * 0.10), cy - (sz * 0.24), cx + (sz * 0.26), cy);
        ctx.Stroke();
    }
}
