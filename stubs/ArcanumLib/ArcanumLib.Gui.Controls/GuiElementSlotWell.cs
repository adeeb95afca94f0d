// Stand-in of ArcanumLib's type ArcanumLib.Gui.Controls.GuiElementSlotWell: the recessed well drawn behind an item slot.
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace ArcanumLib.Gui.Controls
{
    public class GuiElementSlotWell : GuiElement
    {
        public GuiElementSlotWell(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            Bounds.CalcWorldBounds();
            BrassTheme.DrawRecessedWell(ctx, Bounds.bgDrawX, Bounds.bgDrawY, Bounds.OuterWidth, Bounds.OuterHeight, ArcanumGuiTheme.Palette);
        }
    }
}
