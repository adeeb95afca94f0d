// Stand-in of the game's type Vintagestory.API.Server.IServerEventAPI: the server's events (with the host's craft and smelt events).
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

namespace Vintagestory.API.Server
{
    public interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerJoin;
        event PlayerDelegate PlayerNowPlaying;
        event PlayerDelegate PlayerLeave;
        event PlayerDelegate PlayerDisconnect;
        event PlayerDelegate PlayerCreate;
        event PlayerDelegate PlayerRespawn;
        event PlayerDeathDelegate PlayerDeath;
        event Action GameWorldSave;
        /// <summary>Asked before a creature spawns; a handler returning false cancels it.</summary>
        event TrySpawnEntityDelegate OnTrySpawnEntity;
        event ChunkColumnLoadedDelegate ChunkColumnLoaded;
        event Action SaveGameLoaded;
        event Action SaveGameCreated;
        event EntityDeathDelegate OnEntityDeath;
        event EntityDelegate OnEntitySpawn;
        event EntityDelegate OnEntityLoaded;
        event EntityDespawnDelegate OnEntityDespawn;
        event BlockPlacedDelegate DidPlaceBlock;
        event BlockBreakDelegate BreakBlock;
        event BlockBrokenDelegate DidBreakBlock;
        event BlockUsedDelegate DidUseBlock;
        event PlayerChatDelegate PlayerChat;
        event OnInteractDelegate OnPlayerInteractEntity;
        /// <summary>A player crafted a stack (the host's "craft" line); the quest system counts its craft objectives.</summary>
        event Action<IServerPlayer, ItemStack> DidCraftItem;
        /// <summary>A player smelted a stack (the host's "smelt" line); the quest system counts its smelt objectives.</summary>
        event Action<IServerPlayer, ItemStack> DidSmeltItem;
        void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
        void Timer(Action handler, double interval);
    }
}
