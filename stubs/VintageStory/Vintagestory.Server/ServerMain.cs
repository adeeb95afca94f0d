// Stand-in of the game's type Vintagestory.Server.ServerMain: the server's world; it holds the players and sends block, entity and chat changes to the client.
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
using Vintagestory.Common;

namespace Vintagestory.Server
{
    public class ServerMain : Vintagestory.Common.GameWorld, IServerWorldAccessor, IBlockAccessor
    {
        /// <summary>The loaded chunk at the position, with its blocks, block entities and moddata; none while its column is unloaded (the world map's unloaded columns).</summary>
        public IWorldChunk GetChunkAtBlockPos(BlockPos pos)
        {
            var chunk = WorldMap.GetServerChunk(WorldMap.ChunkIndex3D(pos.X >> 5, pos.Y >> 5, pos.Z >> 5, pos.dimension));
            chunk?.Place(this, pos.X >> 5, pos.Y >> 5, pos.Z >> 5);
            return chunk;
        }
        /// <summary>2D indices of chunk columns the server keeps loaded regardless of players.</summary>
        internal readonly HashSet<long> forceLoadedChunkColumns = new HashSet<long>();
        internal readonly ChunkServerThread chunkThread = new ChunkServerThread();
        internal readonly Vintagestory.Common.FastRWLock loadedChunksLock = new Vintagestory.Common.FastRWLock();
        /// <summary>The loaded chunks by 3D index (the world map's own dictionary).</summary>
        internal readonly Dictionary<long, ServerChunk> loadedChunks;
        public List<System.Threading.Thread> Serverthreads = new List<System.Threading.Thread>();
        public Dictionary<string, string> RemappedEntities { get; } = new Dictionary<string, string>();
        /// <summary>Gives the entity its registered type (its behaviours are made from it) and adds it to the chunk at the index and to the world's loaded entities.</summary>
        public bool LoadEntity(Entity entity, long fromChunkIndex3d)
        {
            entity.Properties = GetEntityType(entity.Code) ?? entity.Properties;
            // An entity placed into its chunk before it is loaded stays there once.
            var chunk = WorldMap.GetServerChunk(fromChunkIndex3d);
            if (chunk != null && !chunk.Entities.Take(chunk.EntitiesCount).Contains(entity)) chunk.AddEntity(entity);
            SpawnEntity(entity);
            return true;
        }
        public ServerWorldMap WorldMap { get; } = new ServerWorldMap();
        public ServerCoreAPI ServerApi;
        public Vintagestory.Common.LocalConnection Connection;
        public readonly List<ServerPlayer> Players = new List<ServerPlayer>();
        /// <summary>The data of every player who has joined, online or not, kept with the save game.</summary>
        public readonly Dictionary<string, ServerPlayerData> KnownPlayerData = new Dictionary<string, ServerPlayerData>();
        public readonly Dictionary<string, IPlayerRole> Roles = new Dictionary<string, IPlayerRole>();
        SaveGame saveGame;
        /// <summary>The world's save game; setting it opens the world's database on it, sets the calendar on from the hours it was saved at, puts its known players' data, player groups and land claims back and leaves the columns of its stored chunks unloaded until a player comes near.</summary>
        public SaveGame SaveGameNative
        {
            get => saveGame;
            set
            {
                saveGame = value; chunkThread.gameDatabase.Open(value);
                if (value.TotalHours > 0) ((GameCalendar)Calendar).StartTotalHours += value.TotalHours - Calendar.TotalHours;
                foreach (var known in value.PlayerData) KnownPlayerData[known.PlayerUID] = known;
                foreach (var group in value.PlayerGroups) ServerApi.PlayerGroupsById[group.Uid] = group;
                foreach (var claim in value.LandClaims) base.Add(claim);
                if (value.LandClaims.Count > 0) SendClaims();
                foreach (var c in value.Chunks) WorldMap.UnloadedColumns.Add(WorldMap.MapChunkIndex2D(c.Position.X, c.Position.Z));
            }
        }
        public override EnumAppSide Side => EnumAppSide.Server;
        public override IPlayer[] AllOnlinePlayers => Players.Where(p => p.ConnectionState == EnumClientState.Playing).ToArray<IPlayer>();
        public override IPlayer[] AllPlayers => Players.ToArray<IPlayer>();
        ServerEventManager EventManager => (ServerEventManager)ServerApi.EventNative;
        /// <summary>The engine's server systems, ticked before the game tick listeners.</summary>
        public ServerSystem[] Systems = Array.Empty<ServerSystem>();
        long lastTickMs;

