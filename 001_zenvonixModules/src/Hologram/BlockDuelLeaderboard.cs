/*
 * Declares a leaderboard block that takes all its behavior from BlockHologram.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace zenvonix.Modules.Hologram;

public class BlockDuelLeaderboard : BlockHologram
{
    public BlockDuelLeaderboard()
    {
    }
}
