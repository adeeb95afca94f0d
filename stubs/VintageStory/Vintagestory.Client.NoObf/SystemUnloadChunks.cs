// Stand-in of the game's type Vintagestory.Client.NoObf.SystemUnloadChunks: the client system that drops the columns the server unloaded.
using System.Runtime.CompilerServices;

namespace Vintagestory.Client.NoObf
{
    public class SystemUnloadChunks
    {
        internal ClientMain game;
        public SystemUnloadChunks(ClientMain game) { this.game = game; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleChunkUnload(int chunkX, int chunkZ)
        {
            game.WorldMap.MapChunks.Remove(ClientWorldMap.ColumnIndex(chunkX, chunkZ));
        }
    }
}
