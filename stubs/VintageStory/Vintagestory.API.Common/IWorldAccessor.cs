// Stand-in of the game's type Vintagestory.API.Common.IWorldAccessor: the world as a side sees it.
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
    public interface IWorldAccessor
    {
        EnumAppSide Side { get; }
        ICoreAPI Api { get; }
        ILogger Logger { get; }
        IBlockAccessor BlockAccessor { get; }
        CollisionTester CollisionTester => new CollisionTester();

        /// <summary>Steps along the ray from fromPos to toPos and gives the first solid block and the first
        /// entity whose selection box it enters (each after its filter), whichever comes first.</summary>
        void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null)
        {
            blockSelection = null; entitySelection = null;
            double len = fromPos.DistanceTo(toPos);
            if (len <= 0) return;
            var mid = new Vec3d((fromPos.X + toPos.X) / 2, (fromPos.Y + toPos.Y) / 2, (fromPos.Z + toPos.Z) / 2);
            var candidates = GetEntitiesAround(mid, (float)len / 2 + 2, (float)len / 2 + 2, e => efilter == null || efilter(e));
            // Samples the ray every 0.1 blocks, so a 9-block ray takes 90 steps. A hit can
            // therefore lie up to 0.1 past the true surface, and thin shapes can be stepped over.
            // The game instead intersects the actual selection boxes.
            int steps = (int)Math.Ceiling(len / 0.1);
            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps;
                var p = new Vec3d(fromPos.X + (toPos.X - fromPos.X) * t, fromPos.Y + (toPos.Y - fromPos.Y) * t, fromPos.Z + (toPos.Z - fromPos.Z) * t);
                foreach (var e in candidates)
                {
                    var b = e.SelectionBox;
                    if (p.X >= e.Pos.X + b.X1 && p.X <= e.Pos.X + b.X2 && p.Y >= e.Pos.Y + b.Y1 && p.Y <= e.Pos.Y + b.Y2 && p.Z >= e.Pos.Z + b.Z1 && p.Z <= e.Pos.Z + b.Z2)
                    {
                        entitySelection = new EntitySelection { Entity = e, Position = p.Clone(), HitPosition = p.Clone() };
                        return;
                    }
                }
                var pos = new BlockPos((int)Math.Floor(p.X), (int)Math.Floor(p.Y), (int)Math.Floor(p.Z));
                var block = BlockAccessor.GetBlock(pos);
                // Any block with a nonzero id counts as a full cube here, and no Face is set on
                // the selection, unlike the game, which tests each block's own selection boxes and
                // reports the face that was hit.
                if (block != null && block.Id != 0 && (bfilter == null || bfilter(pos, block)))
                {
                    blockSelection = new BlockSelection { Position = pos, HitPosition = new Vec3d(p.X - pos.X, p.Y - pos.Y, p.Z - pos.Z) };
                    return;
                }
            }
        }
        IList<Block> Blocks { get; }
        IList<Item> Items { get; }
        List<CollectibleObject> Collectibles { get; }
        List<EntityProperties> EntityTypes { get; }
        ITreeAttribute Config { get; }
        Random Rand { get; }
        long ElapsedMilliseconds { get; }
        IGameCalendar Calendar { get; }
        ILandClaimAPI Claims { get; }
        IClassRegistryAPI ClassRegistry { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IPlayer[] AllPlayers { get; }
        EntityPos DefaultSpawnPosition { get; }
        /// <summary>The world's sea level: 110 of every 256 blocks of map height, as the game's default.</summary>
        int SeaLevel => Math.Max(1, BlockAccessor.MapSizeY * 110 / 256);
        Dictionary<long, Entity> LoadedEntities { get; }
        /// <summary>
        /// Null in this stub, while the game gives the list of loaded grid recipes.
        /// </summary>
        List<GridRecipe> GridRecipes => null;
        /// <summary>
        /// Ignores every flag and hands back the one shared accessor, while the game builds a new
        /// accessor set up by those flags.
        /// </summary>
        IBlockAccessor GetBlockAccessor(bool synchronize, bool relight, bool strict, bool debug = false) => BlockAccessor;
        /// <summary>An accessor that stages writes until Commit and keeps the commits as undo/redo history.</summary>
        IBlockAccessorRevertable GetBlockAccessorRevertable(bool synchronize, bool relight, bool debug = false) => new Vintagestory.Common.BlockAccessorRevertable(BlockAccessor);
        IPlayer PlayerByUid(string playerUid);
        Block GetBlock(int blockId);
        /// <summary>The block of this code; a call with a target-typed new("domain", "path") takes this overload, not the id's.</summary>
        [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        Block GetBlock(AssetLocation code);
        Item GetItem(int itemId);
        /// <summary>The item of this code; a call with a target-typed new("domain", "path") takes this overload, not the id's.</summary>
        [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        Item GetItem(AssetLocation code);
        CollectibleObject GetCollectible(AssetLocation code) => (CollectibleObject)GetBlock(code) ?? GetItem(code);
        EntityProperties GetEntityType(AssetLocation code);
        Block[] SearchBlocks(AssetLocation wildcard);
        Item[] SearchItems(AssetLocation wildcard);
        Entity GetEntityById(long entityId);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
            => GetEntitiesAround(position, horRange, vertRange, matches).OrderBy(e => e.Pos.SquareDistanceTo(position)).FirstOrDefault();
        IPlayer NearestPlayer(double x, double y, double z) => AllOnlinePlayers.Where(p => p.Entity != null).OrderBy(p => p.Entity.Pos.SquareDistanceTo(x, y, z)).FirstOrDefault();
        void SpawnEntity(Entity entity);
        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        Entity SpawnItemEntity(ItemStack itemstack, BlockPos pos, Vec3d velocity = null) => SpawnItemEntity(itemstack, pos.ToVec3d().Add(0.5, 0.5, 0.5), velocity);
        void DespawnEntity(Entity entity, EntityDespawnData reason);
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
        void UnregisterGameTickListener(long listenerId);
        void UnregisterCallback(long listenerId);
        // Sounds and particles are not played by the stand-in.
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) { }
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1) { }
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) { }
        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) { }
        void PlaySoundAt(SoundAttributes sound, double x, double y, double z, int dimension = 0, IPlayer ignorePlayerUid = null, float volume = 1) { }
        void PlaySoundAt(SoundAttributes sound, BlockPos pos, double yOffset, IPlayer ignorePlayerUid = null, float volume = 1) { }
        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1) { }
        void PlaySoundAt(AssetLocation location, IPlayer atPlayer, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) { }
        void PlaySoundAt(SoundAttributes sound, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null) { }
        void PlaySoundAt(SoundAttributes sound, Entity atEntity, IPlayer dualCallByPlayer = null, float pitch = 1, float range = 32, float volume = 1) { }
        void PlaySoundFor(AssetLocation location, IPlayer forPlayer, bool randomizePitch = true, float range = 32, float volume = 1) { }
        void PlaySoundFor(AssetLocation location, IPlayer forPlayer, float pitch, float range = 32, float volume = 1) { }
        void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null) { }
        void SpawnParticles(float quantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float scale = 1, EnumParticleModel model = EnumParticleModel.Quad, IPlayer dualCallByPlayer = null) { }
        void SpawnCubeParticles(BlockPos blockPos, Vec3d pos, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null) { }
        void SpawnCubeParticles(Vec3d pos, ItemStack item, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null) { }
    }
}
