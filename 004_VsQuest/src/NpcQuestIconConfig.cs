/*
 * Holds one switch that, unlike most flags in these classes, defaults to off.
 */
using VsQuest;

namespace VsQuest
{
    public class NpcQuestIconConfig
    {
        public bool Enabled { get; set; } = false;
    }
}
