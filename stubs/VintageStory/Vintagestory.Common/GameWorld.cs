// Stand-in of the game's type Vintagestory.Common.GameWorld: the engine's world common to both sides: block types, blocks and block entities in memory, entities, claims, the clock.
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
    /// <summary>
    /// Holds the world in memory: block ids by position, where a missing position is air with id 0,
    /// block entities by position, entities by id from a static counter, claims in a list, and time
    /// from the static SharedClock. SetBlock calls the old block's removal and the new block's
    /// placement, then OnBlockChanged, then neighbour updates on the faces that hold blocks.
    /// ExchangeBlock runs only the block entity's OnExchanged and OnBlockChanged. A map chunk
    /// exists for a 32 by 32 column in dimension 0 once a block lies there. TestAccess checks only
    /// the first claim at a position, then lets the access events change the response.
    /// </summary>
    public abstract class GameWorld : IWorldAccessor, IBlockAccessor, ILandClaimAPI
    {
        public static long SharedClock;
        public ICoreAPI Api { get; set; }
        public abstract EnumAppSide Side { get; }
        public ILogger Logger { get; set; }
        public ClassRegistry ClassRegistryNative;
        public IClassRegistryAPI ClassRegistry => ClassRegistryNative;
        public IBlockAccessor BlockAccessor => this;
        /// <summary>The one climate of the stand-in world, the same at every position.</summary>
        public ClimateCondition Climate = new ClimateCondition { Temperature = 20 };
        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0) => new ClimateCondition { Temperature = Climate.Temperature };
        public IList<Block> Blocks { get; } = new List<Block>();
        public IList<Item> Items { get; } = new List<Item>();
        public List<EntityProperties> EntityTypes { get; } = new List<EntityProperties>();
        public List<CollectibleObject> Collectibles => Blocks.Cast<CollectibleObject>().Concat(Items.Where(i => i != null)).ToList();
        public ITreeAttribute Config { get; } = new TreeAttribute();
        public List<GridRecipe> GridRecipes { get; } = new List<GridRecipe>();
        public Random Rand { get; } = new Random(1);
        public long ElapsedMilliseconds => SharedClock;
        /// <summary>The world's calendar; the host gives the client the server's, as the game keeps the client's calendar on the server's.</summary>
        public IGameCalendar Calendar { get; set; } = new GameCalendar(() => SharedClock);
        public ILandClaimAPI Claims => this;
        public List<LandClaim> All { get; } = new List<LandClaim>();
        public EntityPos DefaultSpawnPosition { get; set; } = new EntityPos(512000, 110, 512000);
        public Dictionary<long, Entity> LoadedEntities { get; } = new Dictionary<long, Entity>();
        public abstract IPlayer[] AllOnlinePlayers { get; }
        public abstract IPlayer[] AllPlayers { get; }
        public int MapSizeX => 1024000; public int MapSizeY => 256; public int MapSizeZ => 1024000;
        public readonly Dictionary<BlockPos, int> BlockIds = new Dictionary<BlockPos, int>();
        public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new Dictionary<BlockPos, BlockEntity>();
        public static long NextEntityId = 1;

        protected GameWorld() { Blocks.Add(new Block { Code = new AssetLocation("game", "air"), BlockId = 0, BlockMaterial = EnumBlockMaterial.Air, Replaceable = 9999, CollisionBoxes = null, SelectionBoxes = null, SideSolid = new SmallBoolArray(0) }); Items.Add(null); }
        protected EventManagerBase Events => (EventManagerBase)Api.Event;
        public IPlayer PlayerByUid(string playerUid) => AllPlayers.FirstOrDefault(p => p.PlayerUID == playerUid);

        public Block GetBlock(int blockId) => blockId >= 0 && blockId < Blocks.Count ? Blocks[blockId] : null;
        public Block GetBlock(AssetLocation code) => code == null ? null : Blocks.FirstOrDefault(b => b.Code == code);
        public Item GetItem(int itemId) => itemId > 0 && itemId < Items.Count ? Items[itemId] : null;
        public Item GetItem(AssetLocation code) => code == null ? null : Items.FirstOrDefault(i => i != null && i.Code == code);
        public EntityProperties GetEntityType(AssetLocation code) => EntityTypes.FirstOrDefault(e => e.Code == code);
        public Block[] SearchBlocks(AssetLocation wildcard) => Blocks.Where(b => wildcard.WildCardMatch(b.Code)).ToArray();
        public Item[] SearchItems(AssetLocation wildcard) => Items.Where(i => i != null && wildcard.WildCardMatch(i.Code)).ToArray();

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0) => Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => Api.Event.RegisterCallback(onDelayedCallback, millisecondDelay);
        public void UnregisterGameTickListener(long listenerId) => Api.Event.UnregisterGameTickListener(listenerId);
        public void UnregisterCallback(long listenerId) => Api.Event.UnregisterCallback(listenerId);

        // Entities
        public Entity GetEntityById(long entityId) => LoadedEntities.TryGetValue(entityId, out var e) ? e : null;
        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
            => LoadedEntities.Values.Where(e => e.Alive && e.Pos.InRangeOf(position, horRange * horRange, vertRange) && (matches == null || matches(e))).ToArray();
        public virtual void SpawnEntity(Entity entity)
        {
            if (entity.EntityId == 0) entity.EntityId = NextEntityId++;
            entity.World = this; entity.Api = Api;
            if (entity.Properties?.Code != null && entity.Api != null) entity.Initialize(entity.Properties, Api, 0);
            LoadedEntities[entity.EntityId] = entity;
            entity.AfterInitialized(!LoadingFromChunk);
            if (!LoadingFromChunk) entity.OnEntitySpawn();
        }
        /// <summary>While set, entities entering the world are loaded from their chunk, not spawned for the first time.</summary>
        protected bool LoadingFromChunk;
        public virtual Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            if (itemstack == null) return null;
            var e = new EntityItem { Itemstack = itemstack, Properties = new EntityProperties { Code = new AssetLocation("item") } };
            e.Pos.SetPos(position); e.ServerPos.SetPos(position);
            SpawnEntity(e);
            return e;
        }
        public virtual void DespawnEntity(Entity entity, EntityDespawnData reason)
        {
            if (!LoadedEntities.Remove(entity.EntityId)) return;
            entity.State = EnumEntityState.Despawned;
            entity.OnEntityDespawn(reason);
        }
        // The entity's behaviours are made from its type by Entity.Initialize, which SpawnEntity runs.
        public Entity CreateEntity(EntityProperties type)
        {
            var e = ClassRegistryNative.CreateEntity(type);
            e.World = this; e.Api = Api;
            return e;
        }

        // Blocks
        // Height of the topmost solid block in the column (0 where the column is empty).
        public int GetTerrainMapheightAt(BlockPos pos) => BlockIds.Keys.Where(p => p.X == pos.X && p.Z == pos.Z && p.dimension == pos.dimension).Select(p => p.Y).DefaultIfEmpty(0).Max();
        public Block GetBlock(BlockPos pos) => GetBlock(BlockIds.TryGetValue(pos, out int id) ? id : 0);
        public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, null);
        public virtual void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack)
        {
            pos = pos.Copy();
            var old = GetBlock(pos);
            if (old.BlockId != 0) old.OnBlockRemoved(this, pos);
            if (blockId == 0) BlockIds.Remove(pos); else BlockIds[pos] = blockId;
            var block = GetBlock(blockId);
            if (blockId != 0) block.OnBlockPlaced(this, pos, byItemstack);
            OnBlockChanged(pos);
            TriggerNeighbourBlockUpdate(pos);
        }
        public virtual void ExchangeBlock(int blockId, BlockPos pos)
        {
            pos = pos.Copy();
            if (blockId == 0) BlockIds.Remove(pos); else BlockIds[pos] = blockId;
            BlockEntities.GetValueOrDefault(pos)?.OnExchanged(GetBlock(blockId));
            OnBlockChanged(pos);
        }
        protected virtual void OnBlockChanged(BlockPos pos) { }
        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => GetBlock(pos).OnBlockBroken(this, pos, byPlayer, dropQuantityMultiplier);
        // A column of chunks is loaded where it holds a block; its map chunk keeps the mod data.
        readonly Dictionary<long, IMapChunk> mapChunks = new Dictionary<long, IMapChunk>();
        long MapChunkIndex(int chunkX, int chunkZ) => (long)chunkZ * (MapSizeX / 32) + chunkX;
        public Dictionary<long, IMapChunk> AllLoadedMapchunks
        {
            get
            {
                foreach (var p in BlockIds.Keys.Where(p => p.dimension == 0)) GetMapChunk(p.X >> 5, p.Z >> 5);
                return mapChunks;
            }
        }
        public IMapChunk GetMapChunk(int chunkX, int chunkZ)
        {
            long index = MapChunkIndex(chunkX, chunkZ);
            if (mapChunks.TryGetValue(index, out var mapChunk)) return mapChunk;
            if (!BlockIds.Keys.Any(p => p.X >> 5 == chunkX && p.Z >> 5 == chunkZ && p.dimension == 0)) return null;
            return mapChunks[index] = new MapChunk();
        }
        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => GetMapChunk(chunkX, chunkZ) == null ? null : new WorldChunk(this, chunkX, chunkY, chunkZ);
        public BlockEntity GetBlockEntity(BlockPos pos) => pos != null && BlockEntities.TryGetValue(pos, out var be) ? be : null;
        public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null)
        {
            var be = CreateBlockEntityAt(classname, position);
            if (be == null) return;
            be.OnBlockPlaced(byItemStack);
        }
        /// <summary>Makes the block entity of the class at the position; a loaded one first reads its saved tree.</summary>
        public BlockEntity CreateBlockEntityAt(string classname, BlockPos position, ITreeAttribute savedTree = null)
        {
            var be = ClassRegistryNative.CreateBlockEntity(classname);
            if (be == null) { Logger?.Warning("No block entity class {0}", classname); return null; }
            be.Pos = position.Copy();
            var block = GetBlock(position);
            be.Block = block;
            be.CreateBehaviors(block, this);
            foreach (var bt in block.BlockEntityBehaviors)
                if (ClassRegistryNative.GetBlockEntityBehaviorClass(bt.Name) is Type t)
                { var b = (BlockEntityBehavior)Activator.CreateInstance(t, be); b.properties = bt.properties; be.Behaviors.Add(b); }
            BlockEntities[be.Pos] = be;
            if (savedTree != null) be.FromTreeAttributes(savedTree, this);
            be.Initialize(Api);
            return be;
        }
        public void RemoveBlockEntity(BlockPos position) { BlockEntities.Remove(position); }
        public virtual void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null) { }
        public virtual void MarkBlockEntityDirty(BlockPos pos) { }
        public void TriggerNeighbourBlockUpdate(BlockPos pos)
        {
            foreach (var f in BlockFacing.ALLFACES)
            {
                var npos = pos.AddCopy(f);
                if (BlockIds.ContainsKey(npos)) GetBlock(npos).OnNeighbourBlockChange(this, npos, pos);
            }
        }

        // Claims
        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => TestAccess(player, pos, accessFlag) == EnumWorldAccessResponse.Granted;
        public EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag)
        {
            var claim = Get(pos).FirstOrDefault();
            EnumWorldAccessResponse resp = EnumWorldAccessResponse.Granted;
            string claimant = null;
            if (claim != null && player != null && claim.OwnedByPlayerUid != player.PlayerUID
                && !(claim.PermittedPlayerUids.TryGetValue(player.PlayerUID, out var f) && (f & accessFlag) != 0)
                && !(player.Groups.Any(g => claim.PermittedPlayerGroupIds.TryGetValue(g.GroupUid, out var gf) && (gf & accessFlag) != 0))
                && !(accessFlag == EnumBlockAccessFlags.Use && claim.AllowUseEveryone))
            { resp = EnumWorldAccessResponse.LandClaimed; claimant = claim.LastKnownOwnerName; }
            return Events.TriggerTestBlockAccess(player, new BlockSelection { Position = pos }, accessFlag, ref claimant, claim, resp);
        }
        public LandClaim[] Get(BlockPos pos) => All.Where(c => c.PositionInside(pos)).ToArray();
        public virtual void Add(LandClaim claim) => All.Add(claim);
        public virtual bool Remove(LandClaim claim) => All.Remove(claim);

        /// <summary>Runs due listeners and callbacks and the entities' ticks.</summary>
        public virtual void Tick(float dt)
        {
            Events.Tick();
            TickEntities(dt);
        }
        protected void TickEntities(float dt)
        {
            foreach (var e in LoadedEntities.Values.ToArray()) { try { e.OnGameTick(dt); } catch (Exception ex) { Logger?.Error("Entity tick failed: {0}", ex); } }
        }
    }
}
