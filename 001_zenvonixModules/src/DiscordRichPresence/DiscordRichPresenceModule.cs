/*
 * Publishes a Discord Rich Presence from the client through a DiscordRPC client, refreshed on a
 * game tick timer. Initialize creates and initialises the RPC client from the trimmed
 * ApplicationId, records the session start, and registers UpdatePresence at `UpdateIntervalMs`.
 * Dispose reverses this: it removes the listener, clears the presence and disposes the client.
 * UpdatePresence rereads the config section on each tick. Each text uses the configured value when
 * it is not blank, and otherwise a translated string built from local game state.
 */
using System;
using System.Linq;
using DiscordRPC;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using zenvonix.Core;

namespace zenvonix.Modules.DiscordRichPresence
{
    public class DiscordRichPresenceModule
    {
        private ICoreClientAPI? capi;
        /// <summary>
        /// Null until Initialize succeeds and again after Dispose; UpdatePresence does nothing
        /// unless it exists and reports `IsInitialized`.
        /// </summary>
        private DiscordRpcClient? client;
        /// <summary>
        /// Zero means no listener is registered; Dispose uses this to skip unregistering.
        /// </summary>
        private long tickListenerId;
        /// <summary>
        /// Taken once in UTC and passed to every presence, so Discord's elapsed timer counts from
        /// initialisation rather than restarting on each update.
        /// </summary>
        private DateTime sessionStart;

        public string Name => "DiscordRichPresence";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            // On a non-client API nothing is set up, and Dispose then finds no listener or client.
            if (api is not ICoreClientAPI clientApi) return;

            capi = clientApi;
            var config = ZenvoNix.Config.DiscordRichPresence;

            // The module is skipped when the section is missing, disabled, or has a blank
            // ApplicationId; no client or listener is created.
            if (config == null || !config.Enabled || string.IsNullOrWhiteSpace(config.ApplicationId))
            {
                capi.Logger.Notification("[DiscordRichPresence] Disabled or ApplicationId is empty. Skipping.");
                return;
            }

            try
            {
                client = new DiscordRpcClient(config.ApplicationId.Trim());
                client.Initialize();

                sessionStart = DateTime.UtcNow;
                // Registered only after the client initialised without throwing. If either step
                // throws, the exception is logged and no updates are scheduled.
                tickListenerId = capi.Event.RegisterGameTickListener(UpdatePresence, config.UpdateIntervalMs);

                capi.Logger.Notification("[DiscordRichPresence] Initialized for ApplicationId {0}", config.ApplicationId);
            }
            catch (Exception ex)
            {
                capi.Logger.Error("[DiscordRichPresence] Failed to initialize: {0}", ex);
            }
        }

        public void Dispose(Harmony harmony)
        {
            // With no listener registered, for example when Initialize returned early, this step
            // does nothing.
            if (capi != null && tickListenerId != 0)
            {
                capi.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }

            try
            {
                // The presence is cleared before the client is disposed. A clear failure is logged
                // and a dispose failure is swallowed, so `client` is always set to null.
                client?.ClearPresence();
            }
            catch (Exception ex)
            {
                capi?.Logger.Error("[DiscordRichPresence] Failed to clear presence: {0}", ex);
            }

            try
            {
                client?.Dispose();
            }
            catch
            {
            }

            client = null;
        }

        /// <summary>Helper for lang: strings with this mod's prefix.</summary>
        private const string LangPrefix = "zenvonix:";
        /// <summary>
        /// Prefixes the key and forwards format arguments to Lang.Get, as in
        /// `L("discordrp-state-with-others", 2)`.
        /// </summary>
        private static string L(string key, params object[] args) => Lang.Get(LangPrefix + key, args);

        private void UpdatePresence(float dt)
        {
            // `!= true` covers both a null client and one that is not yet initialised.
            if (client?.IsInitialized != true || capi == null) return;

            var config = ZenvoNix.Config.DiscordRichPresence;
            if (config == null) return;

            try
            {
                // Without configured keys the large image defaults to `game_icon` with a
                // translated tooltip, and the small image key is null.
                var presence = new RichPresence
                {
                    Details = GetDetails(config),
                    State = GetState(config),
                    Assets = new Assets
                    {
                        LargeImageKey = string.IsNullOrWhiteSpace(config.LargeImageKey) ? "game_icon" : config.LargeImageKey,
                        LargeImageText = string.IsNullOrWhiteSpace(config.LargeImageText) ? L("discordrp-large-text") : config.LargeImageText,
                        SmallImageKey = string.IsNullOrWhiteSpace(config.SmallImageKey) ? null : config.SmallImageKey,
                        SmallImageText = GetSmallImageText(config),
                    },
                    Timestamps = new Timestamps(sessionStart)
                };

                client.SetPresence(presence);
            }
            catch (Exception ex)
            {
                capi.Logger.Error("[DiscordRichPresence] Failed to update presence: {0}", ex);
            }
        }

        private string GetDetails(DiscordRichPresenceConfig config)
        {
            if (!string.IsNullOrWhiteSpace(config.Details))
                return config.Details;

            // The local client player is used; without one the mode is null
            // and falls through to the generic "playing" key.
            var mode = capi?.World?.Player?.WorldData?.CurrentGameMode;
            // A survival player gives `discordrp-mode-survival`; its translation is then inserted
            // into the `discordrp-details-mode` text. An unknown or missing mode uses
            // `discordrp-mode-playing`.
            string modeKey = mode switch
            {
                EnumGameMode.Creative => "discordrp-mode-creative",
                EnumGameMode.Survival => "discordrp-mode-survival",
                EnumGameMode.Spectator => "discordrp-mode-spectator",
                EnumGameMode.Guest => "discordrp-mode-guest",
                _ => "discordrp-mode-playing"
            };
            return L("discordrp-details-mode", L(modeKey));
        }

        private string GetState(DiscordRichPresenceConfig config)
        {
            if (!string.IsNullOrWhiteSpace(config.State))
                return config.State;

            // A null or empty list gives the no-players text and exactly one gives the solo text.
            // Otherwise the count passed is `Length - 1`, so three online players give 2.
            var players = capi?.World?.AllOnlinePlayers;
            if (players == null || players.Length == 0)
                return L("discordrp-state-no-players");

            if (players.Length == 1)
                return L("discordrp-state-solo");

            return L("discordrp-state-with-others", players.Length - 1);
        }

        private string? GetSmallImageText(DiscordRichPresenceConfig config)
        {
            if (!string.IsNullOrWhiteSpace(config.SmallImageText))
                return config.SmallImageText;

            // With no local player the small image tooltip is null.
            var player = capi?.World?.Player;
            if (player == null) return null;

            // Without a configured text the small image tooltip shows the local player's
            // death count.
            return L("discordrp-small-deaths", player.WorldData.Deaths);
        }
    }
}
