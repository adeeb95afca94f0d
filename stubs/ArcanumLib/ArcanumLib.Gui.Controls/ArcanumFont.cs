// Stand-in of ArcanumLib's type ArcanumLib.Gui.Controls.ArcanumFont: the maker's text fonts; each read gives a fresh font to adjust.
using Vintagestory.API.Client;

namespace ArcanumLib.Gui.Controls
{
    public static class ArcanumFont
    {
        public static CairoFont Body => new CairoFont(15, "Sans");
        public static CairoFont BodyBold => new CairoFont(15, "Sans").WithWeight(Cairo.FontWeight.Bold);
        public static CairoFont Caption => new CairoFont(12, "Sans").WithColor(new[] { 0.78, 0.72, 0.6, 1 });
    }
}