        public override void Tick(float dt) => Process(dt);
        /// <summary>One server tick: main thread tasks, the chunk thread's systems, the systems, the game tick listeners, the entities.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void Process(float dt)
        {
            ProcessMain();
            // The chunk thread's systems (saving, unloading) take their turn once a tick.
            chunkThread.loadsavegame.OnSeparateThreadTick();
            chunkThread.unloadChunks.OnSeparateThreadTick();
            UpdateLoadedColumns();
            foreach (var s in Systems) s.OnServerTick(dt);
            long now = SharedClock;
            EventManager.TriggerGameTick(now - lastTickMs, this);
            lastTickMs = now;
            TickEntities(dt);
            SendEntityPositions();
            SendEntityAttributes();
        }
        readonly Dictionary<long, EntityPos> sentPositions = new Dictionary<long, EntityPos>();
        /// <summary>As the game's position packets: each entity (not a player, who moves itself on its client) whose position changed since it was last sent goes to the client.</summary>
        void SendEntityPositions()
        {
            var moved = new List<(long, EntityPos)>();
            foreach (var e in LoadedEntities.Values.ToArray())
            {
                if (e is EntityPlayer) continue;
                var p = e.Pos;
                if (sentPositions.TryGetValue(e.EntityId, out var last) && last.X == p.X && last.Y == p.Y && last.Z == p.Z && last.Dimension == p.Dimension
                    && last.Yaw == p.Yaw && last.Pitch == p.Pitch && last.Roll == p.Roll) continue;
                var copy = p.Copy();
                moved.Add((e.EntityId, copy));
                sentPositions[e.EntityId] = copy;
            }
            foreach (var id in sentPositions.Keys.Where(id => !LoadedEntities.ContainsKey(id)).ToArray()) sentPositions.Remove(id);
            if (moved.Count > 0) Connection.SendToClient(() => Connection.Client?.ReceiveEntityPositions(moved));
        }
        /// <summary>As the game's attribute packets: each entity's watched attributes at the paths marked dirty go to the client in the byte form of a partial update (type id, then value; none where the path was deleted), the whole tree after MarkAllDirty in the tree's byte form.</summary>
        void SendEntityAttributes()
        {
            var changed = new List<(long, string, byte[])>();
            foreach (var e in LoadedEntities.Values.ToArray())
            {
                var wa = e.WatchedAttributes;
                if (wa.allDirty) changed.Add((e.EntityId, null, AttributeBytes(wa, false)));
                else foreach (var path in wa.dirtyPaths) changed.Add((e.EntityId, path, wa.GetAttributeByPath(path) is IAttribute a ? AttributeBytes(a, true) : null));
                wa.allDirty = false; wa.dirtyPaths.Clear();
            }
            if (changed.Count > 0) Connection.SendToClient(() => Connection.Client?.ReceiveEntityAttributes(changed));
        }
        static byte[] AttributeBytes(IAttribute attr, bool withTypeId)
        {
            using var ms = new MemoryStream();
            using (var writer = new BinaryWriter(ms)) { if (withTypeId) writer.Write((byte)attr.GetAttributeId()); attr.ToBytes(writer); }
            return ms.ToArray();
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void ProcessMain() => EventManager.RunMainThreadTasks();

        /// <summary>Hands a client's packet to its channel handler, block entity or inventory (a slot click).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void HandleClientPacket_mainthread(ReceivedClientPacket cpk)
        {
            var p = cpk.Packet;
            if (p.Id == Packet_Client.BlockEntityPacket) { GetBlockEntity(p.Pos)?.OnReceivedClientPacket(cpk.client, p.Index, p.Data); return; }
            if (p.ActivateInventorySlot is { } click) { ((cpk.client.InventoryManager.GetInventory(click.TargetInventoryId) as InventoryBase)?.InvNetworkUtil as InventoryNetworkUtil)?.HandleClientPacket(cpk.client, p.Id, p); return; }
            var ch = ServerApi.NetworkNative.GetChannel(p.Channel) as Vintagestory.Common.NetworkChannel;
            if (ch == null) { Logger.Warning("Packet on unknown channel {0}", p.Channel); return; }
            ch.Receive(cpk.client, p.Index, p.Data);
        }

        public ServerMain(Vintagestory.Common.LocalConnection connection)
        {
            Connection = connection; connection.Server = this;
            loadedChunks = WorldMap.LoadedChunks;
            Roles["suplayer"] = new Vintagestory.Common.PlayerRole { Code = "suplayer", Name = "Survival player", PrivilegeLevel = 0, Privileges = { Privilege.chat, Privilege.build, Privilege.useblock, Privilege.attackcreatures, Privilege.attackplayers, Privilege.claimland, Privilege.selfkill } };
            Roles["admin"] = new Vintagestory.Common.PlayerRole { Code = "admin", Name = "Admin", PrivilegeLevel = 99999, Privileges = Privilege.AllCodes.ToList() };
        }

        public ServerPlayer JoinPlayer(string uid, string name, string roleCode)
        {
            var plr = new ServerPlayer { Server = this, PlayerUID = uid, PlayerName = name, Role = Roles[roleCode] };
            plr.ServerDataNative = KnownPlayerData.TryGetValue(uid, out var known) ? known : new ServerPlayerData { PlayerUID = uid };
            plr.ServerDataNative.LastKnownPlayername = name; plr.ServerDataNative.RoleCode = roleCode;
            KnownPlayerData[uid] = plr.ServerDataNative;
            // A player who was here before gets back the world data the world database keeps: mod data, game mode, entity and inventories.
            var stored = chunkThread.gameDatabase.GetPlayerData(uid);
            var worldData = stored == null ? new ServerWorldPlayerData { PlayerUID = uid } : SerializerUtil.Deserialize<ServerWorldPlayerData>(stored);
            plr.WorldDataNative = worldData;
            plr.WorldDataNative.PlayerUID = uid;
            plr.InventoryManagerNative = new Vintagestory.Common.PlayerInventoryManager(uid, ServerApi);
            plr.Entity = new EntityPlayer { PlayerUID = uid, Properties = new EntityProperties { Code = new AssetLocation("player") } };
            plr.Entity.Pos.SetFrom(DefaultSpawnPosition); plr.Entity.ServerPos.SetFrom(DefaultSpawnPosition);
            if (worldData.EntityPlayerSerialized != null) using (var reader = new BinaryReader(new MemoryStream(worldData.EntityPlayerSerialized))) plr.Entity.FromBytes(reader, false);
            foreach (var inv in plr.InventoryManagerNative.Inventories.Values.OfType<InventoryBase>())
                if (worldData.InventoriesSerialized.TryGetValue(inv.InventoryID, out var invBytes)) inv.FromTreeAttributes(TreeAttribute.CreateFromBytes(invBytes));
            worldData.EntityPlayer = plr.Entity; worldData.inventories = plr.InventoryManagerNative.Inventories;
            var mode = worldData.CurrentGameMode;
            Connection.SendToPlayer(plr, () => { if (Connection.Client?.Player is IPlayer p) p.WorldData.CurrentGameMode = mode; });
            SetGroups(plr);
            // A player picks up items and takes damage (the player entity's "collectitems" and "health" behaviors).
            plr.Entity.AddBehavior(new Vintagestory.GameContent.EntityBehaviorCollectEntities(plr.Entity));
            var health = new Vintagestory.GameContent.EntityBehaviorHealth(plr.Entity);
            health.Initialize(plr.Entity.Properties, new JsonObject(null));
            plr.Entity.AddBehavior(health);
            Players.Add(plr);
            SpawnEntity(plr.Entity);
            EventManager.TriggerPlayerCreate(plr);
            EventManager.TriggerPlayerJoin(plr);
            EventManager.TriggerPlayerNowPlaying(plr);
            return plr;
        }
        /// <summary>The player's groups are those of his memberships, on the server and on his client.</summary>
        public void SetGroups(ServerPlayer plr)
        {
            var groups = plr.Groups = plr.ServerDataNative.PlayerGroupMemberships.Values.ToArray();
            Connection.SendToPlayer(plr, () => Connection.Client.ReceivePlayerGroups(groups));
        }
        public void Disconnect(ServerPlayer plr, string message)
        {
            plr.ConnectionState = EnumClientState.Offline;
            EventManager.TriggerPlayerLeave(plr);
            StorePlayerData(plr);
            Players.Remove(plr);
            if (plr.Entity != null) DespawnEntity(plr.Entity, new EntityDespawnData { Reason = EnumDespawnReason.Disconnect });
        }
        /// <summary>The death screen's Respawn: a dead player comes back at its own spawn point (one use of it taken), else at the world's,
        /// revived and in the world again; then the respawn event.</summary>
        public void Respawn(ServerPlayer plr)
        {
            plr.Entity.TeleportTo(((IServerPlayer)plr).GetSpawnPosition(true) ?? DefaultSpawnPosition);
            plr.Entity.Revive();
            SpawnEntity(plr.Entity);
            EventManager.TriggerPlayerRespawn(plr);
        }
        public void SendToClient(ServerPlayer plr, int groupId, string message, EnumChatType chatType, string data)
            => Connection.SendToPlayer(plr, () => Connection.Client?.ReceiveChatLine(groupId, message, chatType, data), message);
        public void SendIngameErrorToClient(ServerPlayer plr, string code, string message)
            => Connection.SendToPlayer(plr, () => Connection.Client?.Api.TriggerIngameError(this, code, message), "[error " + code + "] " + message);

        public void ReceiveChannelPacket(string playerUid, string channel, int index, byte[] data)
            => HandleClientPacket_mainthread(new ReceivedClientPacket((ServerPlayer)PlayerByUid(playerUid), new Packet_Client { Id = Packet_Client.ChannelPacket, Channel = channel, Index = index, Data = data }));
        public void ReceiveInventoryPacket(string playerUid, Packet_Client packet)
            => HandleClientPacket_mainthread(new ReceivedClientPacket((ServerPlayer)PlayerByUid(playerUid), packet));
        public void ReceiveBlockEntityPacket(string playerUid, BlockPos pos, int packetId, byte[] data)
            => HandleClientPacket_mainthread(new ReceivedClientPacket((ServerPlayer)PlayerByUid(playerUid), new Packet_Client { Id = Packet_Client.BlockEntityPacket, Pos = pos, Index = packetId, Data = data }));

        /// <summary>The chunk columns that have held a block (they are loaded until no player is near).</summary>
        readonly HashSet<long> blockColumns = new HashSet<long>();
        /// <summary>The chunk columns (x, z) in the client's player's view at the last tick; those his client dropped since; the entities it dropped with them, not sent again yet.</summary>
        HashSet<(int, int)> clientView = new HashSet<(int, int)>();
        readonly HashSet<(int, int)> clientDropped = new HashSet<(int, int)>();
        readonly HashSet<long> droppedEntities = new HashSet<long>();
        static (int, int) ColumnXZ(EntityPos pos) => ((int)Math.Floor(pos.X / ServerWorldMap.ChunkSize), (int)Math.Floor(pos.Z / ServerWorldMap.ChunkSize));
        protected override void OnBlockChanged(BlockPos pos)
        {
            blockColumns.Add(WorldMap.MapChunkIndex2D(pos.X >> 5, pos.Z >> 5));
            if (clientDropped.Contains((pos.X >> 5, pos.Z >> 5))) return;
            int id = BlockIds.TryGetValue(pos, out var v) ? v : 0;
            var be = GetBlockEntity(pos);
            TreeAttribute tree = null;
            string cls = null;
            if (be != null) { tree = new TreeAttribute(); be.ToTreeAttributes(tree); cls = ClassRegistryNative.GetBlockEntityClass(be.GetType()); }
            var p = pos.Copy();
            Connection.SendToClient(() => Connection.Client?.ReceiveBlock(p, id, cls, tree));
        }
        public override void MarkBlockEntityDirty(BlockPos pos)
        {
            var be = GetBlockEntity(pos);
            if (be == null) return;
            var tree = new TreeAttribute(); be.ToTreeAttributes(tree);
            var p = pos.Copy();
            Connection.SendToClient(() => Connection.Client?.ReceiveBlockEntityData(p, tree));
        }
        public override void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null) => MarkBlockEntityDirty(pos);
        public override void SpawnEntity(Entity entity)
        {
            // An entity placed by its position alone (Pos, as 001's pets and mounts are) stands there on the server too.
            if (entity.ServerPos.X == 0 && entity.ServerPos.Y == 0 && entity.ServerPos.Z == 0) entity.ServerPos.SetFrom(entity.Pos);
            // The server takes new entity ids from the save game's counter, past every id in use.
            if (saveGame != null)
            {
                if (entity.EntityId == 0) entity.EntityId = Math.Max(saveGame.LastEntityId, NextEntityId - 1) + 1;
                saveGame.LastEntityId = Math.Max(saveGame.LastEntityId, entity.EntityId);
                NextEntityId = Math.Max(NextEntityId, entity.EntityId + 1);
            }
            base.SpawnEntity(entity);
            if (LoadingFromChunk) EventManager.TriggerEntityLoaded(entity); else EventManager.TriggerEntitySpawn(entity);
            SendEntity(entity);
        }
        void SendEntity(Entity entity)
        {
            var e = entity;
            // As the game's spawn packet: the watched attributes go in their byte form, as they are now.
            byte[] watched = entity.WatchedAttributes.ToBytes();
            Connection.SendToClient(() => Connection.Client?.ReceiveEntity(e, watched));
        }
        public override void DespawnEntity(Entity entity, EntityDespawnData reason)
        {
            if (!LoadedEntities.ContainsKey(entity.EntityId)) return;
            if (reason?.Reason == EnumDespawnReason.Death) EventManager.TriggerEntityDeath(entity, reason.DamageSourceForDeath);
            // A player's death is also told as the player's own event.
            if (reason?.Reason == EnumDespawnReason.Death && entity is EntityPlayer ep && ep.Player is IServerPlayer sp) EventManager.TriggerPlayerDeath(sp, reason.DamageSourceForDeath);
            base.DespawnEntity(entity, reason);
            EventManager.TriggerEntityDespawn(entity, reason);
            long id = entity.EntityId;
            Connection.SendToClient(() => Connection.Client?.ReceiveEntityDespawn(id, reason));
        }
        // The clients keep a copy of every claim, sent again whenever a claim is added or removed.
        public override void Add(LandClaim claim) { base.Add(claim); SendClaims(); }
        public override bool Remove(LandClaim claim) { bool removed = base.Remove(claim); if (removed) SendClaims(); return removed; }
        void SendClaims()
        {
            var copies = All.Select(c => c.Clone()).ToList();
            Connection.SendToClient(() => Connection.Client?.ReceiveClaims(copies));
        }
        /// <summary>Writes the player's world data, its entity and inventories as they are now, to the world database.</summary>
        void StorePlayerData(ServerPlayer plr)
        {
            var data = (ServerWorldPlayerData)plr.WorldDataNative;
            data.BeforeSerialization();
            chunkThread.gameDatabase.SetPlayerData(plr.PlayerUID, SerializerUtil.Serialize(data));
        }
        public void Save()
        {
            EventManager.TriggerGameWorldSave();
            foreach (var plr in Players) StorePlayerData(plr);
            SaveGameNative.Players = chunkThread.gameDatabase.AllPlayers();
            SaveGameNative.Blocks = BlockIds.Select(kv =>
            {
                var be = GetBlockEntity(kv.Key); var tree = new TreeAttribute(); be?.ToTreeAttributes(tree);
                return new SaveGame.SavedBlock { X = kv.Key.X, Y = kv.Key.Y, Z = kv.Key.Z, Dimension = kv.Key.dimension, Code = GetBlock(kv.Value).Code.ToString(),
                    EntityClass = be == null ? null : ClassRegistryNative.GetBlockEntityClass(be.GetType()), Tree = be == null ? null : tree.ToBytes() };
            }).ToList();
            // The entities are stored in their columns' chunks in the world database (an unloaded column's are there already).
            var columns = LoadedEntities.Values.Where(StoredWithChunk).Select(e => ColumnOf(e.Pos))
                .Concat(chunkThread.gameDatabase.AllChunks().Select(c => WorldMap.MapChunkIndex2D(c.Position.X, c.Position.Z))).Distinct().ToList();
            foreach (long column in columns)
            {
                bool unloaded = WorldMap.UnloadedColumns.Contains(column);
                if (!unloaded || LoadedEntities.Values.Any(e => StoredWithChunk(e) && ColumnOf(e.Pos) == column)) StoreEntities(column, unloaded);
            }
            SaveGameNative.Chunks = chunkThread.gameDatabase.AllChunks();
            SaveGameNative.LandClaims = All.Select(c => c.Clone()).ToList();
            SaveGameNative.PlayerData = KnownPlayerData.Values.ToList();
            SaveGameNative.PlayerGroups = ServerApi.PlayerGroupsById.Values.ToList();
            SaveGameNative.ItemCodes = Items.Where(i => i != null).Select(i => i.Code.ToString()).ToList();
            SaveGameNative.BlockCodes = Blocks.Select(b => b.Code.ToString()).ToList();
            SaveGameNative.TotalHours = Calendar.TotalHours;
            SaveGameNative.Save();
        }

