// Stand-in of the game's type Vintagestory.Client.NoObf.SystemNetworkProcess: the client system that handles the engine's raw packets off the main thread.
using System.Runtime.CompilerServices;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf
{
    public class SystemNetworkProcess
    {
        internal ClientMain game;
        public SystemNetworkProcess(ClientMain game) { this.game = game; }

        /// <summary>A map chunk packet adds its column to the world map; the others go to the client world.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessInBackground(Packet_Server packet)
        {
            if (packet.Id == Packet_Server.MapChunkId)
            {
                game.WorldMap.MapChunks[ClientWorldMap.ColumnIndex(packet.MapChunk.ChunkX, packet.MapChunk.ChunkZ)] = new MapChunk();
                return;
            }
            game.HandleInventoryContents(packet);
        }
    }
}
