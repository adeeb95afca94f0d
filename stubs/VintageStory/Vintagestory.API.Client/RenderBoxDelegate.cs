// Stand-in of the game's type Vintagestory.API.Client.RenderBoxDelegate: the callback that draws one selection box.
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
    public delegate void RenderBoxDelegate(Cuboidf box, float lineWidth, Vec4f color);
}
