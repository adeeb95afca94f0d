// Stand-in of the maker's library type ArcanumLib.Gui.Theme.GuiThemePalette: the colours of a GUI theme.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ArcanumLib.Gui.Theme
{
    public class GuiThemePalette
    {
        public RGBA TextPrimary = RGBA.From(240, 228, 205);
        public RGBA TextSecondary = RGBA.From(190, 172, 140);
        public RGBA SurfaceDeepest = new RGBA(0.08, 0.06, 0.05, 0.95);
        public RGBA SurfaceBase = new RGBA(0.16, 0.12, 0.09, 0.95);
        public RGBA BorderShadow = new RGBA(0, 0, 0, 0.6);
        public RGBA Accent = new RGBA(0.78, 0.6, 0.3);
        public RGBA AccentBright = new RGBA(0.95, 0.78, 0.42);
        public RGBA AccentSoft = new RGBA(0.62, 0.5, 0.3, 0.8);
        public RGBA AccentDim = new RGBA(0.78, 0.6, 0.3, 0.35);
        public RGBA Highlight = ArcanumGuiTheme.Highlight;
        public RGBA TextMuted = ArcanumGuiTheme.TextMuted;
        public RGBA TextDisabled = ArcanumGuiTheme.TextDisabled;
        public RGBA SurfaceElevated = ArcanumGuiTheme.SurfaceElevated;
        public RGBA SurfaceCard = ArcanumGuiTheme.SurfaceCard;
        public RGBA SurfaceCardHover = ArcanumGuiTheme.SurfaceCardHover;
        public RGBA SurfaceCardActive = ArcanumGuiTheme.SurfaceCardActive;
        public RGBA BorderSubtle = ArcanumGuiTheme.BorderSubtle;
        public RGBA BorderDefault = ArcanumGuiTheme.BorderDefault;
        public RGBA BorderStrong = ArcanumGuiTheme.BorderStrong;
        public RGBA BorderSilver = ArcanumGuiTheme.BorderSilver;
        public RGBA BorderSilverBright = ArcanumGuiTheme.BorderSilverBright;
        public RGBA StatusAvailable = ArcanumGuiTheme.StatusAvailable;
        public RGBA StatusActive = ArcanumGuiTheme.StatusActive;
        public RGBA StatusComplete = ArcanumGuiTheme.StatusComplete;
        public RGBA StatusLocked = ArcanumGuiTheme.StatusLocked;
        public RGBA StatusCooldown = ArcanumGuiTheme.StatusLocked;
        public RGBA StatusFailed = ArcanumGuiTheme.StatusFailed;

        /// <summary>The library's default colours.</summary>
        public static GuiThemePalette Vanilla => new GuiThemePalette();
    }
}
