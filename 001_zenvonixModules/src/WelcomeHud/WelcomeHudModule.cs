using HarmonyLib;
using zenvonix.Core;
using VsQuest.Systems.Titles;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace zenvonix.Modules.WelcomeHud
{
    /// <summary>
    /// Top-level module wiring for the welcome HUD overlay. Server side
    /// creates the server handler from the loaded config; client side
    /// listens on channel "CyterexWelcomeHud" and pops the overlay.
    ///
    /// Initialize() dispatches on the API type so either side's API can be
    /// passed without branching.
    /// </summary>
    public class WelcomeHudModule : IModule
    {
        private WelcomeHudServerHandler serverHandler;
        private WelcomeHudClientHandler clientHandler;

        public string Name => "WelcomeHud";

        /// <summary>
        /// A side with neither a server nor a client API does nothing.
        /// </summary>
        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            // Harmony patches not required — this module only uses network channels and events

            if (api is ICoreServerAPI sapi)
            {
                WelcomeHudConfig config = WelcomeHudConfigLoader.Load(sapi);
                // When disabled, no server handler exists, so no packet is ever sent; clients
                // still register the channel regardless.
                if (!config.Enabled)
                {
                    api.Logger.Notification("[WelcomeHud] Module disabled by config");
                    return;
                }

                // The title system is fetched with its optional flag set and may be null; the
                // handler receives it as given.
                ITitleApi titles = sapi.ModLoader.GetModSystem<TitleSystem>(true);
                serverHandler = new WelcomeHudServerHandler(sapi, config, titles);
                api.Logger.Notification("[WelcomeHud] Server handler initialized");
            }
            else if (api is ICoreClientAPI capi)
            {
                clientHandler = new WelcomeHudClientHandler(capi);
                api.Logger.Notification("[WelcomeHud] Client handler initialized");
            }
        }

        /// <summary>
        /// Either handler may be null depending on the side and config, hence the
        /// null-conditionals.
        /// </summary>
        public void Dispose(Harmony harmony)
        {
            serverHandler?.Dispose();
            clientHandler?.Dispose();
        }
    }
}
