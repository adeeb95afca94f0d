// Stand-in of the game's type Vintagestory.API.Common.AssetExtensions: decodes an image asset into a bitmap.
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

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Decodes an asset's bytes into a bitmap, handing over the client's logger when capi is given.
    /// </summary>
    public static class AssetExtensions
    {
        public static BitmapExternal ToBitmap(this IAsset asset, ICoreClientAPI capi) => new BitmapExternal(asset.Data, asset.Data.Length, capi?.Logger);
    }
}
