// Stand-in of the game's type Vintagestory.API.Client.IconUtil: the game's icon drawing; draws with Cairo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.API.Client
{
    public class IconUtil
    {
        public void DrawArrowRight(Cairo.Context cr, double strokeWidth, bool stroke = true, bool defaultColor = true)
        {
            // The stub draws a plain 10 by 10 triangle and ignores defaultColor, while the game
            // sets its own arrow colour when defaultColor is true.
            cr.MoveTo(0, 0); cr.LineTo(10, 5); cr.LineTo(0, 10); cr.ClosePath();
            cr.LineWidth = strokeWidth; if (stroke) cr.Stroke(); else cr.Fill();
        }
    }
}
