/*
 * Holds one conversable-controller flag, which is on by default.
 */
using VsQuest;

namespace VsQuest
{
    public class ConversablePatchesCoreConfig
    {
        public bool EntityBehaviorConversable_Controller_DialogTriggers { get; set; } = true;
    }
}
