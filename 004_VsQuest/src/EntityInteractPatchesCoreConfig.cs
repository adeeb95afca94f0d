/*
 * Holds one entity-interaction flag, on by default, settable through its property.
 */
using VsQuest;

namespace VsQuest
{
    public class EntityInteractPatchesCoreConfig
    {
        public bool EntityBehavior_OnInteract { get; set; } = true;
    }
}
