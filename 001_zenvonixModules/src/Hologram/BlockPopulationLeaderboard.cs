/*
 * Adds nothing to BlockHologram; its clicks likewise go to the hologram block entity.
 */
namespace zenvonix.Modules.Hologram;

public class BlockPopulationLeaderboard : BlockHologram
{
}
