// Stand-in of the game's type Vintagestory.API.MathTools.ISize3: a size in three dimensions.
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

namespace Vintagestory.API.MathTools
{
    public interface ISize3
    {
        float Width { get; }
        float Height { get; }
        float Length { get; }
    }
}