        static bool StoredWithChunk(Entity e) => !(e is EntityPlayer) && e.StoreWithChunk;
        // The server moves entities by their Pos: it is where an entity is stored.
        long ColumnOf(EntityPos pos) { var (x, z) = ColumnXZ(pos); return WorldMap.MapChunkIndex2D(x, z); }
        static (int x, int z) ColumnXZ(long column) => ((int)(column % ServerWorldMap.ChunkMapSizeX), (int)(column / ServerWorldMap.ChunkMapSizeX));

        /// <summary>As the game's chunk thread: chunk columns that no player is within the view distance of (ServerConfig.MaxChunkRadius chunks) are unloaded, save those the server keeps loaded;
        /// unloaded columns that a player comes near load again.</summary>
        public void UpdateLoadedColumns()
        {
            int r = ServerConfig.Shared.MaxChunkRadius;
            var inView = new HashSet<long>();
            var view = new HashSet<(int, int)>();
            foreach (var p in Players)
            {
                var (cx, cz) = ColumnXZ(p.Entity.Pos);
                bool clientsPlayer = p.PlayerUID == Connection.Client?.Player?.PlayerUID;
                for (int dx = -r; dx <= r; dx++) for (int dz = -r; dz <= r; dz++)
                {
                    inView.Add(WorldMap.MapChunkIndex2D(cx + dx, cz + dz));
                    if (clientsPlayer) view.Add((cx + dx, cz + dz));
                }
            }
            foreach (long column in WorldMap.UnloadedColumns.Where(inView.Contains).ToList()) LoadColumn(column);
            // As the game sends chunks: the client drops each column that leaves its player's view (its block entities unloaded, its entities gone)
            // and is sent it again, blocks and entities, once it is back in view; meanwhile its block changes are not sent.
            foreach (var (x, z) in clientView.Where(c => !view.Contains(c)))
            {
                clientDropped.Add((x, z));
                droppedEntities.UnionWith(LoadedEntities.Values.Where(e => !(e is EntityPlayer) && ColumnXZ(e.Pos) == (x, z)).Select(e => e.EntityId));
                Connection.SendToClient(() => Connection.Client?.UnloadChunks.HandleChunkUnload(x, z));
            }
            clientView = view;
            foreach (var (x, z) in clientDropped.Where(view.Contains).ToList())
            {
                clientDropped.Remove((x, z));
                foreach (var pos in BlockIds.Keys.Where(p => (p.X >> 5, p.Z >> 5) == (x, z)).ToList()) OnBlockChanged(pos);
            }
            foreach (var e in droppedEntities.Select(GetEntityById).Where(e => e != null && view.Contains(ColumnXZ(e.Pos))).ToList()) { droppedEntities.Remove(e.EntityId); SendEntity(e); }
            // Loaded columns out of view, and unloaded ones that an entity has entered since.
            var entityColumns = LoadedEntities.Values.Where(StoredWithChunk).Select(e => ColumnOf(e.Pos)).ToHashSet();
            var known = WorldMap.LoadedChunks.Keys.Select(i => WorldMap.ChunkPosFromChunkIndex3D(i)).Select(p => WorldMap.MapChunkIndex2D(p.X, p.Z)).Concat(blockColumns).Concat(entityColumns)
                .Where(c => !inView.Contains(c) && (!WorldMap.UnloadedColumns.Contains(c) || entityColumns.Contains(c))).Distinct().ToList();
            if (known.Count == 0) return;
            var unload = chunkThread.unloadChunks;
            unload.UnloadChunkColumns(this, unload.FindUnloadableChunkColumnCandidates(this, known));
        }

