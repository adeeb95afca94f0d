// Stand-in of the game's type Vintagestory.API.Common.VtmlUtilApiAdditions: registers a converter for a custom VTML tag.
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
    public static class VtmlUtilApiAdditions
    {
        public static void RegisterVtmlTagConverter(this ICoreAPI api, string tagName, Tag2RichTextDelegate converterHandler)
        {
            VtmlUtil.TagConverters[tagName] = converterHandler;
        }
    }
}
