using Vintagestory.API.Common;

namespace zenvonix.Modules.PvPRegion
{
    /// <summary>
    /// Block entity of a PvP region anchor; registered with <see cref="BlockPvPRegionAnchor"/>,
    /// with no state of its own in the part's files.
    /// </summary>
    public class BlockEntityPvPRegionAnchor : BlockEntity
    {
    }
}
