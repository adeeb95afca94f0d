// Stand-in of the maker's type ArcanumLib.Gui.Hud.HudElementDefinition: one configured element of a data-driven HUD (JSON).
namespace ArcanumLib.Gui.Hud
{
    public class HudElementDefinition
    {
        public string type;
        public bool enabled = true;
        public string textKey;
        public string format;
        public string icon;
        public string iconColor;
        public string color;
        public string textColor;
        public float fontScale = 1f;
        public bool showBar;
        public string showIf;
    }
}
