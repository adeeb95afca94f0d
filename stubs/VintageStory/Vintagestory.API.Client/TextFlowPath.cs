// Stand-in of the game's type Vintagestory.API.Client.TextFlowPath: the horizontal span text may flow in between two heights.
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
    public class TextFlowPath
    {
        public double X1;
        public double Y1;
        public double X2;
        public double Y2;
        public TextFlowPath() { }
        public TextFlowPath(double boxWidth) { X2 = boxWidth; Y2 = 99999; }
        public TextFlowPath(double x1, double y1, double x2, double y2) { X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; }
    }
}
