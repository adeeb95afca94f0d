/*
 * Holds one player-bot interaction flag, which is on by default.
 */
using VsQuest;

namespace VsQuest
{
    public class EntityPlayerBotInteractPatchesCoreConfig
    {
        public bool EntityPlayerBot_OnInteract { get; set; } = true;
    }
}
