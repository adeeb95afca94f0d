using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

/// <summary>
/// "SHARD SWARM": a compact ring of rotated diamond shards around the center,
/// reading at a glance as a burst of crystal shards.
/// </summary>
[IconKey("vsquest:shardswarm")]
internal sealed class ShardSwarmIcon : VectorIconBase
{
    /// <summary>
    /// Tint unused; shard outlines take the current source and line width.
    /// </summary>
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Five shards fanned around the center, each an elongated
        // diamond pointing outward.
        for (int i = 0; i < 5; i++)
        {
            // Five shards 72° apart, starting at −π/2, so the first points straight up.
            double ang = i * (Math.PI * 2 / 5) - Math.PI / 2;
            double x = cx + (float)Math.Cos(ang) * sz * 0.22;
            double y = cy + (float)Math.Sin(ang) * sz * 0.22;
            // The names run against the result: `len` (0.06·sz) is the half-width across the
            // shard, `wid` (0.10·sz) the half-length along the ray.
            double len = sz * 0.06;
            double wid = sz * 0.10;
            double perp = ang + Math.PI / 2;
            double dx = (float)Math.Cos(ang);
            double dy = (float)Math.Sin(ang);
            double px = (float)Math.Cos(perp) * len;
            double py = (float)Math.Sin(perp) * len;

            // Diamond vertices: outer tip, one side, inner tip, other side; each shard is 0.20·sz
            // long and 0.12·sz wide.
            ctx.MoveTo(x + dx * wid, y + dy * wid);
            ctx.LineTo(x + px, y + py);
            ctx.LineTo(x - dx * wid, y - dy * wid);
            ctx.LineTo(x - px, y - py);
            ctx.ClosePath();
            ctx.Stroke();
        }
    }
}
