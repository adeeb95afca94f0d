// Stand-in of the game's type Vintagestory.Server.ServerEventManager: the server's events; the host triggers them.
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

namespace Vintagestory.Server
{
    public class ServerEventManager : CoreServerEventManager, IServerEventAPI
    {
        public event TrySpawnEntityDelegate OnTrySpawnEntity;

        /// <summary>True when every OnTrySpawnEntity handler lets the entity spawn.</summary>
        public bool TriggerTrySpawnEntity(IBlockAccessor blockAccessor, ref EntityProperties properties, Vec3d position, long herdId)
        {
            if (OnTrySpawnEntity == null) return true;
            foreach (TrySpawnEntityDelegate handler in OnTrySpawnEntity.GetInvocationList())
                if (!handler(blockAccessor, ref properties, position, herdId)) return false;
            return true;
        }

        public ServerEventManager(Func<long> clock) : base(clock) { }
        public event PlayerDelegate PlayerJoin;
        public event ChunkColumnLoadedDelegate ChunkColumnLoaded;
        public event PlayerDelegate PlayerNowPlaying;
        public event PlayerDelegate PlayerLeave;
        public event PlayerDelegate PlayerDisconnect;
        public event PlayerDelegate PlayerCreate;
        public event PlayerDelegate PlayerRespawn;
        public event PlayerDeathDelegate PlayerDeath;
        public event Action GameWorldSave;
        public event Action SaveGameLoaded;
        /// <summary>
        /// No method of this class raises SaveGameCreated, and an event can be raised only from
        /// inside the class that declares it, so its handlers never run in this stub. The game,
        /// unlike this stub, raises it when a new save game is created.
        /// </summary>
        public event Action SaveGameCreated;
        public event EntityDeathDelegate OnEntityDeath;
        public event EntityDelegate OnEntitySpawn;
        public event EntityDelegate OnEntityLoaded;
        public event EntityDespawnDelegate OnEntityDespawn;
        public event BlockPlacedDelegate DidPlaceBlock;
        public event BlockBreakDelegate BreakBlock;
        public event BlockBrokenDelegate DidBreakBlock;
        public event BlockUsedDelegate DidUseBlock;
        public event PlayerChatDelegate PlayerChat;
        public event OnInteractDelegate OnPlayerInteractEntity;
        public event Action<IServerPlayer, ItemStack> DidCraftItem;
        public event Action<IServerPlayer, ItemStack> DidSmeltItem;
        readonly Dictionary<EnumServerRunPhase, List<Action>> runPhaseHandlers = new Dictionary<EnumServerRunPhase, List<Action>>();
        public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler)
        {
            if (!runPhaseHandlers.TryGetValue(runPhase, out var l)) runPhaseHandlers[runPhase] = l = new List<Action>();
            l.Add(handler);
        }
        public void Timer(Action handler, double interval) => RegisterGameTickListener(_ => handler(), (int)(interval * 1000));
        public void TriggerRunPhase(EnumServerRunPhase phase) { if (runPhaseHandlers.TryGetValue(phase, out var l)) foreach (var h in l.ToArray()) h(); }
        public void TriggerPlayerCreate(IServerPlayer p) => PlayerCreate?.Invoke(p);
        public void TriggerChunkColumnLoaded(Vec2i chunkCoord, IWorldChunk[] chunks) => ChunkColumnLoaded?.Invoke(chunkCoord, chunks);
        public void TriggerPlayerJoin(IServerPlayer p) => PlayerJoin?.Invoke(p);
        public void TriggerPlayerNowPlaying(IServerPlayer p) => PlayerNowPlaying?.Invoke(p);
        public void TriggerPlayerLeave(IServerPlayer p) { PlayerLeave?.Invoke(p); PlayerDisconnect?.Invoke(p); }
        public void TriggerPlayerDeath(IServerPlayer p, DamageSource s) => PlayerDeath?.Invoke(p, s);
        public void TriggerPlayerRespawn(IServerPlayer p) => PlayerRespawn?.Invoke(p);
        public void TriggerGameWorldSave() => GameWorldSave?.Invoke();
        public void TriggerSaveGameLoaded() => SaveGameLoaded?.Invoke();
        public void TriggerEntityDeath(Entity e, DamageSource s) => OnEntityDeath?.Invoke(e, s);
        public void TriggerEntitySpawn(Entity e) => OnEntitySpawn?.Invoke(e);
        public void TriggerEntityLoaded(Entity e) => OnEntityLoaded?.Invoke(e);
        public void TriggerEntityDespawn(Entity e, EntityDespawnData d) => OnEntityDespawn?.Invoke(e, d);
        public void TriggerDidPlaceBlock(IServerPlayer p, int oldId, BlockSelection sel, ItemStack stack) => DidPlaceBlock?.Invoke(p, oldId, sel, stack);
        public void TriggerBreakBlock(IServerPlayer p, BlockSelection sel, ref float dropQuantityMultiplier, ref EnumHandling handling) => BreakBlock?.Invoke(p, sel, ref dropQuantityMultiplier, ref handling);
        public void TriggerDidBreakBlock(IServerPlayer p, int oldId, BlockSelection sel) => DidBreakBlock?.Invoke(p, oldId, sel);
        public void TriggerDidUseBlock(IServerPlayer p, BlockSelection sel) => DidUseBlock?.Invoke(p, sel);
        public void TriggerPlayerChat(IServerPlayer p, int channelId, ref string message, ref string data, BoolRef consumed) => PlayerChat?.Invoke(p, channelId, ref message, ref data, consumed);
        public void TriggerDidCraftItem(IServerPlayer p, ItemStack stack) => DidCraftItem?.Invoke(p, stack);
        public void TriggerDidSmeltItem(IServerPlayer p, ItemStack stack) => DidSmeltItem?.Invoke(p, stack);
        public void TriggerPlayerInteractEntity(Entity e, IPlayer p, ItemSlot slot, Vec3d hit, int mode, ref EnumHandling handling) => OnPlayerInteractEntity?.Invoke(e, p, slot, hit, mode, ref handling);
    }
}
