using System.Collections.Generic;

namespace zenvonix.Modules.WelcomeHud
{
    /// <summary>
    /// Top-level config for the welcome HUD overlay. Loadable from
    /// assets/config/welcomehud.json (see WelcomeHudConfigLoader). Missing
    /// fields fall through to the defaults below — every field is optional
    /// in the JSON.
    /// </summary>
    public class WelcomeHudConfig
    {
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Title and Subtitle hold language keys, not literal text.
        /// </summary>
        public string Title { get; set; } = "zenvonix:welcome-title";
        public string Subtitle { get; set; } = "zenvonix:welcome-subtitle";

        /// <summary>
        /// Accepts a domain-prefixed asset path.
        /// </summary>
        public string SoundPath { get; set; } = "survival:sounds/player/coin1";

        /// <summary>Seconds the overlay stays visible before auto-dismissing.</summary>
        public float DisplaySeconds { get; set; } = 8.0f;

        /// <summary>Seconds after login before the trigger fires. 0.5s lets the loading camera finish.</summary>
        public float DelaySeconds { get; set; } = 0.5f;

        /// <summary>
        /// Must be a "#RRGGBB" hex string.
        /// </summary>
        public string AccentColorHex { get; set; } = "#C58948";

        /// <summary>Optional per-title theme overrides. Keys matched case-insensitively against the current title name.</summary>
        public Dictionary<string, WelcomeHudTitleOverride> TitleOverrides { get; set; }
            = new Dictionary<string, WelcomeHudTitleOverride>();
    }
}
