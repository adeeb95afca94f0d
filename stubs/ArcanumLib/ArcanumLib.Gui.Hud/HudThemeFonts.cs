// Stand-in of the maker's type ArcanumLib.Gui.Hud.HudThemeFonts: the font sizes of a HUD theme.
namespace ArcanumLib.Gui.Hud
{
    public class HudThemeFonts
    {
        public float? label, value, timer, title;

        public HudThemeFonts Merge(HudThemeFonts o)
        {
            if (o == null) return this;
            return new HudThemeFonts { label = o.label ?? label, value = o.value ?? value, timer = o.timer ?? timer, title = o.title ?? title };
        }
    }
}
