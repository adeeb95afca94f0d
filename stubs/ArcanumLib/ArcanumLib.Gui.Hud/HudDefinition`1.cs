// Stand-in of the maker's type ArcanumLib.Gui.Hud.HudDefinition<TElement>: a data-driven HUD (JSON): its elements, theme and switches.
using System.Collections.Generic;

namespace ArcanumLib.Gui.Hud
{
    public class HudDefinition<TElement> where TElement : HudElementDefinition
    {
        public bool enabled = true;
        public List<TElement> elements = new List<TElement>();
        public string theme;
        /// <summary>Older name of theme.</summary>
        public string style;
        public double? panelWidth, maxPanelWidth;
        public bool showPlayerBoard;
        public string playerBoardPosition;

        /// <summary>The theme to use: theme, else the older style, else null.</summary>
        public string EffectiveTheme => !string.IsNullOrWhiteSpace(theme) ? theme : (!string.IsNullOrWhiteSpace(style) ? style : null);
    }
}
