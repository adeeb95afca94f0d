/*
 * Controls whether the site reader profile tab is enabled and sets up the client side of site
 * content. On the server, the flag is read from the save game when it loads, sent to each player
 * who joins, and changed by the privileged /sitecontent command. The command saves the new value
 * and broadcasts it to all players. On the client, and only when EnableSiteContent is set, the
 * module registers the rich-text components and a handler for the state packet. At level finalize
 * it registers the profile tab and applies the last state it received, which SiteContentState
 * holds and which defaults to enabled.
 */
using System;
using zenvonix.Core;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace zenvonix.Modules.SiteContent
{
    /// <summary>
    /// Site content reader: registers the site rich-text components and the site profile
    /// tab on the client, and provides a server-wide on/off switch for that tab
    /// (/sitecontent), stored in the save game and synced to clients.
    /// </summary>
    public class SiteContentModule : IModule
    {
        private const string ChannelName = "cyterexsitecontent";
        private const string SaveKey = "zenvonix.siteContentEnabled";
        /// <summary>
        /// Defaults to enabled until LoadState reads the saved value.
        /// </summary>
        private bool _enabled = true;
        private ICoreServerAPI _sapi;
        private IServerNetworkChannel _serverChannel;
        private IClientNetworkChannel _clientChannel;

        public string Name => "SiteContent";
        public static ICoreClientAPI Capi { get; private set; }

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            // The server path returns before the EnableSiteContent check, so the server always
            // registers the channel and the command.
            if (api is ICoreServerAPI sapi)
            {
                InitializeServer(sapi);
                return;
            }

            if (!ZenvoNix.Config.EnableSiteContent)
            {
                api.Logger.Notification("[SiteContent] Disabled by config (EnableSiteContent=false)");
                return;
            }

            var capi = api as ICoreClientAPI;
            if (capi == null) return;
            Capi = capi;

            SiteApiClient.Initialize(capi);
            SiteImageComponent.Register();
            SiteTableComponent.Register();
            SiteCardComponent.Register();
            SiteHrComponent.Register();
            _clientChannel = capi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<SiteContentStatePacket>()
                .SetMessageHandler<SiteContentStatePacket>(OnStatePacket);
            // Tab registration waits for level finalize, and by then a state packet may already
            // have been stored in SiteContentState.
            capi.Event.LevelFinalize += () => ClientLevelFinalize(capi);
            capi.Logger.Notification("[SiteContent] Client initialized");
        }

        public void Dispose(Harmony harmony)
        {
            if (_sapi != null)
            {
                _sapi.Event.PlayerJoin -= OnPlayerJoin;
                _sapi = null;
            }
            SiteTabDrawing.Reset();
            Capi = null;
        }

        private void InitializeServer(ICoreServerAPI sapi)
        {
            _sapi = sapi;
            _serverChannel = sapi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<SiteContentStatePacket>();

            sapi.Event.SaveGameLoaded += LoadState;
            sapi.Event.PlayerJoin += OnPlayerJoin;

            sapi.ChatCommands.Create("sitecontent")
                .WithDescription("Toggle the site reader profile tab (on|off, no arg = status)")
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(sapi.ChatCommands.Parsers.OptionalWord("state"))
                .HandleWith(OnSiteContentCommand);

            sapi.Logger.Notification("[SiteContent] Server initialized");
        }

        private void LoadState()
        {
            if (_sapi?.WorldManager?.SaveGame == null) return;
            // A save with no stored value reads as enabled.
            _enabled = _sapi.WorldManager.SaveGame.GetData(SaveKey, true);
        }

        private void SaveState()
        {
            if (_sapi?.WorldManager?.SaveGame == null) return;
            _sapi.WorldManager.SaveGame.StoreData(SaveKey, _enabled);
        }

        private void OnPlayerJoin(IServerPlayer player)
        {
            _serverChannel?.SendPacket(new SiteContentStatePacket { Enabled = _enabled }, player);
        }

        private TextCommandResult OnSiteContentCommand(TextCommandCallingArgs args)
        {
            // With no argument, the command only reports the current state. The input is trimmed
            // and lowercased, so "ON" and " on " count as "on".
            string state = (args.Parsers[0].GetValue() as string ?? "").Trim().ToLowerInvariant();
            if (state.Length == 0)
            {
                return TextCommandResult.Success("SiteContent tab is " + (_enabled ? "enabled" : "disabled"));
            }

            bool? next = state switch
            {
                "on" or "enable" or "enabled" or "1" or "true" => true,
                "off" or "disable" or "disabled" or "0" or "false" => false,
                _ => null
            };

            if (next == null)
                return TextCommandResult.Error("Usage: /sitecontent [on|off]");
            // Setting the state it already has returns without saving or broadcasting.
            if (next == _enabled)
                return TextCommandResult.Success("SiteContent tab already " + (_enabled ? "enabled" : "disabled"));

            _enabled = next.Value;
            // The value is saved before the broadcast so that players who join later get the same
            // value through OnPlayerJoin.
            SaveState();
            _serverChannel?.BroadcastPacket(new SiteContentStatePacket { Enabled = _enabled });

            return TextCommandResult.Success("SiteContent tab " + (_enabled ? "enabled" : "disabled") + " for all players");
        }

        private void OnStatePacket(SiteContentStatePacket packet)
        {
            var capi = Capi;
            if (capi == null) return;
            // Applies the change as a main-thread task because it changes GUI state.
            capi.Event.EnqueueMainThreadTask(() =>
            {
                SiteContentState.SetEnabled(packet.Enabled);
                SiteProfileTab.SetEnabled(packet.Enabled);
                if (!packet.Enabled)
                {
                    SiteTabDrawing.Reset();
                    // The state has already been updated here, so an exception while closing the
                    // dialog does not undo the change.
                    try { GuiDialogSiteReader.Current?.TryClose(); } catch { /* best effort */ }
                }
            }, "sitecontent-state");
        }

        private static void ClientLevelFinalize(ICoreClientAPI capi)
        {
            // Localization domains are registered before the tab, and the stored state is applied
            // last.
            EnsureLocalizationDomainRegistered(capi);
            SiteProfileTab.Register(capi);
            SiteProfileTab.SetEnabled(SiteContentState.Enabled);
        }

        private static void EnsureLocalizationDomainRegistered(ICoreClientAPI capi)
        {
            try
            {
                string[] wantedDomains = new[] { "zenvonix", "zenvonix" };
                var existing = new System.Collections.Generic.List<string>(
                    VsQuest.LocalizationUtils.GetNestedLocalizationDomains());

                foreach (string domain in wantedDomains)
                {
                    // The check is case-insensitive, so a domain that is already present, or is
                    // listed twice in wantedDomains, is added only once.
                    if (!System.Linq.Enumerable.Any(existing,
                        d => string.Equals(d, domain, StringComparison.OrdinalIgnoreCase)))
                        existing.Add(domain);
                }

                VsQuest.LocalizationUtils.SetNestedLocalizationDomains(existing);
                VsQuest.LocalizationUtils.InvalidateCaches();
                // Any exception from this sequence is logged as a warning and does not stop the
                // rest of level finalize.
                VsQuest.LocalizationUtils.LoadNestedLanguageFiles(capi, null);
            }
            catch (Exception ex)
            {
                capi.Logger.Warning("[SiteContent] Failed to register localization domain: {0}", ex.Message);
            }
        }
    }

    /// <summary>
    /// With ImplicitFields.AllPublic, protobuf-net serializes the public Enabled field without
    /// per-member attributes.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class SiteContentStatePacket
    {
        public bool Enabled;
    }

    public static class SiteContentState
    {
        /// <summary>
        /// Holds the last value received from the server. It reads true until the first packet
        /// arrives.
        /// </summary>
        public static bool Enabled { get; private set; } = true;
        public static void SetEnabled(bool enabled) => Enabled = enabled;
    }
}
