/*
 * Draws one icon for two keys: a tall rounded rectangle 0.32·sz wide and 0.48·sz high, with a
 * cross of two strokes inside it.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bossmummification", "vsquest:bossmummification:stun")]
internal sealed class BossMummificationIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Bandage box shape.
        IconHelpers.RoundRectangle(ctx, cx - (sz * 0.16), cy - (sz * 0.24), sz * 0.32, sz * 0.48, sz * 0.08);
        ctx.Stroke();

        // Crossed wrapped strips.
        ctx.MoveTo(cx, cy - (sz * 0.16));
        // The vertical strip stops 0.08·sz short of the box's top and bottom edges. The horizontal
        // strip is half as long, spanning ±0.08·sz.
        ctx.LineTo(cx, cy + (sz * 0.16));
        ctx.Stroke();

        ctx.MoveTo(cx - (sz * 0.08), cy);
        ctx.LineTo(cx + (sz * 0.08), cy);
        ctx.Stroke();
    }
}
