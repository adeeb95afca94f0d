/*
 * Temporal altar block that adds nothing to BlockBaseAltar's behaviour.
 */
using VsQuest.Blocks.Altars;

namespace MelneVio.Blocks.Altars
{
    public class BlockAltarTemporal : BlockBaseAltar
    {
    }
}
