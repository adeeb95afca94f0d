// Stand-in of the game's network packet type Packet_MapChunk (global namespace): the map data of one chunk column.
public class Packet_MapChunk
{
    public int ChunkX;
    public int ChunkZ;
}
