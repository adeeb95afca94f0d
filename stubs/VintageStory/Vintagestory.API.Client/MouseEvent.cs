// Stand-in of the game's type Vintagestory.API.Client.MouseEvent: a mouse press.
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

namespace Vintagestory.API.Client
{
    public class MouseEvent
    {
        public int X, Y;
        public double DeltaX, DeltaY;
        public EnumMouseButton Button;
        public bool Handled;
        public MouseEvent(int x, int y, EnumMouseButton button = EnumMouseButton.None) { X = x; Y = y; Button = button; }
    }
}
