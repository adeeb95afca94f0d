// Stand-in of the game's type Vintagestory.API.Client.MouseWheelEventArgs: a mouse wheel turn.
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
    public class MouseWheelEventArgs
    {
        public int delta;
        public float deltaPrecise;
        public int value;
        public bool IsHandled { get; private set; }
        public void SetHandled(bool value = true) { IsHandled = value; }
    }
}
