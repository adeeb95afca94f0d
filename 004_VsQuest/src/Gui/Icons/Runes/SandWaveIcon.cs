using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

/// <summary>
/// "SAND WAVE": a single stylized travelling crest — one undertone swell
/// across the path, one foreground curve rising to the crest, one swash
/// curve above it and a few grains blown off the top.
/// </summary>
[IconKey("vsquest:sandwave")]
internal sealed class SandWaveIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Only line width is saved and restored; the round cap and join set below stay on the
        // context afterwards.
        double saved = ctx.LineWidth;

        // Undertone: one long low swell under the crest, drawn thicker.
        ctx.LineWidth = sz * 0.055;
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;
        ctx.MoveTo(cx - sz * 0.40, cy + sz * 0.22);
        // End point is the last pair of CurveTo arguments; the two pairs before it are control
        // points.
        ctx.CurveTo(cx - sz * 0.18, cy + sz * 0.24, cx, cy + sz * 0.14, cx + sz * 0.42, cy + sz * 0.20);
        ctx.Stroke();

        // Foreground: the travelling wave, rising to its crest on the right.
        ctx.MoveTo(cx - sz * 0.36, cy + sz * 0.20);
        // Ends at (+0.36, −0.06)·sz, the crest point the swash curve below must also end on.
        ctx.CurveTo(cx - sz * 0.16, cy + sz * 0.28, cx + sz * 0.02, cy - sz * 0.30, cx + sz * 0.36, cy - sz * 0.06);
        ctx.Stroke();

        // Swash echo: a thinner curve ending at the crest.
        ctx.LineWidth = sz * 0.035;
        ctx.MoveTo(cx + sz * 0.04, cy - sz * 0.04);
        // Ends on exactly the foreground crest point; keep the two in step when reshaping.
        ctx.CurveTo(cx + sz * 0.18, cy - sz * 0.24, cx + sz * 0.30, cy - sz * 0.08, cx + sz * 0.36, cy - sz * 0.06);
        ctx.Stroke();

        // A second thin stroke across the face of the wave.
        ctx.MoveTo(cx - sz * 0.28, cy + sz * 0.06);
        ctx.CurveTo(cx - sz * 0.08, cy - sz * 0.06, cx + sz * 0.10, cy + sz * 0.08, cx + sz * 0.24, cy - sz * 0.10);
        ctx.Stroke();

        // Three wind-borne grains trailing up the crest.
        ctx.Arc(cx - sz * 0.06, cy - sz * 0.30, sz * 0.035, 0, Math.PI * 2);
        ctx.Fill();
        ctx.Arc(cx + sz * 0.08, cy - sz * 0.26, sz * 0.025, 0, Math.PI * 2);
        ctx.Fill();
        ctx.Arc(cx + sz * 0.22, cy - sz * 0.20, sz * 0.020, 0, Math.PI * 2);
        ctx.Fill();

        // Dust streaks running off the crown behind the grains.
        ctx.LineWidth = sz * 0.030;
        ctx.MoveTo(cx - sz * 0.18, cy - sz * 0.14);
        ctx.LineTo(cx - sz * 0.06, cy - sz * 0.16);
        ctx.Stroke();

        ctx.MoveTo(cx + sz * 0.10, cy - sz * 0.18);
        ctx.LineTo(cx + sz * 0.22, cy - sz * 0.16);
        ctx.Stroke();

        // Restore so callers see the incoming width; caps and join are not restored.
        ctx.LineWidth = saved;
    }
}
