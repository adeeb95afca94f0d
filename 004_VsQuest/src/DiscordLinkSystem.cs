/*
 * Carries Discord account-link status between client and server over one network channel. The
 * client sends a request naming an action. The server's OnRequest asks the static Provider for a
 * new code, an unlink or nothing, and SendStatusAsync then looks up link status asynchronously and
 * queues the reply back onto the main thread. On the client, OnState stores the reply as State,
 * turns the code's lifetime into a deadline on the client clock, and raises Changed; a one-second
 * tick counts the code down and clears it when it runs out. While Provider is null, the server
 * answers only Available = false.
 */
using System;
using System.Threading.Tasks;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    // Server->client state of the character's own Discord link.
    // Code is set only while a code request is pending and carries the
    // countdown; ErrorKey is a lang key naming why a request failed.
    [ProtoContract]
    public class DiscordLinkStateMessage
    {
        [ProtoMember(1)] public bool Available { get; set; }
        [ProtoMember(2)] public bool Linked { get; set; }
        [ProtoMember(3)] public string DiscordName { get; set; }
        [ProtoMember(4)] public string LinkedAt { get; set; }
        [ProtoMember(5)] public string Code { get; set; }
        [ProtoMember(6)] public int CodeExpiresInSec { get; set; }
        [ProtoMember(7)] public string ErrorKey { get; set; }
    }

    // Client->server request: code, unlink or refresh.
    [ProtoContract]
    public class DiscordLinkRequestMessage
    {
        [ProtoMember(1)] public string Action { get; set; }
    }

    /// <summary>
    /// Asks the server for Discord link status, a fresh pairing code and unlink,
    /// over a private network channel. The server side is backed by
    /// <see cref="IDiscordLinkProvider"/>.
    /// </summary>
    public class DiscordLinkSystem : ModSystem
    {
        public const string ChannelName = "brinevan-discordlink";

        /// <summary>Server-side link backend; null when absent.</summary>
        public static IDiscordLinkProvider Provider { get; set; }

        private ICoreServerAPI sapi;
        private IServerNetworkChannel serverCh;
        private ICoreClientAPI capi;
        private IClientNetworkChannel clientCh;
        /// <summary>
        /// Deadline on the client's ElapsedMilliseconds clock; 0 means no code is counting down.
        /// </summary>
        private long codeExpiresAtMs;

        public DiscordLinkStateMessage State { get; private set; }
        /// <summary>A request is in flight.</summary>
        public bool Waiting { get; private set; }

        public event Action Changed;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            serverCh = api.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<DiscordLinkRequestMessage>()
                .RegisterMessageType<DiscordLinkStateMessage>()
                .SetMessageHandler<DiscordLinkRequestMessage>(OnRequest);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            clientCh = api.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<DiscordLinkRequestMessage>()
                .RegisterMessageType<DiscordLinkStateMessage>()
                .SetMessageHandler<DiscordLinkStateMessage>(OnState);
            // Tick the code countdown.
            api.Event.RegisterGameTickListener(_ =>
            {
                // With no code shown there is nothing to count, and no Changed event fires.
                if (State?.Code == null) return;
                // When the countdown reaches zero the code is dropped, and the Changed that
                // follows lets listeners hide it.
                if (CodeSecondsLeft <= 0) { State.Code = null; codeExpiresAtMs = 0; }
                Changed?.Invoke();
            }, 1000);
        }

        private void OnRequest(IServerPlayer player, DiscordLinkRequestMessage msg)
        {
            var provider = Provider;
            // With no backend, the reply carries only Available = false and no status lookup
            // happens.
            if (provider == null) { Send(player, new DiscordLinkStateMessage { Available = false }); return; }
            string uid = player.PlayerUID;
            // A null message, or any action other than "code" or "unlink", falls through to
            // default, which only reports status.
            switch (msg?.Action)
            {
                case "code":
                {
                    (var code, int ttl) = provider.NewCode(player);
                    // The task is discarded: the lookup finishes later, and SendStatusAsync queues
                    // the reply itself.
                    _ = SendStatusAsync(player, uid, code, ttl, null);
                    break;
                }
                case "unlink":
                    // Unlink runs on a thread-pool task; a thrown exception counts as failure, so
                    // a reply still goes out, carrying the unlink error key.
                    Task.Run(async () =>
                    {
                        bool done = false;
                        try { done = await provider.UnlinkAsync(uid); }
                        catch (Exception ex) { sapi.Logger.Warning("[DiscordLink] unlink failed for {0}: {1}", uid, ex); }
                        await SendStatusAsync(player, uid, null, 0, done ? null : "brinevan:discordlink-error-unlink");
                    });
                    break;
                default:
                    _ = SendStatusAsync(player, uid, null, 0, null);
                    break;
            }
        }

        private async Task SendStatusAsync(IServerPlayer player, string uid, string code, int ttl, string errorKey)
        {
            // Code, lifetime and error key are set before the lookup, so they reach the client
            // even if the lookup throws.
            var state = new DiscordLinkStateMessage { Available = true, Code = code, CodeExpiresInSec = ttl, ErrorKey = errorKey };
            try
            {
                (bool linked, string name, string at) = await Provider.GetStatusAsync(uid);
                state.Linked = linked; state.DiscordName = name; state.LinkedAt = at;
            }
            catch (Exception ex)
            {
                sapi.Logger.Warning("[DiscordLink] status failed for {0}: {1}", uid, ex);
                // ??= keeps an error passed in by the caller, such as the unlink failure, instead
                // of replacing it with the database error.
                state.ErrorKey ??= "brinevan:discordlink-error-db";
            }
            // The await may resume off the main thread, so the packet send is handed back to the
            // server's main thread.
            sapi.Event.EnqueueMainThreadTask(() => Send(player, state), "discordlink-state");
        }

        private void Send(IServerPlayer player, DiscordLinkStateMessage state)
        {
            // Replies for players who have disconnected or are not in the Playing state are
            // dropped.
            if (player?.ConnectionState == EnumClientState.Playing)
                serverCh?.SendPacket(state, player);
        }

        /// <summary>Server push after Discord confirms a code verification.</summary>
        public static void NotifyLinked(ICoreServerAPI api, string playerUid)
        {
            // Returns quietly when the mod system or backend is missing, or when the UID does not
            // resolve to a server player.
            var me = api?.ModLoader.GetModSystem<DiscordLinkSystem>();
            if (me == null || Provider == null) return;
            if (api.World.PlayerByUid(playerUid) is IServerPlayer p)
                _ = me.SendStatusAsync(p, playerUid, null, 0, null);
        }

        /// <summary>Client: code | unlink | refresh.</summary>
        public void Request(string action)
        {
            // Without a connected channel the request is ignored and Waiting stays unchanged.
            if (clientCh == null || !clientCh.Connected) return;
            // Cleared only when the next state message arrives in OnState.
            Waiting = true;
            clientCh.SendPacket(new DiscordLinkRequestMessage { Action = action });
            Changed?.Invoke();
        }

        /// <summary>
        /// Rounds up to whole seconds: with a deadline of 10500 and elapsed time 10001, (499 + 999)
        /// / 1000 = 1; at 10500 it gives 0.
        /// </summary>
        public int CodeSecondsLeft => codeExpiresAtMs <= 0 ? 0 : (int)Math.Max(0, (codeExpiresAtMs - capi.ElapsedMilliseconds + 999) / 1000);

        private void OnState(DiscordLinkStateMessage msg)
        {
            Waiting = false;
            // Keep showing a still-valid code when a status refresh carries none.
            if (msg.Code == null && State?.Code != null && !msg.Linked && CodeSecondsLeft > 0)
                msg.Code = State.Code;
            else
                codeExpiresAtMs = msg.Code != null ? capi.ElapsedMilliseconds + msg.CodeExpiresInSec * 1000L : 0;
            // Once linked, any code is discarded, whichever branch ran above.
            if (msg.Linked) { msg.Code = null; codeExpiresAtMs = 0; }
            State = msg;
            Changed?.Invoke();
        }
    }
}
