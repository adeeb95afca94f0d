/*
 * Makes radio receiver items mounted in gondola cabin module slots, and radio modules in large
 * cabins, behave as RP Voice receivers, using reflection and Harmony patches. On the server, a
 * postfix on the presence registry's GetReceivers appends a presence for each enabled radio in a
 * tracked cabin, placed at a point derived from the cabin's position and yaw. On the client, a
 * prefix on the volume lookup returns the stored volume of the radio at that point. Tuning reuses
 * RP Voice's own receiver dialog, bound to an unplaced receiver block entity proxy. Its Request*
 * calls are intercepted and sent over a network channel, and the server checks token, distance,
 * claims and value ranges before writing the settings into the item's tree attribute. Cabins count
 * only after Track, and Untrack and Dispose remove listeners and close the dialog; patches are
 * removed once neither side's instance remains.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

// Translates native Gondola radios into RP Voice's authoritative receiver/playback pipeline.
// The device remains an ordinary GondolaCabinModules slot; the only externally visible change is
// that RP Voice starts a tuned sound source at the radio's stable diagetic location.
public sealed class GondolaRadioCompatibility : ModSystem
{
    const string Channel = "gondolacablecar:radio";
    internal const string StateKey = "gccRadio";
    /// <summary>
    /// One instance per side, set in Start, so static Harmony callbacks and the static Track/Open
    /// entry points can reach the right side's state.
    /// </summary>
    static GondolaRadioCompatibility? server, client;
    ICoreAPI? api;
    IClientNetworkChannel? channel;
    /// <summary>
    /// Tracked cabins by entity id; equipped holds the subset that currently has at least one radio
    /// in an even slot, and is the only set the receiver and volume hooks walk.
    /// </summary>
    readonly Dictionary<long, EntityGondolaCabin> cabins = new();
    /// <summary>
    /// The exact delegate subscribed to SlotModified is kept so Untrack can unsubscribe the same
    /// instance.
    /// </summary>
    readonly Dictionary<long, Action<int>> inventoryListeners = new();
    readonly HashSet<long> equipped = new();
    Harmony? harmony;
    static Type? receiverType, presenceType, dialogType;
    static MethodInfo? resolveStation;
    /// <summary>
    /// Reflected fields of RP Voice's receiver block entity and its presence record, filled by
    /// Install and keyed by field name.
    /// </summary>
    static readonly Dictionary<string, FieldInfo> fields = new(), presenceFields = new();
    static bool ready;
    /// <summary>
    /// Receiver block entity created by reflection and never placed in the world; it only feeds the
    /// dialog and is recognised in BeforeRequest by reference.
    /// </summary>
    object? proxy;
    GuiDialog? dialog;
    EntityGondolaCabin? dialogCabin;
    int dialogSlot;
    /// <summary>
    /// dialogToken is the per-radio token read when the dialog opened, and lastState is the last
    /// JSON snapshot of the settings pushed into the proxy.
    /// </summary>
    string dialogToken = "", lastState = "";
    /// <summary>
    /// guiTick is the 100 ms dialog tick listener id (0 when none), and nextStationRefresh is the
    /// world time in milliseconds when the next Refresh packet may be sent.
    /// </summary>
    long guiTick, nextStationRefresh;
    readonly Dictionary<long, EntityLargeGondolaCabin> largeCabins = new();
    EntityLargeGondolaCabin? dialogLarge;
    Guid dialogModule;

    public override double ExecuteOrder() => 1.1;

    public override void Start(ICoreAPI api)
    {
        this.api = api;
        // Without RP Voice nothing is registered, so Available stays false and Track ignores
        // cabins.
        if (!api.ModLoader.IsModEnabled("rpvoicechat")) return;
        if (api.Side == EnumAppSide.Server) server = this; else client = this;
        harmony = new Harmony("gondolacablecar.radio");
        try { Install(harmony); }
        catch (Exception e) { harmony.UnpatchAll("gondolacablecar.radio"); ready = false;
            api.Logger.Error("[GondolaCableCar] RP Voice receiver API unavailable: {0}", e.Message); }
    }

    internal static void Install(Harmony h)
    {
        receiverType = AccessTools.TypeByName("RPVoiceChat.GameContent.BlockEntity.BlockEntityRadioReceiver")
            ?? throw new MissingMemberException("Radio receiver type");
        presenceType = AccessTools.TypeByName("RPVoiceChat.Systems.RadioRfReceiverPresence")
            ?? throw new MissingMemberException("RF receiver presence");
        dialogType = AccessTools.TypeByName("RPVoiceChat.Gui.RadioReceiverDialog")
            ?? throw new MissingMemberException("Radio GUI");
        foreach (var n in new[] { "tunedFrequency", "isEnabled", "playbackRangeBlocks", "playbackVolumePercent", "heardStationName" })
            fields[n] = AccessTools.Field(receiverType, n) ?? throw new MissingFieldException(n);
        foreach (var n in new[] { "Pos", "Dimension", "TunedFrequency", "PlaybackRangeBlocks", "IsEnabled" })
            presenceFields[n] = presenceType.GetField(n) ?? throw new MissingFieldException(n);
        var getter = AccessTools.Method(AccessTools.TypeByName("RPVoiceChat.Systems.RadioRfPresenceRegistry"), "GetReceivers")
            ?? throw new MissingMethodException("GetReceivers");
        // Client and server in one process share the same Harmony id, so the second side only
        // re-resolves types and fields and does not patch twice.
        if (!Harmony.HasAnyPatches(h.Id))
        {
            // The postfix is generic over the item type of GetReceivers, so it is closed over the
            // reflected presence type at runtime.
            h.Patch(getter, postfix: new HarmonyMethod(typeof(GondolaRadioCompatibility).GetMethod(nameof(AppendReceivers), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(presenceType)));
            foreach (var request in new[] { "RequestSetFrequency", "RequestSetEnabled", "RequestSetPlaybackRange", "RequestSetPlaybackVolume" })
                h.Patch(AccessTools.Method(receiverType, request) ?? throw new MissingMethodException(request), prefix: new HarmonyMethod(typeof(GondolaRadioCompatibility), nameof(BeforeRequest)));
            h.Patch(AccessTools.Method(receiverType, "GetPlaybackVolumeGainAtSource"), prefix: new HarmonyMethod(typeof(GondolaRadioCompatibility), nameof(BeforeVolume)));
        }
        // May be null; station names then stay empty instead of failing.
        resolveStation = AccessTools.Method(AccessTools.TypeByName("RPVoiceChat.Systems.RadioStationNameResolver"), "Resolve");
        ready = true;
    }

    public override void StartClientSide(ICoreClientAPI api)
        => channel = api.Network.RegisterChannel(Channel).RegisterMessageType<GondolaRadioSettingsMessage>();

    public override void StartServerSide(ICoreServerAPI api)
        => api.Network.RegisterChannel(Channel).RegisterMessageType<GondolaRadioSettingsMessage>()
            .SetMessageHandler<GondolaRadioSettingsMessage>(ApplySettings);

    internal static bool IsRadio(ItemStack? stack)
        => stack?.Collectible?.Code?.Domain == "rpvoicechat" && stack.Collectible.Code.Path.StartsWith("radioreceiver-", StringComparison.Ordinal);

    internal static bool Available => ready;

    /// <summary>
    /// Frequency is at most 32 characters with no control characters, range is 0 to 15, volume is 0
    /// to 100, and Refresh must carry an empty value; unknown operations are rejected.
    /// </summary>
    internal static bool ValidSetting(string op, string value)
        => op switch
        {
            "RequestSetFrequency" => value.Length <= 32 && !value.Any(char.IsControl),
            "RequestSetEnabled" => bool.TryParse(value, out _),
            "RequestSetPlaybackRange" => int.TryParse(value, out var range) && range >= 0 && range <= 15,
            "RequestSetPlaybackVolume" => int.TryParse(value, out var volume) && volume >= 0 && volume <= 100,
            "Refresh" => value.Length == 0,
            _ => false
        };

    internal static void Track(EntityGondolaCabin cabin)
    {
        var system = cabin.Api.Side == EnumAppSide.Server ? server : client;
        var inventory = GondolaCabinModules.Inventory(cabin);
        // A cabin already tracked is skipped, so SlotModified never gets a second listener for the
        // same id.
        if (!ready || system is null || inventory is null || system.cabins.ContainsKey(cabin.EntityId)) return;
        system.cabins[cabin.EntityId] = cabin;
        Action<int> listener = _ => system.InventoryChanged(cabin);
        system.inventoryListeners[cabin.EntityId] = listener;
        inventory.SlotModified += listener;
        // Run once now so radios already mounted are seeded and counted before any slot change.
        system.InventoryChanged(cabin);
    }

    void InventoryChanged(EntityGondolaCabin cabin)
    {
        var inventory = GondolaCabinModules.Inventory(cabin);
        var any = false;
        // Only the even slots 0, 2, 4, 6 and 8 hold modules; slot / 2 gives the module index used
        // by Position.
        for (var i = 0; i < 10; i += 2) if (IsRadio(inventory[i].Itemstack))
        {
            any = true;
            // Only the server seeds state, with a fresh random token and defaults of frequency
            // 100.0, range 8 and volume 100; the client learns the token when the stack syncs.
            // Enabled is left unset, so a new radio is off.
            if (api?.Side == EnumAppSide.Server && inventory[i].Itemstack!.Attributes.GetTreeAttribute(StateKey) is null)
            {
                var state = new TreeAttribute(); state.SetString("token", Guid.NewGuid().ToString("N")); state.SetString("frequency", "100.0"); state.SetInt("range", 8); state.SetInt("volume", 100);
                inventory[i].Itemstack!.Attributes[StateKey] = state; inventory[i].MarkDirty();
            }
        }
        if (any) equipped.Add(cabin.EntityId); else equipped.Remove(cabin.EntityId);
    }

    internal static void Untrack(EntityGondolaCabin cabin)
    {
        var system = cabin.Api.Side == EnumAppSide.Server ? server : client;
        if (system is null) return;
        if (system.inventoryListeners.Remove(cabin.EntityId, out var listener) && GondolaCabinModules.Inventory(cabin) is { } inventory)
            inventory.SlotModified -= listener;
        system.equipped.Remove(cabin.EntityId); system.cabins.Remove(cabin.EntityId);
        // Reference comparison, so a dialog for this exact cabin closes when it leaves tracking.
        if (system.dialogCabin == cabin) system.CloseDialog();
    }

    static Vec3d Position(EntityGondolaCabin c, int slot)
    {
        var module = slot / 2;
        // Module 0 or 2 gives pixel -6, module 1 or 4 gives 22, and module 3 gives 8; modules 0
        // and 1 sit on the right value -13 and the rest on 29.
        var pixel = module is 0 or 2 ? -6 : module is 1 or 4 ? 22 : 8;
        var right = module < 2 ? -13 : 29;
        // Offsets are in blocks from the cabin centre: slot 2 is module 1, so side = (-13 - 8) /
        // 16 = -1.3125 and forward = (8 - 22) / 16 = -0.875. At yaw 0 this gives X - 1.3125 and Z
        // - 0.875, raised 0.45.
        var side = (right - 8.0) / 16; var forward = (8.0 - pixel) / 16; var yaw = c.Pos.Yaw;
        return new(c.Pos.X + side * Math.Cos(yaw) + forward * Math.Sin(yaw),
            c.Pos.Y + 0.45,
            c.Pos.Z - side * Math.Sin(yaw) + forward * Math.Cos(yaw));
    }

    static BlockPos BlockPosition(EntityGondolaCabin c, int slot)
    {
        var p = Position(c, slot);
        // Flooring gives the block used as the receiver position; BeforeVolume later matches
        // against that block's centre.
        return new((int)Math.Floor(p.X), (int)Math.Floor(p.Y), (int)Math.Floor(p.Z), c.Pos.Dimension);
    }

    static IEnumerable<T> AppendReceivers<T>(IEnumerable<T> __result)
    {
        // Results from RP Voice pass through unchanged before any gondola receivers are appended.
        foreach (var receiver in __result) yield return receiver;
        // The iterator is lazy, so these checks run when the caller enumerates, not when the
        // patched method returns.
        if (!ready || server is null) yield break;
        foreach (var id in server.equipped)
        {
            if (!server.cabins.TryGetValue(id, out var cabin)) continue;
            var inv = GondolaCabinModules.Inventory(cabin);
            for (var i = 0; i < 10; i += 2)
            {
                if (inv is null || !IsRadio(inv[i].Itemstack)) continue;
                // Radios without state or not enabled produce no presence and so receive nothing.
                if (inv[i].Itemstack!.Attributes.GetTreeAttribute(StateKey) is not { } s || !s.GetBool("enabled")) continue;
                var receiver = Activator.CreateInstance(typeof(T))!;
                presenceFields["Pos"].SetValue(receiver, BlockPosition(cabin, i));
                presenceFields["Dimension"].SetValue(receiver, cabin.Pos.Dimension);
                // The same defaults as seeding are used when a key is missing.
                presenceFields["TunedFrequency"].SetValue(receiver, s.GetString("frequency", "100.0"));
                presenceFields["PlaybackRangeBlocks"].SetValue(receiver, s.GetInt("range", 8));
                presenceFields["IsEnabled"].SetValue(receiver, true);
                yield return (T)receiver;
            }
        }
        foreach (var receiver in server.LargeReceivers<T>()) yield return receiver;
    }

    internal static void Open(EntityGondolaCabin cabin, int slot)
    {
        // Any earlier dialog is closed before the fields are reused for the new radio.
        if (cabin.Api.Side != EnumAppSide.Client || !ready || client is null) return;
        client.CloseDialog();
        var stack = GondolaCabinModules.Inventory(cabin)?[slot].Itemstack;
        if (!IsRadio(stack)) return;
        client.dialogCabin = cabin; client.dialogSlot = slot;
        client.dialogToken = stack!.Attributes.GetTreeAttribute(StateKey)?.GetString("token", "") ?? "";
        // An empty token means the seeded state has not arrived yet, and no dialog opens.
        if (client.dialogToken.Length == 0) return;
        client.proxy = Activator.CreateInstance(receiverType!)!;
        ((BlockEntity)client.proxy).Pos = BlockPosition(cabin, slot);
        client.RefreshProxy();
        // The proxy takes the place of a real block entity in the dialog's constructor, so the
        // dialog's controls act on it.
        client.dialog = (GuiDialog)Activator.CreateInstance(dialogType!, cabin.Api, client.proxy)!;
        client.dialog.TryOpen(); client.nextStationRefresh = 0;
        // The tick keeps the dialog in step with the slot every 100 ms and closes it when the
        // radio goes away.
        client.guiTick = cabin.Api.Event.RegisterGameTickListener(_ => client?.RefreshDialog(), 100);
    }

    void RefreshProxy()
    {
        // Large cabin settings come from the module id, while small cabins read the attribute tree
        // of the selected slot's stack.
        var stack = dialogLarge is null ? GondolaCabinModules.Inventory(dialogCabin!)?[dialogSlot].Itemstack : null;
        var state = dialogLarge?.RadioSettings(dialogModule) ?? stack?.Attributes.GetTreeAttribute(StateKey);
        if (proxy is null || state is null) return;
        fields["tunedFrequency"].SetValue(proxy, state.GetString("frequency", "100.0"));
        fields["isEnabled"].SetValue(proxy, state.GetBool("enabled"));
        fields["playbackRangeBlocks"].SetValue(proxy, state.GetInt("range", 8));
        fields["playbackVolumePercent"].SetValue(proxy, state.GetInt("volume", 100));
        fields["heardStationName"].SetValue(proxy, state.GetString("station", ""));
    }

    void RefreshDialog()
    {
        if (dialogLarge is not null) { RefreshLargeDialog(); return; }
        var stack = dialogCabin is null ? null : GondolaCabinModules.Inventory(dialogCabin)?[dialogSlot].Itemstack;
        var state = stack?.Attributes.GetTreeAttribute(StateKey);
        // A token change means the slot now holds a different radio, so the dialog closes rather
        // than edit it.
        if (dialog?.IsOpened() != true || !IsRadio(stack) || state?.GetString("token", null) != dialogToken)
        { CloseDialog(); return; }
        ((BlockEntity)proxy!).Pos.Set(BlockPosition(dialogCabin!, dialogSlot));
        if (api!.World.ElapsedMilliseconds >= nextStationRefresh)
        {
            // At most one Refresh per second asks the server to re-resolve the station name for
            // the current frequency.
            nextStationRefresh = api.World.ElapsedMilliseconds + 1000;
            channel?.SendPacket(new GondolaRadioSettingsMessage { EntityId = dialogCabin!.EntityId, Slot = dialogSlot, Operation = "Refresh", Token = dialogToken });
        }
        var version = state!.ToJsonToken();
        // The serialized state acts as a version: the dialog reloads only when some value in the
        // tree has changed.
        if (version == lastState) return;
        lastState = version; RefreshProxy();
        AccessTools.Method(dialogType!, "RefreshData").Invoke(dialog, null);
    }

    static bool BeforeRequest(object __instance, object[] __args, MethodBase __originalMethod)
    {
        // Calls on real receivers run normally; only the proxy's requests are redirected.
        if (client?.proxy != __instance) return true;
        if (client.dialogLarge is not null)
        {
            // Invariant culture keeps a frequency such as 100.5 written with a dot whatever the
            // client locale.
            client.SendLargeSetting(__originalMethod.Name, Convert.ToString(__args[0], CultureInfo.InvariantCulture) ?? "");
            return false;
        }
        if (client.dialogCabin is null) return true;
        client.channel?.SendPacket(new GondolaRadioSettingsMessage
        {
            EntityId = client.dialogCabin.EntityId, Slot = client.dialogSlot,
            Operation = __originalMethod.Name,
            Value = Convert.ToString(__args[0], CultureInfo.InvariantCulture) ?? "", Token = client.dialogToken
        });
        // Returning false skips RP Voice's own request, so the change happens only once the server
        // applies and syncs it back.
        return false;
    }

    void ApplySettings(IServerPlayer player, GondolaRadioSettingsMessage msg)
    {
        // A cabin or module identity marks a large cabin message, which has its own checks.
        if (!string.IsNullOrEmpty(msg.Cabin) || !string.IsNullOrEmpty(msg.Module))
        { ApplyLargeSettings(player, msg); return; }
        if (!ready || msg.Value is null || string.IsNullOrEmpty(msg.Token)
            || !ValidSetting(msg.Operation, msg.Value) || msg.Slot < 0 || msg.Slot >= 10 || msg.Slot % 2 != 0
            || !cabins.TryGetValue(msg.EntityId, out var cabin)
            || player.Entity.Pos.Dimension != cabin.Pos.Dimension || player.Entity.Pos.XYZ.SquareDistanceTo(cabin.Pos.XYZ) > 64) return;
        if (VirtualTransportInteractionLocks.IsLocked(cabin)) return;
        // The dialog opens from a block interaction, so the authoritative setting must be held to the
        // identical block protection. Without this a spectator or guest could change a sound's frequency
        // or range outside a guarded cabin by spoofing the otherwise range-only dialog packet.
        if (!api!.World.Claims.TryAccess(player, cabin.Pos.AsBlockPos, EnumBlockAccessFlags.Use)) return;
        var inventory = GondolaCabinModules.Inventory(cabin);
        var stack = inventory[msg.Slot].Itemstack;
        var state = stack?.Attributes.GetTreeAttribute(StateKey);
        // The token ties the message to the radio that was opened, so a packet for a swapped-out
        // radio is ignored.
        if (!IsRadio(stack) || state is null || state.GetString("token", null) != msg.Token) return;
        switch (msg.Operation)
        {
            case "RequestSetFrequency": state.SetString("frequency", msg.Value.Trim()); break;
            // Parse cannot fail here because ValidSetting already accepted the value.
            case "RequestSetEnabled": state.SetBool("enabled", bool.Parse(msg.Value)); break;
            case "RequestSetPlaybackRange": state.SetInt("range", int.Parse(msg.Value)); break;
            case "RequestSetPlaybackVolume": state.SetInt("volume", int.Parse(msg.Value)); break;
        }
        // A disabled radio or a missing resolver gives an empty station name.
        var station = state.GetBool("enabled") && resolveStation is not null
            ? resolveStation.Invoke(null, [api.World, state.GetString("frequency", "100.0")]) as string ?? "" : "";
        // A Refresh that finds the same station writes nothing, so the periodic client polls do
        // not dirty the slot each second.
        if (msg.Operation == "Refresh" && station == state.GetString("station", "")) return;
        state.SetString("station", station);
        inventory[msg.Slot].MarkDirty();
        (GondolaCabinModules.Accessories(cabin) as EntityBehaviorGondolaAccessories)?.PersistAccessoryInventory();
    }

    // Preserve RP Voice's own 100%/15-block routing controls. The absolute source is the same
    // stable position used by the tuner proxy and therefore the control and voice communicate.
    static bool BeforeVolume(ICoreClientAPI __0, Vec3d __1, int __2, ref float __result)
    {
        // __1 is the source position and __2 its dimension; other sources fall through to RP
        // Voice.
        if (client is null || __1 is null) return true;
        if (client.TryLargeVolume(__1, __2, out var largeVolume)) { __result = largeVolume; return false; }
        foreach (var id in client.equipped)
        {
            if (!client.cabins.TryGetValue(id, out var cabin) || cabin.Pos.Dimension != __2) continue;
            var inv = GondolaCabinModules.Inventory(cabin);
            for (var i = 0; i < 10; i += 2)
            {
                if (!IsRadio(inv[i].Itemstack)) continue;
                // The source matches when it lies within 0.1 block of the radio block's centre
                // (squared distance under 0.01), and volume 80 becomes a gain of 0.8.
                if (BlockPosition(cabin, i).ToVec3d().Add(0.5, 0.5, 0.5) is var pos && pos.SquareDistanceTo(__1) < 0.01)
                { __result = (inv[i].Itemstack!.Attributes.GetTreeAttribute(StateKey)?.GetInt("volume", 100) ?? 100) / 100f; return false; }
            }
        }
        return true;
    }

    void CloseDialog()
    {
        // The tick is removed first so RefreshDialog cannot run on a half-reset dialog.
        if (guiTick != 0) { api?.Event.UnregisterGameTickListener(guiTick); guiTick = 0; }
        // The nested finally blocks clear every dialog field even if TryClose or Dispose throws.
        try { dialog?.TryClose(); }
        finally { try { dialog?.Dispose(); } finally { dialog = null; proxy = null; dialogCabin = null; dialogLarge = null; dialogModule = Guid.Empty; dialogToken = ""; lastState = ""; } }
    }

    public override void Dispose()
    {
        CloseDialog();
        // A copy is iterated because Untrack removes entries from cabins.
        foreach (var cabin in cabins.Values.ToArray()) Untrack(cabin);
        largeCabins.Clear();
        if (server == this) server = null; if (client == this) client = null;
        // Patches and the ready flag are shared by both sides, so they are removed only when the
        // last side instance is gone.
        if (server == null && client == null) { harmony?.UnpatchAll("gondolacablecar.radio"); ready = false; }
    }

    internal static void Track(EntityLargeGondolaCabin cabin)
    {
        var system = cabin.Api.Side == EnumAppSide.Server ? server : client;
        if (ready && system is not null) system.largeCabins[cabin.EntityId] = cabin;
    }

    internal static void Untrack(EntityLargeGondolaCabin cabin)
    {
        var system = cabin.Api.Side == EnumAppSide.Server ? server : client;
        if (system is null) return;
        // Only the stored instance is removed, so an older entity with the same id cannot drop a
        // newer one.
        if (system.largeCabins.TryGetValue(cabin.EntityId, out var live) && live == cabin)
            system.largeCabins.Remove(cabin.EntityId);
        if (system.dialogLarge == cabin) system.CloseDialog();
    }

    internal static BlockPos RadioPosition(EntityLargeGondolaCabin cabin, LargeHouseModulePlacement module)
        => LargeWorldCoordinates.Block(cabin.WorkplacePosition(module.Cell), cabin.Pos.Dimension);

    IEnumerable<T> LargeReceivers<T>()
    {
        foreach (var cabin in largeCabins.Values)
            foreach (var module in cabin.RadioPlacements)
            {
                if (module.Kind != LargeHouseModuleKind.Radio) continue;
                var state = cabin.RadioSettings(module.Id);
                // A module without settings, or not enabled, is skipped.
                if (state?.GetBool("enabled") != true) continue;
                var receiver = Activator.CreateInstance(typeof(T))!;
                presenceFields["Pos"].SetValue(receiver, RadioPosition(cabin, module));
                presenceFields["Dimension"].SetValue(receiver, cabin.Pos.Dimension);
                presenceFields["TunedFrequency"].SetValue(receiver, state.GetString("frequency", null));
                presenceFields["PlaybackRangeBlocks"].SetValue(receiver, state.GetInt("range", 0));
                presenceFields["IsEnabled"].SetValue(receiver, true);
                yield return (T)receiver;
            }
    }

    internal static void Open(EntityLargeGondolaCabin cabin, Guid module)
    {
        if (cabin.Api is not ICoreClientAPI capi || !ready || client is null) return;
        client.CloseDialog();
        var state = cabin.RadioSettings(module);
        if (state is null || !FindRadio(cabin, module, out var placement)) return;
        // Opening needs the player in the cabin's dimension and the eye within picking range plus
        // 0.25 of the workplace; a range of 5 allows 5.25 blocks.
        var range = capi.World.Player.WorldData.PickingRange;
        if (capi.World.Player.Entity.Pos.Dimension != cabin.Pos.Dimension
            || !double.IsFinite(range) || range <= 0
            || capi.World.Player.Entity.Pos.XYZ.Add(capi.World.Player.Entity.LocalEyePos)
                .SquareDistanceTo(cabin.WorkplacePosition(placement.Cell)) > (range + 0.25) * (range + 0.25)) return;
        client.dialogLarge = cabin; client.dialogModule = module;
        client.dialogToken = state.GetString("token", null);
        try
        {
            client.proxy = Activator.CreateInstance(receiverType!)!;
            ((BlockEntity)client.proxy).Pos = RadioPosition(cabin, placement);
            client.RefreshProxy();
            // The dialog receives the API returned by LargeRadioDialogBoundary.Create for the
            // proxy position instead of capi.
            var enterableApi = LargeRadioDialogBoundary.Create(capi, ((BlockEntity)client.proxy).Pos);
            client.dialog = (GuiDialog)Activator.CreateInstance(dialogType!, enterableApi, client.proxy)!;
            // A dialog that refuses to open is cleaned up at once, so no tick listener is left
            // running.
            if (!client.dialog.TryOpen()) { client.CloseDialog(); return; }
            client.nextStationRefresh = 0;
            client.guiTick = capi.Event.RegisterGameTickListener(_ => client?.RefreshDialog(), 100);
        }
        catch { client.CloseDialog(); throw; }
    }

    static bool FindRadio(EntityLargeGondolaCabin cabin, Guid module, out LargeHouseModulePlacement placement)
    { foreach (var c in cabin.RadioPlacements) if (c.Id == module && c.Kind == LargeHouseModuleKind.Radio) { placement = c; return true; } placement = default; return false; }

    void SendLargeSetting(string operation, string value)
    {
        // Messages go out only while a large dialog with a module is open.
        if (dialogLarge is null || dialogModule == Guid.Empty) return;
        channel?.SendPacket(new GondolaRadioSettingsMessage
        {
            EntityId = dialogLarge.EntityId, Cabin = dialogLarge.CabinIdentity.ToString("N"),
            Module = dialogModule.ToString("N"), Operation = operation, Value = value, Token = dialogToken
        });
    }

    void RefreshLargeDialog()
    {
        var cabin = dialogLarge!;
        var state = cabin.RadioSettings(dialogModule);
        var player = ((ICoreClientAPI)api!).World.Player;
        var range = player.WorldData.PickingRange;
        // The same checks as opening are repeated every tick, with a dead player also closing the
        // dialog.
        if (dialog?.IsOpened() != true || state?.GetString("token", null) != dialogToken
            || !FindRadio(cabin, dialogModule, out var placement) || !player.Entity.Alive
            || player.Entity.Pos.Dimension != cabin.Pos.Dimension
            || !double.IsFinite(range) || range <= 0
            || player.Entity.Pos.XYZ.Add(player.Entity.LocalEyePos).SquareDistanceTo(cabin.WorkplacePosition(placement.Cell)) > (range + 0.25) * (range + 0.25))
        { CloseDialog(); return; }
        ((BlockEntity)proxy!).Pos.Set(RadioPosition(cabin, placement));
        if (api.World.ElapsedMilliseconds >= nextStationRefresh)
        { nextStationRefresh = api.World.ElapsedMilliseconds + 1000; SendLargeSetting("Refresh", ""); }
        var version = state!.ToJsonToken();
        if (version == lastState) return;
        lastState = version; RefreshProxy();
        AccessTools.Method(dialogType!, "RefreshData").Invoke(dialog, null);
    }

    void ApplyLargeSettings(IServerPlayer player, GondolaRadioSettingsMessage message)
    {
        if (!ready || api?.Side != EnumAppSide.Server || player?.Entity is null || !player.Entity.Alive
            || message.Value is null || message.Operation is null || message.Token is not { Length: 32 }
            || !Guid.TryParseExact(message.Cabin, "N", out var cabinId)
            || !Guid.TryParseExact(message.Module, "N", out var module)
            || !largeCabins.TryGetValue(message.EntityId, out var cabin)
            || cabin.CabinIdentity != cabinId || !cabin.CanInteractWithWorkplace(player, module)
            || cabin.House is null) return;
        // TrySettings receives the station resolver as a callback; PublishLargeRadios runs only
        // when it reports a persistent change.
        if (LargeRadioFurniture.TrySettings(cabin.House.Furnishings, module, message.Token!, message.Operation, message.Value,
                frequency => resolveStation?.Invoke(null, [api.World, frequency]) as string ?? "",
                out var persistent) && persistent)
            cabin.PublishLargeRadios();
    }

    bool TryLargeVolume(Vec3d source, int dimension, out float volume)
    {
        volume = 0;
        foreach (var cabin in largeCabins.Values)
            if (cabin.Pos.Dimension == dimension)
                foreach (var module in cabin.RadioPlacements)
                {
                    if (module.Kind != LargeHouseModuleKind.Radio) continue;
                    var state = cabin.RadioSettings(module.Id);
                    // Uses the same match as the small cabin path: within 0.1 block of the module
                    // block's centre in the same dimension.
                    if (state is not null && RadioPosition(cabin, module).ToVec3d().Add(0.5, 0.5, 0.5).SquareDistanceTo(source) < 0.01)
                    { volume = state.GetInt("volume", 0) / 100f; return true; }
                }
        return false;
    }
}
