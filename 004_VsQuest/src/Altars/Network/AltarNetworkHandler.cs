/*
 * Carries altar panel traffic over one network channel that both sides register. The client sends
 * toggle and fuel requests carrying a block position. The server checks that the player is within
 * 12 blocks of that block's centre and lets the altar block entity act. On success it replies to
 * that player alone with a fresh snapshot. The client opens a panel on the first snapshot and
 * refreshes the open one on later snapshots. The handlers read the APIs and the current panel from
 * static fields set in the Start methods.
 */
using System;
using ArcanumLib.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Altars.Network;

public sealed class AltarNetworkHandler : ModSystem
{
    private const string ChannelName = "brinevan:altars";

    private static ICoreServerAPI? _sapi;
    private static ICoreClientAPI? _capi;
    private static MelneVio.Gui.Dialogs.TemporalAltarGui? _activeGui;

    public override bool ShouldLoad(EnumAppSide forSide) => true;

    public override void StartServerSide(ICoreServerAPI api)
    {
        _sapi = api;
        // The server handles only the two request types; the snapshot type is registered so the
        // server can send it.
        api.Network.RegisterChannel(ChannelName)
           .RegisterMessageType<AltarGuiSnapshot>()
           .RegisterMessageType<AltarToggleRequest>()
           .SetMessageHandler<AltarToggleRequest>(OnToggleRequest)
           .RegisterMessageType<AltarFuelRequest>()
           .SetMessageHandler<AltarFuelRequest>(OnFuelRequest);
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        _capi = api;
        // A panel of an earlier game (the statics outlive a world) is not this client's.
        _activeGui = null;
    // The client registers the same three message types in the same order as the server, but
    // handles only snapshots.
    api.Network.RegisterChannel(ChannelName)
        .RegisterMessageType<AltarGuiSnapshot>()
        .SetMessageHandler<AltarGuiSnapshot>(OnGuiSnapshot)
        .RegisterMessageType<AltarToggleRequest>()
        .RegisterMessageType<AltarFuelRequest>();
    }

    // ── Server handlers ───────────────────────────────────────────────────

    private void OnToggleRequest(IServerPlayer fromPlayer, AltarToggleRequest request)
    {
        if (fromPlayer?.Entity == null) return;
        if (_sapi == null) return;

        // The distance check runs before the block lookup, so a far-away request never touches the
        // block entity.
        if (!CanInteractAt(fromPlayer, request.BlockPos))
        {
            NotifyTooFar(fromPlayer);
            return;
        }

        var be = _sapi.World.BlockAccessor.GetBlockEntity(request.BlockPos) as IAltarBlockEntity;
        if (be == null) return;

        // On refusal the message is still relayed, but no snapshot is sent, so the client panel
        // keeps showing its last state.
        if (!be.Toggle(request.Activate, fromPlayer, out var message))
        {
            if (!string.IsNullOrEmpty(message))
                _sapi.SendMessage(fromPlayer, GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
            return;
        }

        // The snapshot goes out before the chat message, so the panel is refreshed whenever the
        // altar accepted the change.
        SendSnapshot(fromPlayer, be.BuildSnapshot());
        if (!string.IsNullOrEmpty(message))
            _sapi.SendMessage(fromPlayer, GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
    }

    private void OnFuelRequest(IServerPlayer fromPlayer, AltarFuelRequest request)
    {
        if (fromPlayer?.Entity == null) return;
        if (_sapi == null) return;

        if (!CanInteractAt(fromPlayer, request.BlockPos))
        {
            NotifyTooFar(fromPlayer);
            return;
        }

        var be = _sapi.World.BlockAccessor.GetBlockEntity(request.BlockPos) as IAltarBlockEntity;
        if (be == null) return;

        if (!be.TryAddFuelItem(fromPlayer, request.Amount, out var message))
        {
            if (!string.IsNullOrEmpty(message))
                _sapi.SendMessage(fromPlayer, GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
            return;
        }

        SendSnapshot(fromPlayer, be.BuildSnapshot());
        if (!string.IsNullOrEmpty(message))
            _sapi.SendMessage(fromPlayer, GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
    }

    private static bool CanInteractAt(IServerPlayer player, BlockPos pos)
    {
        if (player?.Entity == null) return false;
        // Squared distances are compared against 144 to avoid a square root. For example, a player
        // offset (6, 6, 6) from the block centre gives 108 and is allowed, while (7, 7, 7) gives
        // 147 and is refused.
        return player.Entity.Pos.SquareDistanceTo(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5) <= 12 * 12;
    }

    private static void NotifyTooFar(IServerPlayer player)
    {
        var lang = player?.LanguageCode ?? "en";
        var message = LocalizationUtils.GetL(lang, "brinevan:altar-too-far");
        // A lookup that returns empty or the key itself counts as having no text, so nothing is
        // sent.
        if (string.IsNullOrEmpty(message) || message == "brinevan:altar-too-far") return;
        _sapi?.SendMessage(player, GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
    }


    // ── Client handlers ───────────────────────────────────────────────────

    private static void OnGuiSnapshot(AltarGuiSnapshot snapshot)
    {
        if (_capi == null) return;
        // A snapshot that arrives while the panel is closing is dropped rather than reopening a
        // panel.
        if (_activeGui != null && _activeGui.IsClosing) return;

        // Either there is no panel, or one exists but is not open. Any stale panel is disposed,
        // and a failure there is only logged.
        if (_activeGui == null || !_activeGui.IsOpened())
        {
            if (_activeGui != null)
            {
                try
                {
                    _activeGui.Dispose();
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[AltarNetworkHandler] non-critical GUI operation failed: {0}", ex);
                }
                _activeGui = null;
            }

            var gui = new MelneVio.Gui.Dialogs.TemporalAltarGui(snapshot.BlockPos, _capi);
            _activeGui = gui;
            _activeGui.Update(snapshot);
            _activeGui.TryOpen();
            // The closure compares against the captured panel, so a late close from an older panel
            // cannot clear a newer one.
            _activeGui.OnClosed += () =>
            {
                if (_activeGui == gui) _activeGui = null;
            };
        }
        else
        {
            _activeGui.Update(snapshot);
        }
    }

    // ── Send helpers ──────────────────────────────────────────────────────

    public static void SendToggle(ICoreClientAPI capi, BlockPos pos, bool activate)
    {
        // If the channel is not registered, the null-conditional call sends nothing and reports
        // nothing.
        capi.Network.GetChannel(ChannelName)?.SendPacket(new AltarToggleRequest
        {
            BlockPos = pos,
            Activate = activate
        });
    }

    public static void SendFuelRequest(ICoreClientAPI capi, BlockPos pos, int amount)
    {
        capi.Network.GetChannel(ChannelName)?.SendPacket(new AltarFuelRequest
        {
            BlockPos = pos,
            Amount = amount
        });
    }

    public static void SendSnapshot(IServerPlayer player, AltarGuiSnapshot snapshot)
    {
        // The API comes from the player's entity rather than the static field, and the method
        // returns quietly when the player or entity is missing.
        var sapi = player?.Entity?.Api as ICoreServerAPI;
        if (sapi == null) return;
        sapi.Network.GetChannel(ChannelName)?.SendPacket(snapshot, player);
    }
}
