// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ArcanumDialogComposerHelpers: the maker's dialog background (a shaded game background; the stand-in draws nothing).
using Vintagestory.API.Client;

namespace ArcanumLib.Gui.Controls
{
    public static class ArcanumDialogComposerHelpers
    {
        public static GuiComposer AddArcanumDialogBackground(this GuiComposer composer, ElementBounds bounds, bool withTitleBar = true, bool closeOnOutsideClick = false)
            => composer.AddShadedDialogBG(bounds, withTitleBar);
    }
}
