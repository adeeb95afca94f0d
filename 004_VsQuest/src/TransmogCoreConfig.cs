/*
 * Settings holder with a single Enabled switch, on by default.
 */
namespace VsQuest
{
    public class TransmogCoreConfig
    {
        public bool Enabled { get; set; } = true;
    }
}
