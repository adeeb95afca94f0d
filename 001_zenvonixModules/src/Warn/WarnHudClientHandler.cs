/*
 * Registers the client end of the "cyterexwarnhud" channel for WarnHudPacket. Each packet that
 * arrives is queued as a main-thread task that passes it to WarnImageOverlay.Show and then to
 * WarnHudOverlay.Show. Initialize has to run before any packet can be handled.
 */
using zenvonix.Modules.WorldBorder;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace zenvonix.Modules.Warn
{
    /// <summary>
    /// Client-side handler to receive WarnHud packets from the server.
    /// </summary>
    public class WarnHudClientHandler
    {
        private readonly ICoreClientAPI _capi;
        private IClientNetworkChannel _clientChannel;

        public WarnHudClientHandler(ICoreClientAPI capi)
        {
            _capi = capi;
        }

        public void Initialize()
        {
            // The channel name and message type have to match the sending side, or packets are
            // never routed to OnPacketReceived.
            _clientChannel = _capi.Network.RegisterChannel("cyterexwarnhud")
                .RegisterMessageType<WarnHudPacket>()
                .SetMessageHandler<WarnHudPacket>(OnPacketReceived);
        }

        private void OnPacketReceived(WarnHudPacket packet)
        {
            // The two overlays are shown from a queued main-thread task named "warnhud-show".
            _capi.Event.EnqueueMainThreadTask(() =>
            {
                WarnImageOverlay.Show(_capi, packet);
                WarnHudOverlay.Show(_capi, packet);
            }, "warnhud-show");
        }

        public void Dispose()
        {
        }
    }
}
