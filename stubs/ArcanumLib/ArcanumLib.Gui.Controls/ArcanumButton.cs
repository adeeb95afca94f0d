// Stand-in of ArcanumLib's type ArcanumLib.Gui.Controls.ArcanumButton: a themed button; a click on it runs its handler.
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ArcanumLib.Gui.Controls
{
    public class ArcanumButton : GuiElement
    {
        public string Text;
        public ArcanumButtonStyle Style;
        private readonly ActionConsumable onClick;

        public ArcanumButton(ICoreClientAPI capi, string text, ActionConsumable onClick, ElementBounds bounds, ArcanumButtonStyle style) : base(capi, bounds)
        {
            Text = text; this.onClick = onClick; Style = style;
        }

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            Bounds.CalcWorldBounds();
            var p = ArcanumGuiTheme.Palette;
            ArcanumGuiTheme.FillRoundedRect(ctx, Bounds.bgDrawX, Bounds.bgDrawY, Bounds.OuterWidth, Bounds.OuterHeight, scaled(4), p.SurfaceBase);
            ArcanumGuiTheme.StrokeRoundedRect(ctx, Bounds.bgDrawX, Bounds.bgDrawY, Bounds.OuterWidth, Bounds.OuterHeight, scaled(4),
                Style == ArcanumButtonStyle.Sacred ? p.AccentBright : p.Accent, scaled(Style == ArcanumButtonStyle.Sacred ? 2 : 1));
        }

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            args.Handled = true;
            api.Gui.PlaySound("menubutton_press");
            onClick?.Invoke();
        }
    }
}
