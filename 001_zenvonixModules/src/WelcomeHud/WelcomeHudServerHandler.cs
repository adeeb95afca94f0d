using System;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using VsQuest.Systems.Titles;

namespace zenvonix.Modules.WelcomeHud
{
    /// <summary>
    /// Server-side: when a player finishes login, push a login-welcome banner to just that player.
    /// The server resolves the player's title + optional per-title overrides and sends one packet;
    /// the client plays the sound and runs its own slide/display/fade animation.
    /// </summary>
    public class WelcomeHudServerHandler : IDisposable
    {
        private readonly ICoreServerAPI sapi;
        private readonly IServerNetworkChannel channel;
        private readonly WelcomeHudConfig config;
        private readonly ITitleApi titleApi;

        public WelcomeHudServerHandler(ICoreServerAPI sapi, WelcomeHudConfig config, ITitleApi titleApi)
        {
            this.sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.titleApi = titleApi;

            channel = sapi.Network
                .RegisterChannel("CyterexWelcomeHud")
                .RegisterMessageType<WelcomeHudPacket>();

            sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying;
        }

        private void OnPlayerNowPlaying(IServerPlayer player)
        {
            if (!config.Enabled || player == null) return;

            if (config.DelaySeconds <= 0)
            {
                SendWelcome(player);
                return;
            }

            // The delay is converted from seconds to milliseconds; the player may have left by the
            // time the callback fires.
            sapi.Event.RegisterCallback(_ => SendWelcome(player), (int)(config.DelaySeconds * 1000));
        }

        private void SendWelcome(IServerPlayer player)
        {
            if (player == null) return;

            string titleId = titleApi?.GetEquippedTitleId(player) ?? "";

            // The equipped id maps through the title catalog to its lang key, resolved in the
            // player's language. No translatable key → the stored title text as-is.
            string titleKey = sapi.ModLoader.GetModSystem<TitleSystem>(true)?.GetTitle(titleId)?.TitleKey;
            // The title is translated into the player's own language, not the server's.
            string playerTitle = !string.IsNullOrWhiteSpace(titleKey) && Lang.HasTranslation(titleKey)
                ? Lang.GetL(player.LanguageCode, titleKey)
                : (titleApi?.GetTitleText(titleId) ?? "");
            string playerTitleColor = titleApi?.GetTitleColor(titleId) ?? "";

            // Defaults from config, then layer in per-title overrides.
            string accent   = config.AccentColorHex;
            string subtitle = config.Subtitle;
            string sound    = config.SoundPath;
            string flair    = "default";

            // Per-title overrides replace config values only where the override is non-blank.
            if (!string.IsNullOrEmpty(titleId) && config.TitleOverrides != null
                && config.TitleOverrides.TryGetValue(titleId, out var ov))
            {
                if (!string.IsNullOrWhiteSpace(ov.AccentColorHex)) accent   = ov.AccentColorHex;
                if (!string.IsNullOrWhiteSpace(ov.Subtitle))       subtitle = ov.Subtitle;
                if (!string.IsNullOrWhiteSpace(ov.SoundPath))      sound    = ov.SoundPath;
                if (!string.IsNullOrWhiteSpace(ov.Flair))          flair    = ov.Flair;
            }

            var packet = new WelcomeHudPacket(config.Title, subtitle, player.PlayerName, playerTitle, playerTitleColor, sound, config.DisplaySeconds, accent, flair);
            // Known member or first-timer: the bool persists in the player's WatchedAttributes (synced).
            SyncedTreeAttribute attrs = player.Entity?.WatchedAttributes;
            // Read before write: the first login sends Returning=false and then sets the flag, so
            // later logins are returning.
            packet.Returning = attrs != null && attrs.GetBool("zenvonix:welcomed", false);
            if (attrs != null && !packet.Returning) attrs.SetBool("zenvonix:welcomed", true);
            // Counted when the banner is sent, so it includes the joiner and anyone who joined
            // during the delay.
            packet.OnlineCount = sapi.World.AllOnlinePlayers?.Length ?? 0;
            try { channel.SendPacket(packet, player); }
            catch (Exception ex) { sapi.Logger.Error("[WelcomeHud] Failed to send packet to player {0}: {1}", player.PlayerUID, ex); }
        }

        public void Dispose()
        {
            if (sapi != null)
            {
                sapi.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
            }
        }
    }
}
