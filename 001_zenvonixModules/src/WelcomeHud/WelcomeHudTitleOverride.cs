namespace zenvonix.Modules.WelcomeHud
{
    /// <summary>
    /// Per-title presentation overrides for the login welcome banner. Any field left empty falls back
    /// to the module's global config values. Keyed by the player's title ID in WelcomeHudConfig.
    /// </summary>
    public class WelcomeHudTitleOverride
    {
        public string AccentColorHex { get; set; }
        public string Subtitle { get; set; }
        public string SoundPath { get; set; }
        /// <summary>
        /// Defaults to "default" like the packet, so a non-blank Flair always replaces the config
        /// flair.
        /// </summary>
        public string Flair { get; set; } = "default";
    }
}
