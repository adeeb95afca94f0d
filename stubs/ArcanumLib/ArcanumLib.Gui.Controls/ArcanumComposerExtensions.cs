// Stand-in of ArcanumLib's composer extensions (ArcanumLib.Gui.Controls): add the library's controls to a GuiComposer.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ArcanumLib.Gui.Controls
{
    public static class ArcanumComposerExtensions
    {
        public static GuiComposer AddPlaque(this GuiComposer composer, ElementBounds bounds, string key = null)
            => composer.AddStaticElement(new GuiElementPlaque(composer.Api, bounds), key);

        public static GuiComposer AddTooltip(this GuiComposer composer, ElementBounds bounds, string text, string key = null)
            => composer.AddInteractiveElement(new GuiElementArcanumTooltip(composer.Api, bounds.FlatCopy(), text), key);

        public static GuiComposer AddArcanumButton(this GuiComposer composer, string text, ActionConsumable onClick, ElementBounds bounds,
            ArcanumButtonStyle style = ArcanumButtonStyle.Default, string key = null)
            => composer.AddInteractiveElement(new ArcanumButton(composer.Api, text, onClick, bounds, style), key);

        public static GuiComposer AddArcanumProgressBar(this GuiComposer composer, ElementBounds bounds, double value, string key = null)
            => composer.AddInteractiveElement(new ArcanumProgressBar(composer.Api, bounds, value), key);

        public static ArcanumProgressBar GetArcanumProgressBar(this GuiComposer composer, string key)
            => composer.GetElement(key) as ArcanumProgressBar;
    }
}
