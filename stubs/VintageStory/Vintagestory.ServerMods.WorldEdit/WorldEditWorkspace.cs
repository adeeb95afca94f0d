// Stand-in of the game's type Vintagestory.ServerMods.WorldEdit.WorldEditWorkspace: a player's WorldEdit state, here only the schematic to paste and where.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.ServerMods.WorldEdit
{
    public class WorldEditWorkspace
    {
        public string PlayerUID;
        public BlockSchematic PreviewBlockData { get; set; }
        public BlockPos PreviewPos { get; set; }
    }
}
