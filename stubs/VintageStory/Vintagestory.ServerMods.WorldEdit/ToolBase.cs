// Stand-in of the game's type Vintagestory.ServerMods.WorldEdit.ToolBase: a WorldEdit tool with its player's workspace and the world's block accessor.
using Vintagestory.API.Common;

namespace Vintagestory.ServerMods.WorldEdit
{
    public abstract class ToolBase
    {
        public WorldEditWorkspace workspace;
        public IBlockAccessor ba;
    }
}
