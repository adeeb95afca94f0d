using System.Collections.Generic;

namespace VsQuest
{
    /// <summary>
    /// Client HUD and music preferences, saved as brinevan/client-hud-settings.json by ClientHudSettingsSystem.
    /// </summary>
    public class ClientHudSettings
    {
        public bool MuteBossMusic { get; set; }
        /// <summary>Null in files written before the ambient setting existed; it then follows MuteBossMusic.</summary>
        public bool? MuteAmbientMusic { get; set; }
        public int MusicVolume { get; set; } = 100;
        public bool HideRuneHud { get; set; }
        public bool HideNotifications { get; set; }
        public List<string> HiddenRuneAbilities { get; set; } = new List<string>();
    }
}
