/*
 * Draws three scarabs through DuatScarab.Draw: a large one at 0.9sz just left of and below centre,
 * and two small ones at 0.36sz and 0.32sz toward the upper right and upper left.
 */
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[ArcanumLib.Gui.Icons.IconKey("vsquest:duatstaffswarm")]
internal sealed class DuatSwarmIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        DuatScarab.Draw(ctx, cx - sz * 0.04, cy + sz * 0.04, sz * 0.9);
        DuatScarab.Draw(ctx, cx + sz * 0.24, cy - sz * 0.22, sz * 0.36);
        DuatScarab.Draw(ctx, cx - sz * 0.26, cy - sz * 0.24, sz * 0.32);
    }
}
