/*
 * Opens, on the client, the URL carried by a received DiscordLinkPacket. Initialize must be given
 * a channel on which that packet type is registered. OnPacketReceived drops blank or non-HTTP(S)
 * URLs and queues the browser open on the main thread.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Cairo;

namespace zenvonix.Modules.DiscordLink
{
    /// <summary>Handles server packet - on receive, the link is opened</summary>
    public class DiscordLinkClientHandler
    {
        private readonly ICoreClientAPI _capi;

        public DiscordLinkClientHandler(ICoreClientAPI capi)
        {
            _capi = capi;
        }

        public void Initialize(IClientNetworkChannel channel)
        {
            channel.SetMessageHandler<DiscordLinkPacket>(OnPacketReceived);
        }

        private void OnPacketReceived(DiscordLinkPacket packet)
        {
            // Blank or whitespace-only URLs are ignored.
            if (string.IsNullOrWhiteSpace(packet.Url)) return;

            // Only absolute web links are opened.
            if (!Uri.TryCreate(packet.Url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;

            // The open is queued to the main thread instead of running inside the packet handler.
            // The packet's `DisplayText` is not used here.
            _capi.Event.EnqueueMainThreadTask(() =>
            {
                // Open link in browser
                _capi.Gui.OpenLink(packet.Url);
            }, "discord-link-open");
        }
    }
}
