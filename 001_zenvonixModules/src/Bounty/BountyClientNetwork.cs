/*
 * Registers the bounty network channel and its message types on the client. Each packet handler
 * runs through Enqueue, so it executes on the main thread, and handlers find open dialogs through
 * the static ActiveGui fields of the board, post and fund dialogs. Board pages either open a new
 * board dialog or refresh the one already open. Post and fund packets build a client inventory of
 * BountySlot slots and open the matching dialog. Result packets notify open dialogs or raise an
 * in-game error, and board-changed packets make an open board ask for its page again. Outgoing
 * messages go through Send, which reports a missing channel or a send failure as an in-game error
 * instead of throwing.
 */
#nullable enable
using System;
using ArcanumLib.Gui;
using ArcanumLib.Helpers;
using VsQuest.Systems.ProceduralBounty;
using Vintagestory.API.Client;
using VsQuest;
using Vintagestory.API.Common;

namespace zenvonix.Modules.Bounty;

/// <summary>
/// Client side of the bounty network: registers the packet types, marshals
/// incoming packets onto the main thread, and pokes the currently-open GUIs.
/// </summary>
public static class BountyClientNetwork
{
    /// <summary>
    /// Init, Send, OnBoardChanged and SendShopBuy all look the channel up by this name.
    /// </summary>
    private const string ChannelName = "brinevan:bounty";

    /// <summary>
    /// Send and OnBoardChanged find the channel with GetChannel by name, so this registration has
    /// to run first.
    /// </summary>
    public static void Init(ICoreClientAPI capi)
    {
        // Replicate shared quest names/descriptions.
        BountyQuestLocalization.Initialize(capi);

        // Channel + packet registrations must mirror the server side.
        capi.Network.RegisterChannel(ChannelName)
            .RegisterMessageType<BountyOpenBoardMessage>()
            .RegisterMessageType<BountyAcceptMessage>()
            .RegisterMessageType<BountyTurnInMessage>()
            .RegisterMessageType<BountyAbandonMessage>()
            .RegisterMessageType<BountyCancelPostMessage>()
            .RegisterMessageType<BountyCollectMessage>()
            .RegisterMessageType<BountyOpenPostGuiMessage>()
            .RegisterMessageType<BountySubmitPostMessage>()
            .RegisterMessageType<BountyCloseEscrowMessage>()
            .RegisterMessageType<BountyOpenFundGuiMessage>()
            .RegisterMessageType<BountyDonateMessage>()
            .RegisterMessageType<BountyFundRetagMessage>()
            .RegisterMessageType<BountyShopBuyMessage>()
            .RegisterMessageType<BountyBoardPagePacket>()
            .RegisterMessageType<BountyOpenPostGuiPacket>()
            .RegisterMessageType<BountyOpenFundGuiPacket>()
            .RegisterMessageType<BountyResultPacket>()
            .RegisterMessageType<BountyBoardChangedPacket>()
            .RegisterMessageType<BountyActiveQuestsPacket>()
            .SetMessageHandler<BountyBoardPagePacket>(p => Enqueue(capi, () => OnBoardPage(capi, p)))
            .SetMessageHandler<BountyActiveQuestsPacket>(p => Enqueue(capi, () => OnActiveQuests(capi, p)))
            .SetMessageHandler<BountyOpenPostGuiPacket>(p => Enqueue(capi, () => OnOpenPostGui(capi, p)))
            .SetMessageHandler<BountyOpenFundGuiPacket>(p => Enqueue(capi, () => OnOpenFundGui(capi, p)))
            .SetMessageHandler<BountyResultPacket>(p => Enqueue(capi, () => OnResult(capi, p)))
            .SetMessageHandler<BountyBoardChangedPacket>(p => Enqueue(capi, () => OnBoardChanged(capi, p)));
    }

    // The network delivers on its own thread; GUI mutation must run on the
    // main thread.
    private static void Enqueue(ICoreClientAPI capi, Action action)
        => capi.Event.EnqueueMainThreadTask(action, "brinevan-bounty");

    private static void OnBoardPage(ICoreClientAPI capi, BountyBoardPagePacket packet)
    {
        if (packet == null) return;
        // Contract text is registered from the packet before the board dialog is created or
        // updated from that same packet.
        BountyQuestLocalization.RegisterContracts(packet.Contracts);
        // ActiveGui chooses the path: null means no board is open, so a new one is built and
        // opened; otherwise the open board is updated in place and not reopened.
        BountyBoardGui? gui = BountyBoardGui.ActiveGui;
        if (gui == null)
        {
            gui = new BountyBoardGui(capi, packet);
            gui.TryOpen();
        }
        else
        {
            gui.UpdatePage(packet);
        }
    }

    private static void OnActiveQuests(ICoreClientAPI capi, BountyActiveQuestsPacket packet)
    {
        if (packet == null) return;
        // This packet only feeds contract text to localization and touches no dialog.
        BountyQuestLocalization.RegisterContracts(packet.Contracts);
    }

