// Stand-in of ArcanumLib's type ArcanumLib.Gui.Theme.GuiThemePalette: the named colours of a GUI theme.
namespace ArcanumLib.Gui.Theme
{
    public class GuiThemePalette
    {
        public RGBA SurfaceDeepest { get; set; } = new RGBA(0.08, 0.06, 0.05, 0.95);
        public RGBA SurfaceBase { get; set; } = new RGBA(0.16, 0.12, 0.09, 0.95);
        public RGBA BorderShadow { get; set; } = new RGBA(0, 0, 0, 0.6);
        public RGBA Accent { get; set; } = new RGBA(0.78, 0.6, 0.3);
        public RGBA AccentBright { get; set; } = new RGBA(0.95, 0.78, 0.42);
        public RGBA TextSecondary { get; set; } = new RGBA(0.75, 0.7, 0.62);
    }
}
