using System;
using Vintagestory.API.Client;

namespace zenvonix.Modules.WelcomeHud
{
    /// <summary>
    /// Registers the CyterexWelcomeHud channel and wires packet reception to the
    /// WelcomeHudOverlay trigger.
    /// </summary>
    public class WelcomeHudClientHandler : IDisposable
    {
        private readonly ICoreClientAPI capi;
        private readonly IClientNetworkChannel channel;

        public WelcomeHudClientHandler(ICoreClientAPI capi)
        {
            this.capi = capi ?? throw new ArgumentNullException(nameof(capi));
            // The channel name and the packet type must match what the server registers, or
            // packets never arrive.
            channel = capi.Network
                .RegisterChannel("CyterexWelcomeHud")
                .RegisterMessageType<WelcomeHudPacket>()
                .SetMessageHandler<WelcomeHudPacket>(OnPacketReceived);
        }

        /// <summary>
        /// Exceptions from the overlay are caught here, so a rendering failure cannot escape the
        /// network handler.
        /// </summary>
        private void OnPacketReceived(WelcomeHudPacket packet)
        {
            if (packet == null) return;

            try
            {
                WelcomeHudOverlay.Show(capi, packet);
            }
            catch (Exception ex)
            {
                capi.Logger.Error("[WelcomeHud] Failed to show welcome overlay: {0}", ex);
            }
        }

        /// <summary>
        /// The handler does not unregister itself; the channel keeps its handler until the client
        /// exits.
        /// </summary>
        public void Dispose()
        {
            // IClientNetworkChannel has no explicit dispose; handler auto-cleans on client exit
        }
    }
}
