// Stand-in of the maker's type ArcanumLib.Gui.Hud.HudElementDefinition: one configured element of a data-driven HUD (JSON).
namespace ArcanumLib.Gui.Hud
{
    public class HudElementDefinition
    {
    }
}
