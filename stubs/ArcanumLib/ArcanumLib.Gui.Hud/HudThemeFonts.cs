// Stand-in of the maker's type ArcanumLib.Gui.Hud.HudThemeFonts: the font sizes of a HUD theme.
namespace ArcanumLib.Gui.Hud
{
    public class HudThemeFonts
    {
        public float? label, value, timer, title;
    }
}
