/*
 * Holds one damage-related flag, which is on by default.
 */
using VsQuest;

namespace VsQuest
{
    public class DebugDamagePatchesCoreConfig
    {
        public bool EntityAgent_ReceiveDamage { get; set; } = true;
    }
}
