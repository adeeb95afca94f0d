// Stand-in of the game's type Vintagestory.GameContent.BlockEntityBellows: the bellows block entity: a push animates for a time and blows air.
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
    /// <summary>
    /// Interact refuses a new push until the animation time divided by PumpingSpeed has passed, for
    /// example 1.2 s at speed 1.
    /// </summary>
    public class BlockEntityBellows : BlockEntity
    {
        protected float animationDuration = 1.2f;
        protected long interactStartTotalMs;
        public float PumpingSpeed = 1;
        public bool Interact(IPlayer byPlayer)
        {
            if (Api != null && Api.World.ElapsedMilliseconds - interactStartTotalMs < animationDuration / PumpingSpeed * 1000) return false;
            interactStartTotalMs = Api?.World.ElapsedMilliseconds ?? 0;
            return true;
        }
    }
}
