using ProtoBuf;

namespace zenvonix.Modules.WelcomeHud
{
    /// <summary>
    /// Server → Client payload for the login welcome banner.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public class WelcomeHudPacket
    {
        // Main title (text or lang key)
        public string Title;
        // Subtitle (text or lang key; "{player}" is replaced with the player's name)
        public string Subtitle;
        // The player's name, shown next to their title in the banner header.
        public string PlayerName;
        // Player's active title label; empty when no title equipped
        public string PlayerTitle;
        // Player's chosen title color as a hex string (e.g. "#E94A4A"); empty when untracked
        public string PlayerTitleColor;
        // Sound asset path the client plays when the banner opens
        public string SoundPath;
        // How long the banner stays fully visible before fading out
        public float DisplaySeconds;
        // Optional accent color override (client falls back to the theme accent if null/invalid)
        public string AccentColorHex;
        // Optional flair key (e.g. "dragon", "stars")
        public string Flair;
        // This player has logged in before (the client then shows the returning-player title)
        public bool Returning;
        // Players online INCLUDING the joiner (1 or less shows the "alone" footer)
        public int OnlineCount;

        // Parameterless ctor REQUIRED for protobuf-net to serialize across the wire.
        public WelcomeHudPacket() { }

        /// <summary>
        /// Returning and OnlineCount are not constructor parameters; the sender sets them
        /// afterwards.
        /// </summary>
        public WelcomeHudPacket(string title, string subtitle, string playerName, string playerTitle, string playerTitleColor, string soundPath,
            float displaySeconds, string accentColorHex, string flair = "default")
        {
            Title            = title;
            Subtitle         = subtitle;
            PlayerName       = playerName;
            PlayerTitle      = playerTitle;
            PlayerTitleColor = playerTitleColor;
            SoundPath        = soundPath;
            DisplaySeconds   = displaySeconds;
            AccentColorHex   = accentColorHex;
            // A null flair is stored as "default", so the client always receives a key.
            Flair            = flair ?? "default";
        }
    }
}