    private static void OnOpenPostGui(ICoreClientAPI capi, BountyOpenPostGuiPacket packet)
    {
        if (packet == null) return;
        try
        {
            // A count of zero or less still yields one slot, e.g. RewardSlotCount 0 → 1.
            int slots = Math.Max(1, packet.RewardSlotCount);
            // The client inventory takes the id sent by the server, and every slot is a
            // BountySlot.
            InventoryGeneric inv = new InventoryGeneric(
                slots, packet.InventoryId, capi,
                (id, inventory) => new BountySlot(inventory));

            // Close any previous post GUI before opening a fresh one.
            try { BountyPostGui.ActiveGui?.TryClose(); } catch {}
            // The reference is cleared even if the close above threw, so no stale dialog remains
            // referenced.
            BountyPostGui.ActiveGui = null;
            BountyPostGui gui = new BountyPostGui(capi, inv, packet);
            gui.TryOpen();
        }
        catch (Exception e)
        {
            // A failure while building the inventory or dialog is logged and shown in chat; it is
            // not thrown out of the main-thread task.
            capi.Logger.Error("[BountyClientNetwork] Failed to open BountyPostGui: {0}", e);
            capi.ShowChatMessage("[Bounty] Failed to open post GUI — see client log for details.");
        }
    }

    private static void OnOpenFundGui(ICoreClientAPI capi, BountyOpenFundGuiPacket packet)
    {
        if (packet == null) return;
        // SlotCount is used as sent, and the rarity ids go to the dialog for its dropdown.
        InventoryGeneric inv = new InventoryGeneric(
            packet.SlotCount, packet.InventoryId, capi,
            (id, inventory) => new BountySlot(inventory));
        BountyFundGui gui = new BountyFundGui(capi, inv, packet.RarityIds);
        gui.TryOpen();
    }

    private static void OnResult(ICoreClientAPI capi, BountyResultPacket packet)
    {
        if (packet == null) return;
        try
        {
            // On success, whichever post and fund dialogs are open are notified; the fund dialog
            // closes itself in response.
            if (packet.Success)
            {
                BountyPostGui.ActiveGui?.OnPostSucceeded();
                BountyFundGui.ActiveGui?.OnDonateSucceeded();
                if (!string.IsNullOrWhiteSpace(packet.InfoKey))
                    capi.ShowChatMessage(LocalizationUtils.GetSafe(packet.InfoKey));
            }
            else if (!string.IsNullOrWhiteSpace(packet.ErrorKey))
            {
                string msg = LocalizationUtils.GetSafe(packet.ErrorKey);
                // The error goes to the open post dialog, else to the open board, else to the
                // player.
                object? errOwner = (object?)BountyPostGui.ActiveGui
                    ?? (object?)BountyBoardGui.ActiveGui
                    ?? capi.World.Player;
                capi.TriggerIngameError(errOwner, "bounty-error", msg);
            }
        }
        catch (Exception e)
        {
            capi.Logger.Error("[BountyClientNetwork] OnResult failed: {0}", e);
            // The chat fallback is guarded as well, so nothing escapes the handler.
            try { capi.ShowChatMessage("[Bounty] result error — see client log"); } catch {}
        }
    }

    private static void OnBoardChanged(ICoreClientAPI capi, BountyBoardChangedPacket packet)
    {
        // Change notices are ignored while no board is open.
        if (BountyBoardGui.ActiveGui == null) return;
        try
        {
            IClientNetworkChannel? channel = capi.Network.GetChannel(ChannelName);
            if (channel == null) return;
            // The refresh is a new open-board request whose reply comes back as a page packet that
            // OnBoardPage applies to the open board; a missing packet or key falls back to
            // "global".
            channel.SendPacket(new BountyOpenBoardMessage { BoardKey = packet?.BoardKey ?? "global" });
        }
        catch (Exception e)
        {
            capi.Logger.Error("[BountyClientNetwork] OnBoardChanged failed: {0}", e);
        }
    }

    /// <summary>Send a message to the server. No-op if the channel is closed.</summary>
    public static void Send<T>(ICoreClientAPI capi, T message)
    {
        // A missing channel and an exception both show the same localized error; the method
        // returns nothing, so callers cannot tell that a send failed.
        try
        {
            IClientNetworkChannel? channel = capi.Network.GetChannel(ChannelName);
            if (channel == null)
            {
                capi.Logger.Error("[BountyClientNetwork] Send: channel {0} is null", ChannelName);
                capi.TriggerIngameError(capi.World.Player, "bounty-error",
                    LocalizationUtils.GetSafe("brinevan:bounty-error-failed"));
                return;
            }
            channel.SendPacket(message);
        }
        catch (Exception e)
        {
            capi.Logger.Error("[BountyClientNetwork] Send failed: {0}", e);
            try { capi.TriggerIngameError(capi.World.Player, "bounty-error",
                LocalizationUtils.GetSafe("brinevan:bounty-error-failed")); }
            catch {}
        }
    }

    public static void SendShopBuy(ICoreClientAPI capi, string itemId)
    {
        // Unlike Send, this path has no try/catch and no in-game error reporting.
        IClientNetworkChannel ch = capi.Network.GetChannel(ChannelName);
        ch.SendPacket(new BountyShopBuyMessage { ItemId = itemId });
    }
}
