// Stand-in of the game's type Vintagestory.API.Common.ITagRegistry`1: a registry that turns tag names into a tag set of type T.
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
    public interface ITagRegistry<T>
    {
        bool TryCreateTagSet(ref T set, ReadOnlySpan<string> tags);
    }
}
