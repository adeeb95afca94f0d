// Stand-in of the game's type Vintagestory.API.Client.IAmbientManager: the client's ambient (fog, colour) manager, holding the named modifiers.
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
    public interface IAmbientManager
    {
        Vintagestory.API.Datastructures.OrderedDictionary<string, AmbientModifier> CurrentModifiers { get; }
    }
}
