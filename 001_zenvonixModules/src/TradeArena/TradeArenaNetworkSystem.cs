/*
 * Carries the trade arena dialog traffic between client and server over one network channel. The
 * server opens the dialog by sending the player's position through OpenFor. The client then
 * creates or reopens the dialog on its main thread and asks for a snapshot, which the server
 * builds from TradeArenaService and the dialog displays. Player actions travel the other way
 * through SendAction and are dispatched on the server to a TradeArenaService method. Each action
 * returns an ok or fail message, which the client shows as an in-game error before requesting a
 * fresh snapshot. Only the server side initializes and disposes TradeArenaService.
 */
using System;
using System.IO;
using zenvonix.Modules.TradeArena;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;

namespace TradeArena
{
    public class TradeArenaNetworkSystem : Vintagestory.API.Common.ModSystem
    {
        public const string ChannelName = "tradearena";
        /// <summary>
        /// Set when the client side starts and cleared in Dispose, so it is null on a dedicated
        /// server and after unload.
        /// </summary>
        internal static TradeArenaNetworkSystem ClientInstance;

        private IClientNetworkChannel clientChannel;
        private IServerNetworkChannel serverChannel;
        /// <summary>
        /// The single dialog the client keeps; it is set back to null when the dialog closes, so
        /// the next open message builds a new one.
        /// </summary>
        private GuiDialogTradeArena dlg;

        /// <summary>
        /// Resolves a localization key through Lang.Get, passing args on for placeholder
        /// substitution.
        /// </summary>
        private static string L(string key, params object[] args) => Lang.Get(key, args);

        public override void StartClientSide(ICoreClientAPI capi)
        {
            base.StartClientSide(capi);
            ClientInstance = this;

            // The client registers the same message types in the same order as the server, because
            // the channel matches message types between sides by that order. Reordering one side
            // without the other breaks decoding. Only the open, snapshot-response and
            // action-response messages get handlers here.
            clientChannel = capi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<TradeArenaOpenGuiMessage>()
                .SetMessageHandler<TradeArenaOpenGuiMessage>(msg => OnOpenGui(capi, msg))
                .RegisterMessageType<TradeArenaSnapshotRequestMessage>()
                .RegisterMessageType<TradeArenaSnapshotResponseMessage>()
                .SetMessageHandler<TradeArenaSnapshotResponseMessage>(msg => OnSnapshot(capi, msg))
                .RegisterMessageType<TradeArenaActionRequestMessage>()
                .RegisterMessageType<TradeArenaActionResponseMessage>()
                .SetMessageHandler<TradeArenaActionResponseMessage>(msg => OnActionResponse(capi, msg));
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            base.StartServerSide(sapi);

            // The server handles only the two request types and sends the other three. The handler
            // lambdas pass the sending player along so each response goes back to that player
            // alone.
            serverChannel = sapi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<TradeArenaOpenGuiMessage>()
                .RegisterMessageType<TradeArenaSnapshotRequestMessage>()
                .SetMessageHandler<TradeArenaSnapshotRequestMessage>((player, msg) => OnSnapshotRequest(player))
                .RegisterMessageType<TradeArenaSnapshotResponseMessage>()
                .RegisterMessageType<TradeArenaActionRequestMessage>()
                .SetMessageHandler<TradeArenaActionRequestMessage>((player, msg) => OnActionRequest(player, msg))
                .RegisterMessageType<TradeArenaActionResponseMessage>();

            // Initializes the service only after the channel exists, so a request cannot arrive
            // before setup finishes.
            TradeArenaService.Initialize(sapi);
        }

        public override void Dispose()
        {
            // A non-null serverChannel marks the server-side instance, the only one that called
            // TradeArenaService.Initialize, so a client-only instance does not dispose the
            // service.
            if (serverChannel != null) TradeArenaService.Dispose();
            ClientInstance = null;
            dlg = null;
            clientChannel = null;
            serverChannel = null;
            base.Dispose();
        }

