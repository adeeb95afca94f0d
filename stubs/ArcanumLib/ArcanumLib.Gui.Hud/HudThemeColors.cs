// Stand-in of the maker's type ArcanumLib.Gui.Hud.HudThemeColors: the colours of a HUD theme.
namespace ArcanumLib.Gui.Hud
{
    public class HudThemeColors
    {
    }
}
