// Stand-in of the game's type Vintagestory.Client.NoObf.SystemUnloadChunks: the client system that drops the columns that leave the player's view.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.Client.NoObf
{
    public class SystemUnloadChunks
    {
        internal ClientMain game;
        public SystemUnloadChunks(ClientMain game) { this.game = game; }

        /// <summary>Drops the column: its block entities are unloaded (OnBlockUnloaded) and go with its blocks, its entities (not players) leave the client's world, and its map data goes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleChunkUnload(int chunkX, int chunkZ)
        {
            foreach (var pos in game.BlockIds.Keys.Concat(game.BlockEntities.Keys).Where(p => p.X >> 5 == chunkX && p.Z >> 5 == chunkZ).Distinct().ToList())
            {
                game.GetBlockEntity(pos)?.OnBlockUnloaded();
                game.RemoveBlockEntity(pos); game.BlockIds.Remove(pos);
            }
            foreach (var e in game.LoadedEntities.Values.Where(e => !(e is EntityPlayer) && (int)Math.Floor(e.Pos.X / 32) == chunkX && (int)Math.Floor(e.Pos.Z / 32) == chunkZ).ToList())
                game.DespawnEntity(e, new EntityDespawnData { Reason = EnumDespawnReason.Unload });
            game.WorldMap.MapChunks.Remove(ClientWorldMap.ColumnIndex(chunkX, chunkZ));
        }
    }
}
