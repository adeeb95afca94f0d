/*
 * Holds one entity-sound flag, which is on by default.
 */
using VsQuest;

namespace VsQuest
{
    public class EntitySoundPitchPatchesCoreConfig
    {
        public bool Entity_PlayEntitySound { get; set; } = true;
    }
}
