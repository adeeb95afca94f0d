// Stand-in of the game's type Vintagestory.Common.PlayerWorldData: a player's data in the world.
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

namespace Vintagestory.Common
{
    public class PlayerWorldData : IWorldPlayerData
    {
        public string PlayerUID { get; set; }
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
        public PlayerSpawnPos SpawnPosition { get; set; }
        public int Deaths { get; set; }
        /// <summary>The controls of the player's entity, once the player has one.</summary>
        public Func<EntityControls> ControlsOf;
        public EntityControls EntityControls => ControlsOf?.Invoke() ?? new EntityControls();
    }
}
