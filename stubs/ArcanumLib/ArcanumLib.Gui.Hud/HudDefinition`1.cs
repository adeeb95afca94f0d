// Stand-in of the maker's type ArcanumLib.Gui.Hud.HudDefinition<TElement>: a data-driven HUD (JSON): its elements, theme and switches.
using System.Collections.Generic;

namespace ArcanumLib.Gui.Hud
{
    public class HudDefinition<TElement> where TElement : HudElementDefinition
    {
        public bool enabled = true;
        public List<TElement> elements = new List<TElement>();
    }
}
