// Stand-in of the game's type Vintagestory.API.MathTools.LineRectangled: the box a rich text component takes on one line.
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

namespace Vintagestory.API.MathTools
{
    public class LineRectangled
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
        public double LineHeight;
        public LineRectangled() { }
        public bool PointInside(double x, double y) => x >= X && y >= Y && x < X + Width && y < Y + Height;
        public LineRectangled(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
    }
}
