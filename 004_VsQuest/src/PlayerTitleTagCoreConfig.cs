/*
 * Title tag settings: three settable properties and a const refresh interval.
 */
using VsQuest;

namespace VsQuest
{
    public class PlayerTitleTagCoreConfig
    {
        /// <summary>
        /// Being a const, this cannot be changed through a settings instance, unlike the properties
        /// below.
        /// </summary>
        public const int DefaultRefreshIntervalMs = 500;
        public bool Enabled { get; set; } = true;
        public int  RenderRange { get; set; } = 80;
        public bool ShowOwnTag { get; set; } = true;
    }
}
