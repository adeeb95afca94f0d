/*
 * Wires the WarnHud feature to whichever side loads it. A server API gets a WarnHudServerHandler
 * and a client API gets a WarnHudClientHandler; each handler is initialized right away and its
 * start is logged. An instance sets at most one of the two handler fields, which is why Dispose
 * calls both through null-conditional access.
 */
using zenvonix.Core;
using zenvonix.Modules.StartContent;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace zenvonix.Modules.Warn
{
    public class WarnHudModule : IModule
    {
        private WarnHudServerHandler _serverHandler;
        private WarnHudClientHandler _clientHandler;

        public string Name => "WarnHud";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            if (api is ICoreServerAPI sapi)
            {
                _serverHandler = new WarnHudServerHandler(sapi);
                _serverHandler.Initialize();
                api.Logger.Notification("[WarnHud] Server bridge initialized");
            }
            else if (api is ICoreClientAPI capi)
            {
                _clientHandler = new WarnHudClientHandler(capi);
                _clientHandler.Initialize();
                api.Logger.Notification("[WarnHud] Client handler initialized");
            }
        }

        public void Dispose(Harmony harmony)
        {
            _serverHandler?.Dispose();
            _clientHandler?.Dispose();
        }
    }
}
