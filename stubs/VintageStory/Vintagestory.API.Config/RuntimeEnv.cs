// Stand-in of the game's type Vintagestory.API.Config.RuntimeEnv: facts of the running process.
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

namespace Vintagestory.API.Config
{
    public static class RuntimeEnv
    {
        /// <summary>The managed id of the thread that runs the game loop (the one that first asks).</summary>
        public static int MainThreadId = Environment.CurrentManagedThreadId;
        /// <summary>The GUI scale; the same value GuiElement.scaled multiplies by.</summary>
        public static float GUIScale => (float)Vintagestory.API.Client.GuiElement.GuiScale;
    }
}
