// Stand-in of ArcanumLib's type ArcanumLib.Gui.Controls.ArcanumProgressBar: a themed bar showing a value 0..1.
using System;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace ArcanumLib.Gui.Controls
{
    public class ArcanumProgressBar : GuiElement
    {
        public double Value { get; private set; }

        public ArcanumProgressBar(ICoreClientAPI capi, ElementBounds bounds, double value) : base(capi, bounds) => SetValue(value);

        public void SetValue(double value) => Value = Math.Clamp(value, 0, 1);

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            Bounds.CalcWorldBounds();
            var p = ArcanumGuiTheme.Palette;
            ArcanumGuiTheme.FillRoundedRect(ctx, Bounds.bgDrawX, Bounds.bgDrawY, Bounds.OuterWidth, Bounds.OuterHeight, scaled(3), p.SurfaceDeepest);
            ArcanumGuiTheme.StrokeRoundedRect(ctx, Bounds.bgDrawX, Bounds.bgDrawY, Bounds.OuterWidth, Bounds.OuterHeight, scaled(3), p.Accent, scaled(1));
        }
    }
}
