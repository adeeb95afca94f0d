// Stand-in of the game's type Vintagestory.API.Client.ElementBounds: an element's place and size in a dialog.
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
    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight;
        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight)
            => new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
        /// <summary>A copy of the same size just right of this one, moved by dx and dy.</summary>
        public ElementBounds RightCopy(double dx = 0, double dy = 0)
            => Fixed(fixedX + fixedWidth + dx, fixedY + dy, fixedWidth, fixedHeight);
        public ElementBounds WithFixedWidth(double width) { fixedWidth = width; return this; }
    }
}
