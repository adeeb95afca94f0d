// Stand-in of the game's type Vintagestory.API.Common.IAsset: a loaded asset.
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

namespace Vintagestory.API.Common
{
    public interface IAsset
    {
        AssetLocation Location { get; }
        string Name { get; }
        byte[] Data { get; set; }
        IAssetOrigin Origin { get; set; }
        T ToObject<T>(Newtonsoft.Json.JsonSerializerSettings settings = null);
        string ToText();
        bool IsPatched { get; set; }
    }
}
