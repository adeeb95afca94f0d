/*
 * Holds the mod's settings, which are read from and written to a JSON mod config file. Load
 * returns the stored settings or, when none can be loaded, creates defaults and saves them.
 * DiscordRichPresenceConfig and the per-module configs are nested objects inside the main config,
 * so they live in the same file.
 */
using Vintagestory.API.Common;

namespace zenvonix
{
    /// <summary>
    /// Serialized as the DiscordRichPresence section of the main config file rather than as a file
    /// of its own.
    /// </summary>
    public class DiscordRichPresenceConfig
    {
        public bool Enabled { get; set; } = true;

        // Discord Developer Portal Application ID.
        public string ApplicationId { get; set; } = "YOUR_DISCORD_APPLICATION_ID";

        // Milliseconds between RPC refreshes.
        public int UpdateIntervalMs { get; set; } = 5000;

        public string Details { get; set; } = "";
        public string State { get; set; } = "";

        // Asset keys uploaded in Discord Developer Portal → Rich Presence → Art Assets.
        public string LargeImageKey { get; set; } = "game_icon";
        public string LargeImageText { get; set; } = "";
        public string SmallImageKey { get; set; } = "gear_icon";
        public string SmallImageText { get; set; } = "";

        /// <summary>
        /// These switches decide which pieces of information go into the rich presence status.
        /// </summary>
        public bool ShowTitle { get; set; } = true;
        public bool ShowPlaytime { get; set; } = true;
        public bool ShowEncounter { get; set; } = true;
        public bool ShowOnline { get; set; } = true;
        public bool ShowAchievements { get; set; } = true;
        public bool ShowWaveDifficulty { get; set; } = true;

        // Text shown when the local player is not currently in the encounter.
        public string DefaultState { get; set; } = "";

        // Optional text replacements.
        public string BossText { get; set; } = "";
        public string AmbientText { get; set; } = "";
        public string EncounterText { get; set; } = "";
        public string NotStartedText { get; set; } = "";
        public string WaveText { get; set; } = "";
        public string DifficultyText { get; set; } = "";

        /// <summary>
        /// Label and target of the first presence button; the Discord invite button below is
        /// configured separately.
        /// </summary>
        public string ButtonLabel { get; set; } = "";
        public string ButtonUrl { get; set; } = "https://gameserver.example/";

        public string DiscordButtonLabel { get; set; } = "";
        public string DiscordButtonUrl { get; set; } = "https://discord.gg/INVITE_CODE";
    }

    public class PatchesConfig
    {
        /// <summary>
        /// The file name under the mod config folder; renaming it makes existing installs start
        /// over from defaults.
        /// </summary>
        public const string ConfigFile = "cyterex-patches.json";

        public static PatchesConfig Load(ICoreAPI api)
        {
            // A null result means nothing could be loaded, and only that case triggers the default
            // path below.
            var config = api.LoadModConfig<PatchesConfig>(ConfigFile);
            if (config == null)
            {
                config = new PatchesConfig();
                // Writes the defaults to disk at once, so administrators find a complete file to
                // edit.
                api.StoreModConfig(config, ConfigFile);
                api.Logger.Notification("[zenvonix] Created default configuration");
            }
            return config;
        }

        // Feature toggles

        public bool EnableKarmaTab { get; set; } = true;
        /// <summary>
        /// Properties left out of an existing file keep these initializer values when it is
        /// deserialized.
        /// </summary>
        public bool EnableKarmaCharacterTitle { get; set; } = false;
        public bool EnableDiscordImages { get; set; } = true;
        public bool EnableFastJoin { get; set; } = false;
        public bool EnablePets { get; set; } = true;
        public bool EnableMounts { get; set; } = true;
        public bool EnableSiteContent { get; set; } = true;
        public string SiteBaseUrl { get; set; } = "https://gameserver.example";
        public string DiscordInviteUrl { get; set; } = "https://discord.gg/INVITE_CODE";

        /// <summary>
        /// Default-constructed so a fresh config always carries a full presence section.
        /// </summary>
        public DiscordRichPresenceConfig DiscordRichPresence { get; set; } = new DiscordRichPresenceConfig();

        // Nested module configurations

        public zenvonix.Modules.TemporalStormBalance.TemporalStormBalanceConfig TemporalStormBalance { get; set; } = new zenvonix.Modules.TemporalStormBalance.TemporalStormBalanceConfig();
        public zenvonix.Modules.Pets.PetsConfig Pets { get; set; } = new zenvonix.Modules.Pets.PetsConfig();
    }
}
