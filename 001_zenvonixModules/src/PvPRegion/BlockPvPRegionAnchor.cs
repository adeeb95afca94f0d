using Vintagestory.API.Common;

namespace zenvonix.Modules.PvPRegion
{
    /// <summary>
    /// Anchor block of a PvP region. The part's files only register it with its block entity;
    /// what a region allows is decided by the server's PvP control, so the block adds nothing to
    /// the plain block.
    /// </summary>
    public class BlockPvPRegionAnchor : Block
    {
    }
}