        /// <summary>
        /// Appends one timestamped line to tradearena-ui.log under the user's application-data
        /// VintagestoryData/Logs folder, creating the folder if needed. Any IO error is swallowed
        /// so that logging can never interrupt the dialog flow.
        /// </summary>
        private static void LogToFile(string msg)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VintagestoryData", "Logs");
                Directory.CreateDirectory(dir);
                string p = Path.Combine(dir, "tradearena-ui.log");
                File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {msg}\n");
            }
            catch { }
        }

        /// <summary>
        /// On the client, serverChannel is null, so the send quietly does nothing. A player without
        /// an entity or position still gets the message, with coordinates 0,0,0.
        /// </summary>
        public void OpenFor(IServerPlayer player)
        {
            if (player == null) return;
            EntityPos pos = player.Entity?.Pos;
            serverChannel?.SendPacket(new TradeArenaOpenGuiMessage
            {
                X = pos != null ? pos.X : 0,
                Y = pos != null ? pos.Y : 0,
                Z = pos != null ? pos.Z : 0,
            }, player);
        }

        private void OnOpenGui(ICoreClientAPI capi, TradeArenaOpenGuiMessage msg)
        {
            try
            {
                LogToFile($"OnOpenGui: msg=({msg?.X},{msg?.Y},{msg?.Z}) dlgOpen={dlg != null && dlg.IsOpened()} (enqueue)");

                // The handler only queues the work, so the dialog is created and opened on the
                // client main thread. The outer catch covers failures while queuing, and the inner
                // catch covers failures inside the queued task.
                capi?.Event?.EnqueueMainThreadTask(() =>
                {
                    try
                    {
                        LogToFile($"OnOpenGui(main): msg=({msg?.X},{msg?.Y},{msg?.Z}) dlgOpen={dlg != null && dlg.IsOpened()}");
                        // A dialog that exists but is closed is replaced with a new one built from
                        // this message's position.
                        if (dlg == null || !dlg.IsOpened())
                        {
                            LogToFile("OnOpenGui(main): creating dialog");
                            dlg = new GuiDialogTradeArena(capi, this, msg);
                            LogToFile("OnOpenGui(main): TryOpen");
                            dlg.TryOpen();
                            // The handler is attached after TryOpen and disposes the dialog and
                            // clears dlg on close, which forces a rebuild on the next open
                            // message.
                            dlg.OnClosed += () =>
                            {
                                try { LogToFile("GuiDialogTradeArena closed"); } catch { }
                                dlg?.Dispose();
                                dlg = null;
                            };
                        }
                        else
                        {
                            LogToFile("OnOpenGui(main): TryOpen existing");
                            dlg.TryOpen();
                        }
                        LogToFile("OnOpenGui(main): RequestSnapshot");
                        // A snapshot is requested on every open, including when the dialog was
                        // already open, so the view always refreshes.
                        RequestSnapshot();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            LogToFile("OnOpenGui(main) exception: " + ex);
                            capi?.Logger?.Error("[tradearena] OnOpenGui(main) exception: {0}", ex);
                        }
                        catch { }
                    }
                }, "tradearena-open-gui");
            }
            catch (Exception ex)
            {
                try
                {
                    LogToFile("OnOpenGui exception: " + ex);
                    capi?.Logger?.Error("[tradearena] OnOpenGui exception: {0}", ex);
                }
                catch { }
            }
        }

        internal void RequestSnapshot()
        {
            // Sent as a bare request; the answer arrives asynchronously in OnSnapshot.
            clientChannel?.SendPacket(new TradeArenaSnapshotRequestMessage { IncludeAll = true });
        }

        internal void SendAction(EnumTradeArenaAction action, string regionName, int amount)
        {
            clientChannel?.SendPacket(new TradeArenaActionRequestMessage
            {
                Action = action,
                RegionName = regionName,
                Amount = amount,
            });
        }

        private void OnSnapshot(ICoreClientAPI capi, TradeArenaSnapshotResponseMessage msg)
        {
            // A snapshot that arrives after the dialog has closed is dropped.
            dlg?.UpdateSnapshot(msg);
        }

        private void OnActionResponse(ICoreClientAPI capi, TradeArenaActionResponseMessage msg)
        {
            if (msg == null) return;
            if (capi != null)
            {
                // Success and failure both go through TriggerIngameError, told apart only by the
                // code tradearena-ok or tradearena-fail; the server's text is shown.
                capi.TriggerIngameError(this, msg.Ok ? "tradearena-ok" : "tradearena-fail", msg.Message);
            }
            // Refreshes the snapshot after every action result, successful or not, so the dialog
            // shows the new state.
            RequestSnapshot();
        }

        private void OnSnapshotRequest(IServerPlayer player)
        {
            try
            {
                var snap = TradeArenaService.GetSnapshot();
                var resp = TradeArenaSnapshotResponseMessage.FromSnapshot(snap);
                serverChannel.SendPacket(resp, player);
            }
            catch (Exception ex)
            {
                // On failure the client still gets a snapshot response, carrying only the
                // exception text in Error.
                serverChannel.SendPacket(new TradeArenaSnapshotResponseMessage { Error = ex.Message }, player);
            }
        }

        private void OnActionRequest(IServerPlayer player, TradeArenaActionRequestMessage msg)
        {
            var resp = new TradeArenaActionResponseMessage();
            try
            {
                if (player == null)
                {
                    resp.Ok = false;
                    resp.Message = L("tradearena:err-player-missing");
                }
                else if (msg == null)
                {
                    resp.Ok = false;
                    resp.Message = L("tradearena:err-message-missing");
                }
                else
                {
                    string error = null;
                    // Bid maps to TryPlaceBid, SetTerm to TryClaimAuctionWin and Extend to
                    // TryExtendRent. Any other value yields false with error still null.
                    bool ok = msg.Action switch
                    {
                        EnumTradeArenaAction.Bid => TradeArenaService.TryPlaceBid(player, msg.RegionName, msg.Amount, out error),
                        EnumTradeArenaAction.SetTerm => TradeArenaService.TryClaimAuctionWin(player, msg.RegionName, msg.Amount, out error),
                        EnumTradeArenaAction.Extend => TradeArenaService.TryExtendRent(player, msg.RegionName, msg.Amount, out error),
                        _ => false,
                    };
                    resp.Ok = ok;
                    // A failure without error text falls back to the localized msg-failed string.
                    // For example, an unknown action reports msg-failed rather than an empty
                    // message.
                    resp.Message = ok ? L("tradearena:msg-ok") : (string.IsNullOrWhiteSpace(error) ? L("tradearena:msg-failed") : error);
                }
            }
            catch (Exception ex)
            {
                resp.Ok = false;
                // Exceptions from the service are turned into a failed response instead of leaving
                // the client waiting.
                resp.Message = ex.Message;
            }

            serverChannel.SendPacket(resp, player);
        }
    }
}
