// Stand-in of the game's type Vintagestory.API.Common.IWorldPlayerData: a player's data in this world.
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
    public interface IWorldPlayerData
    {
        string PlayerUID { get; }
        EnumGameMode CurrentGameMode { get; set; }
        int Deaths { get; }
        float PickingRange => 5f;
        /// <summary>
        /// Every read builds fresh controls here; the game returns the player's own.
        /// </summary>
        EntityControls EntityControls => new EntityControls();
    }
}
