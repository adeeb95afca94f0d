// Stand-in of ArcanumLib's type ArcanumLib.Gui.Controls.GuiElementArcanumTooltip: text shown while the mouse is over an
// area (showing it is the engine's drawing; the stand-in keeps the text).
using Vintagestory.API.Client;

namespace ArcanumLib.Gui.Controls
{
    public class GuiElementArcanumTooltip : GuiElement
    {
        public readonly string Text;
        public GuiElementArcanumTooltip(ICoreClientAPI capi, ElementBounds bounds, string text) : base(capi, bounds) { Text = text; }
    }
}
