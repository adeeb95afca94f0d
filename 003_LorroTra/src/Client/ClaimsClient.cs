/*
 * Connects the client side of land claims to the game: it registers packet handlers on the
 * channel, hooks the block-access test, registers two hotkeys and listens to raw key presses.
 * Incoming packets open or feed the claims dialog, pass map policy to the map layer, and replace
 * the claim-flags snapshot that the access handler reads through FlagsAt. The dialog talks back to
 * the server through Send and borrows the shared Terrain source. Dispose undoes the subscriptions
 * and hotkeys and releases the dialog and terrain source.
 */
using System;
using System.Runtime.CompilerServices;
using LorroTra.Shared;
using ArcanumLib.Common;
using ArcanumLib.Gui.Map;
using ArcanumLib.Network;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LorroTra.Client;

public sealed class ClaimsClient : IDisposable
{
    public const string HotkeyCode = "lorrotra";
    public const string BordersHotkeyCode = "lorrotra-mapborders";
    private readonly ICoreClientAPI capi;
    private readonly TypedNetworkChannel channel;
    private ChunkTerrainSource terrain;
    private GuiDialogClaims dialog;
    private readonly TestBlockAccessClaimDelegate accessHandler;
    /// <summary>
    /// Starts as a default packet; each ClaimFlagsPacket replaces it whole, and FlagsAt reads
    /// whichever snapshot is current.
    /// </summary>
    private ClaimFlagsPacket flags = new();

    public ClaimsClient(ICoreClientAPI capi, TypedNetworkChannel channel)
    {
        this.capi = capi;
        this.channel = channel;
        // A policy packet goes straight to the map layer when one is registered; otherwise it
        // waits in the static PendingPolicy, which the layer reads until its own Policy is set.
        ClaimsNet.RegisterTypes(channel)
            .On<OpenClaimsGuiPacket>(_ => Open())
            .On<ClaimViewPacket>(p => dialog?.OnView(p))
            .On<ClaimActionResult>(OnResult)
            .On<MapPolicyPacket>(p => { var l = ClaimsMapLayer.Find(capi); if (l != null) l.Policy = p; else ClaimsMapLayer.PendingPolicy = p; })
            .On<ClaimFlagsPacket>(p => flags = p);

        // Kept in a field so Dispose can unsubscribe the very same delegate instance.
        accessHandler = ClaimAccessRules.Handler(capi.World, FlagsAt);
        capi.Event.OnTestBlockAccessClaim += accessHandler;

        ArcanumHotkeyService.For(capi).Register(
            HotkeyCode, "L", Lang.Get("lorrotra:hotkey"), Toggle, HotkeyType.CharacterControls);
        ArcanumHotkeyService.For(capi).Register(
            BordersHotkeyCode, "shift+[", Lang.Get("lorrotra:hotkey-mapborders"), ToggleBorders, HotkeyType.CharacterControls);
        capi.Event.KeyDown += OnRawKeyDown;
    }

    // Esc closes an open dropdown popup first, then the dialog itself.
    private void OnRawKeyDown(KeyEvent e)
    {
        // Esc is checked only while our dialog is open; otherwise it passes through untouched.
        if (e.KeyCode != (int)GlKeys.Escape || dialog?.IsOpened() != true) return;
        e.Handled = true; // always while our dialog is open: vanilla opens the escape menu
        if (ArcanumLib.Gui.Controls.GuiDialogArcanumDropdown.CloseCurrent()) return;
        dialog.TryClose();
    }

    /// <summary>
    /// ORs together the flags of every claim in the snapshot whose areas contain pos, so
    /// overlapping claims combine their grants; outside all claims the result is None.
    /// </summary>
    private EveryoneFlags FlagsAt(BlockPos pos)
    {
        var f = EveryoneFlags.None;
        foreach (var c in flags.Claims) if (ClaimAccessRules.Inside(c.Areas, pos)) f |= c.Flags;
        return f;
    }

    /// <summary>
    /// Built on first use and disposed in Dispose.
    /// </summary>
    public ChunkTerrainSource Terrain => terrain ??= new ChunkTerrainSource(capi);

    public void Send(ClaimViewRequest r) => channel.Send(r);
    public void Send(ClaimAction a) => channel.Send(a);

    private void Toggle()
    {
        // While the dialog has text focus the hotkey is ignored, so typing its letter into a field
        // does not close the window.
        if (dialog?.IsOpened() == true) { if (!dialog.IsTyping) dialog.TryClose(); }
        else Open();
    }

    private void ToggleBorders()
    {
        if (dialog?.IsTyping == true) return;
        // SetVisible saves the new state to settings and returns it, which picks the on/off
        // message below.
        bool on = ClaimsMapLayer.SetVisible(capi, !ClaimsMapLayer.IsVisible(capi));
        capi.TriggerIngameError(this, BordersHotkeyCode, Lang.Get(on ? "lorrotra:mapborders-on" : "lorrotra:mapborders-off"));
        dialog?.OnBordersToggled();
    }

    private void Open()
    {
        if (dialog?.IsOpened() == true) return;
        // Each open builds a fresh dialog; the earlier one is only replaced after it has closed.
        dialog = new GuiDialogClaims(capi, this);
        dialog.TryOpen();
    }

    private void OnResult(ClaimActionResult r)
    {
        // With no open dialog, a non-empty LangKey becomes a chat message under the "lorrotra:"
        // prefix with Args as format values; an empty key is dropped.
        if (dialog?.IsOpened() == true) dialog.OnResult(r);
        else if (r.LangKey.Length > 0) capi.ShowChatMessage(Lang.Get("lorrotra:" + r.LangKey, [.. r.Args]));
    }

    public void Dispose()
    {
        capi.Event.KeyDown -= OnRawKeyDown;
        capi.Event.OnTestBlockAccessClaim -= accessHandler;
        dialog?.TryClose();
        dialog = null;
        terrain?.Dispose();
        terrain = null;
        ArcanumLib.Common.ArcanumHotkeyService.Get(capi)?.Unregister(HotkeyCode);
        ArcanumLib.Common.ArcanumHotkeyService.Get(capi)?.Unregister(BordersHotkeyCode);
    }
}
