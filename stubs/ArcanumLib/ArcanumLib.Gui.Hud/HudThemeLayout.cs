// Stand-in of the maker's type ArcanumLib.Gui.Hud.HudThemeLayout: spacing and sizes of a HUD theme.
namespace ArcanumLib.Gui.Hud
{
    public class HudThemeLayout
    {
        public static readonly HudThemeLayout Default = new HudThemeLayout();
    }
}
