// Stand-in of the game's type Vintagestory.Common.FolderOrigin: assets read from a part's assets folder.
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

namespace Vintagestory.Common
{
    public class FolderOrigin : IAssetOrigin
    {
        public string OriginPath { get; }
        public FolderOrigin(string path) { OriginPath = path; }
    }
}