        /// <summary>Unloads one chunk column: its entities are stored in its chunks in the world database (with those stored there already, if it was unloaded) and leave the world
        /// (despawn reason Unload); its chunks go. Returns the number of chunks unloaded.</summary>
        internal int UnloadColumn(long column)
        {
            var entities = StoreEntities(column, WorldMap.UnloadedColumns.Contains(column));
            foreach (var e in entities) DespawnEntity(e, new EntityDespawnData { Reason = EnumDespawnReason.Unload });
            int unloaded = 0;
            foreach (long index3d in WorldMap.LoadedChunks.Keys.ToList())
            {
                var pos = WorldMap.ChunkPosFromChunkIndex3D(index3d);
                if (WorldMap.MapChunkIndex2D(pos.X, pos.Z) != column) continue;
                WorldMap.LoadedChunks.Remove(index3d);
                unloaded++;
            }
            WorldMap.UnloadedColumns.Add(column);
            return unloaded;
        }

        /// <summary>Writes the column's chunks to the world database, each with the records (ServerChunk.ToBytes) of the entities in it now; with keepStored, after the records
        /// stored there before. Returns the entities written.</summary>
        List<Entity> StoreEntities(long column, bool keepStored)
        {
            var (cx, cz) = ColumnXZ(column);
            var db = chunkThread.gameDatabase;
            var entities = LoadedEntities.Values.Where(e => StoredWithChunk(e) && ColumnOf(e.Pos) == column).ToList();
            var chunks = new Dictionary<(int y, int dim), (ServerChunk chunk, List<byte[]> stored)>();
            if (keepStored)
                foreach (var c in db.ColumnChunks(cx, cz))
                    chunks[(c.Position.Y, c.Position.Dimension)] = (new ServerChunk(), ProtoBuf.Serializer.Deserialize<ServerChunk>(new MemoryStream(c.Data)).EntitiesSerialized ?? new List<byte[]>());
            db.RemoveColumn(cx, cz);
            foreach (var e in entities)
            {
                e.ServerPos.SetFrom(e.Pos);
                var pos = WorldMap.ChunkPosFromChunkIndex3D(WorldMap.ChunkIndex3D(e.Pos));
                if (!chunks.TryGetValue((pos.Y, pos.Dimension), out var c)) chunks[(pos.Y, pos.Dimension)] = c = (new ServerChunk(), new List<byte[]>());
                c.chunk.AddEntity(e);
            }
            using var ms = new FastMemoryStream();
            db.SetChunks(chunks.Select(kv =>
            {
                kv.Value.chunk.ToBytes(ms);
                kv.Value.chunk.EntitiesSerialized.InsertRange(0, kv.Value.stored);
                ms.SetLength(0); ProtoBuf.Serializer.Serialize(ms, kv.Value.chunk);
                return new Vintagestory.Common.Database.DbChunk { Position = new Vintagestory.Common.Database.ChunkPos { X = cx, Y = kv.Key.y, Z = cz, Dimension = kv.Key.dim }, Data = ms.ToArray() };
            }).ToList());
            return entities;
        }

