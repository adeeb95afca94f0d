/*
 * Two info-text flags, both on unless a config sets them otherwise.
 */
using VsQuest;

namespace VsQuest
{
    public class EntityInfoTextPatchesCoreConfig
    {
        public bool Entity_GetInfoText { get; set; } = true;
        public bool EntityAgent_GetInfoText { get; set; } = true;
    }
}
