/*
 * Holds one Enabled switch for the fog feature, on by default.
 */
using VsQuest;

namespace VsQuest
{
    public class ViewDistanceFogCoreConfig
    {
        public bool Enabled { get; set; } = true;
    }
}
