/*
 * Tracks which players have which workplace inventories open for one cabin. TryOpen checks access,
 * asks the loaded-workshop store for the live workplace, creates the module's channel on first use
 * and opens a session in it. It returns a snapshot holding the session id. Later calls must pass
 * the same cabin, module and session, and are routed to that channel. Close, PruneAccess and
 * Disconnect drop a channel once it has no viewers; Dispose drops them all and makes every later
 * call fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>
/// The open workshop dialogs of one loaded Large house: one inventory channel per live workplace
/// that players have open, each channel with its viewers and their sessions. A channel exists only
/// while someone views it; the live workplace itself stays with LargeLoadedWorkshops.
/// </summary>
internal sealed class LargeWorkshopSessionHost : IDisposable
{
    private readonly ICoreServerAPI api;
    private readonly Guid cabin;
    private readonly LargeLoadedWorkshops workplaces;
    /// <summary>
    /// Checks a player against a module; used at open and, bound to the module, by the channel to
    /// recheck each viewer.
    /// </summary>
    private readonly Func<IServerPlayer, Guid, bool> canInteract;
    /// <summary>
    /// At most one channel per module, keyed by module id.
    /// </summary>
    private readonly Dictionary<Guid, LargeWorkshopInventoryChannel> channels = new();
    private bool disposed;

    internal LargeWorkshopSessionHost(ICoreServerAPI api, Guid cabin, LargeLoadedWorkshops workplaces,
        Func<IServerPlayer, Guid, bool> canInteract)
    {
        this.api = api;
        this.cabin = cabin;
        this.workplaces = workplaces ?? throw new ArgumentNullException(nameof(workplaces));
        this.canInteract = canInteract ?? throw new ArgumentNullException(nameof(canInteract));
    }

    /// <summary>
    /// Opens the module's inventory for the player. Only a live workplace with a slot inventory can
    /// be opened; a module still loading reports Preparing.
    /// </summary>
    internal bool TryOpen(Guid cabinId, Guid module, IServerPlayer player, out LargeWorkshopOpenSnapshot? snapshot,
        out LargeWorkshopOpenStatus status)
    {
        snapshot = null;
        // A disposed host, another cabin, a null player or no access all count as Denied before
        // any loading is tried.
        if (disposed || cabinId != cabin || player is null || !canInteract(player, module))
        {
            status = LargeWorkshopOpenStatus.Denied;
            return false;
        }
        if (!workplaces.TryLoad(module, out LargeLiveWorkplace live))
        {
            // A module still loading reports Preparing; any other load failure reports
            // Unavailable.
            status = workplaces.IsPreparing(module) ? LargeWorkshopOpenStatus.Preparing : LargeWorkshopOpenStatus.Unavailable;
            return false;
        }
        // The owner's native object must be a block-entity container with a non-null Inventory;
        // anything else reports UnsupportedState.
        if (live.Owner.Native is not BlockEntityContainer { Inventory: { } inventory })
        {
            status = LargeWorkshopOpenStatus.UnsupportedState;
            return false;
        }
        if (!channels.TryGetValue(module, out var channel))
        {
            channel = new LargeWorkshopInventoryChannel(api, live, viewer => canInteract(viewer, module), false);
            channels.Add(module, channel);
        }
        // A refused open drops and disposes the module's channel and reports Denied.
        if (!channel.TryOpen(player, out Guid session))
        {
            Drop(module, channel);
            status = LargeWorkshopOpenStatus.Denied;
            return false;
        }
        // The snapshot carries the session id the client must send back, the workplace kind, the
        // inventory id, the owner's saved state and its current dialog values.
        snapshot = new LargeWorkshopOpenSnapshot(cabin, module, session, live.Owner.Kind, inventory.InventoryID,
            live.Owner.Save(), live.Owner.CaptureDialogValues());
        status = LargeWorkshopOpenStatus.Opened;
        return true;
    }

    internal bool IsOpen(Guid module, IServerPlayer player, Guid session) =>
        !disposed && channels.TryGetValue(module, out var channel) && channel.IsOpen(player, session);

    /// <summary>Closes only the given session; the last viewer out closes the channel.</summary>
    internal void Close(Guid cabinId, Guid module, IServerPlayer player, Guid session)
    {
        // A wrong cabin, a null player or a module with no channel is ignored without error.
        if (cabinId != cabin || player is null || !channels.TryGetValue(module, out var channel)) return;
        channel.Close(player, session);
        if (channel.ViewerCount == 0) Drop(module, channel);
    }

    internal bool TryHandle(Guid cabinId, Guid module, IServerPlayer player, Guid session, long sequence, int packetId, byte[] data) =>
        !disposed && cabinId == cabin && player is not null && channels.TryGetValue(module, out var channel) &&
        channel.TryHandle(player, session, sequence, packetId, data);

    internal bool TryReadInventory(Guid cabinId, Guid module, IServerPlayer player, Guid session, long previousRevision,
        out LargeWorkshopInventorySnapshot snapshot)
    {
        // On failure snapshot stays null despite the null-forgiving operator, so callers must
        // check the result first.
        snapshot = null!;
        return !disposed && cabinId == cabin && channels.TryGetValue(module, out var channel) &&
            channel.TryCaptureInventory(player, session, previousRevision, new LargeWorkshopClientAddress(cabin, module, session), out snapshot);
    }

    internal bool TryReadDialogValues(Guid cabinId, Guid module, IServerPlayer player, Guid session, long previousRevision,
        out long revision, out TreeAttribute values)
    {
        // On failure revision keeps previousRevision and values stays null.
        revision = previousRevision; values = null!;
        return !disposed && cabinId == cabin && channels.TryGetValue(module, out var channel) &&
            channel.TryCaptureDialogValues(player, session, previousRevision, out revision, out values);
    }

    /// <summary>Closes viewers who lost access, and channels left without viewers or workplace.</summary>
    internal void PruneAccess()
    {
        // Loops over a copy because Drop removes entries from channels.
        foreach (var pair in channels.ToArray())
        {
            pair.Value.PruneAccess();
            // A channel is also dropped, viewers and all, once its workplace is no longer loaded.
            if (pair.Value.ViewerCount == 0 || !workplaces.TryReadLoaded(pair.Key, out _)) Drop(pair.Key, pair.Value);
        }
    }

    internal void Disconnect(IServerPlayer player)
    {
        foreach (var pair in channels.ToArray())
        {
            // Closes whatever the player has open in every channel, then drops the channels left
            // empty.
            pair.Value.Close(player);
            if (pair.Value.ViewerCount == 0) Drop(pair.Key, pair.Value);
        }
    }

    private void Drop(Guid module, LargeWorkshopInventoryChannel channel)
    {
        channels.Remove(module);
        // The channel leaves the dictionary before it is disposed, so no later lookup finds a
        // disposed channel.
        channel.Dispose();
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (disposed) return;
        foreach (var pair in channels.ToArray()) Drop(pair.Key, pair.Value);
        disposed = true;
    }
}