        /// <summary>Loads one chunk column: each entity stored in its chunks is made by its class, read back (FromBytes) and loaded into the world (LoadEntity, as loaded: the entity loaded event, not the spawn's);
        /// then the column's load event fires.</summary>
        internal void LoadColumn(long column)
        {
            WorldMap.UnloadedColumns.Remove(column);
            var (cx, cz) = ColumnXZ(column);
            foreach (var stored in chunkThread.gameDatabase.ColumnChunks(cx, cz))
                foreach (var record in ProtoBuf.Serializer.Deserialize<ServerChunk>(new MemoryStream(stored.Data)).EntitiesSerialized ?? new List<byte[]>())
                {
                    using var reader = new BinaryReader(new MemoryStream(record));
                    string className = reader.ReadString();
                    var entity = ClassRegistryNative.CreateEntity(className);
                    if (entity == null) { Logger.Warning("Stored entity class {0} is no longer known", className); continue; }
                    entity.FromBytes(reader, false, RemappedEntities);
                    var type = GetEntityType(entity.Code);
                    if (type == null) { Logger.Warning("Stored entity type {0} is no longer known", entity.Code); continue; }
                    entity.Properties = type;
                    if (GetEntityById(entity.EntityId) != null) continue;
                    LoadingFromChunk = true;
                    try { LoadEntity(entity, WorldMap.ChunkIndex3D(entity.Pos)); } finally { LoadingFromChunk = false; }
                }
            EventManager.TriggerChunkColumnLoaded(new Vec2i(cx, cz), Array.Empty<IWorldChunk>());
        }
        /// <summary>As the game does with an old save's item and block mappings: an item or block code the saved world had that no mod registers any more
        /// gets a missing item or block (IsMissing, keeping the code), so the saved stacks of it load.</summary>
        public void LoadItemCodes()
        {
            foreach (var code in SaveGameNative.ItemCodes)
                if (GetItem(new AssetLocation(code)) == null) Items.Add(new Item { Code = new AssetLocation(code), ItemId = Items.Count, IsMissing = true });
            foreach (var code in SaveGameNative.BlockCodes)
                if (GetBlock(new AssetLocation(code)) == null) Blocks.Add(new Block { Code = new AssetLocation(code), BlockId = Blocks.Count, IsMissing = true });
        }
        /// <summary>Places the save game's blocks back, as their chunks load: each block entity is made from its saved tree (FromTreeAttributes), then initialized; the client is sent each block.</summary>
        public void LoadBlocks()
        {
            foreach (var b in SaveGameNative.Blocks)
            {
                var block = GetBlock(new AssetLocation(b.Code));
                if (block == null) { Logger.Warning("Saved block {0} is no longer known", b.Code); continue; }
                var pos = new BlockPos(b.X, b.Y, b.Z, b.Dimension);
                BlockIds[pos] = block.BlockId;
                if (b.EntityClass != null) CreateBlockEntityAt(b.EntityClass, pos, TreeAttribute.CreateFromBytes(b.Tree));
                OnBlockChanged(pos);
            }
        }
    }
}
