// Stand-in of the game's type Vintagestory.API.Datastructures.TreeModifiedListener: a listener on a path of a synced attribute tree.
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

namespace Vintagestory.API.Datastructures
{
    public class TreeModifiedListener
    {
        /// <summary>The path listened to; null hears every change.</summary>
        public string path;
        public Action listener;
    }
}
