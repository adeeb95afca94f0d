// Stand-in of the maker's type ArcanumLib.Gui.Hud.HudTheme: colours, fonts and layout of a HUD, mergeable over another theme.
namespace ArcanumLib.Gui.Hud
{
    public class HudTheme
    {
        public string frame, frameSymbol;
        public bool? hideCornerSymbols, textShadow;
        public double? panelWidth, maxPanelWidth, padding;
        public HudThemeColors colors;
        public HudThemeFonts fonts;
        public HudThemeLayout layout;

        public virtual HudTheme Merge(HudTheme overlay) => overlay ?? this;
    }
}
