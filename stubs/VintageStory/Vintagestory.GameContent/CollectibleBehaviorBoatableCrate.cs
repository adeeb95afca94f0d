// Stand-in of the game's type Vintagestory.GameContent.CollectibleBehaviorBoatableCrate: a crate behavior that can ride on a boat: a held bag of the crate's slots.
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

namespace Vintagestory.GameContent
{
    public class CollectibleBehaviorBoatableCrate : CollectibleBehaviorHeldBag
    {
        public CollectibleBehaviorBoatableCrate(CollectibleObject collObj) : base(collObj) { }
    }
}
