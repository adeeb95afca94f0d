// Stand-in of the engine's chunk mesh pool: the ITerrainMeshPool the client's chunk tesselator hands each block entity it draws;
// it takes the meshes and draws nothing.
using Vintagestory.API.Client;

namespace Vintagestory.Client.NoObf
{
    public class ChunkMeshPool : ITerrainMeshPool
    {
        /// <summary>Takes a mesh of the chunk being drawn; the stand-in renders none.</summary>
        public void AddMeshData(MeshData data, int lodlevel = 1) { }
    }
}
