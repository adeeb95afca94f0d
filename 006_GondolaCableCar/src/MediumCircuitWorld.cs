/*
 * Connects the medium circuit store to the server's save game, event bus and network. The
 * constructor points the store's write callback at a fixed save-game key and subscribes to
 * save-load, world-save and player-join events. Every store commit is passed to Publish, which
 * pushes gear direction to loaded cabins and then broadcasts the snapshot. Live cabins are tracked
 * by entity id so that committed records can reach them. Dispose saves once and then removes each
 * handler it attached.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace GondolaCableCar;

internal sealed class MediumCircuitWorld : IDisposable
{
    /// <summary>
    /// Maps entity id to the live cabin. Only Register fills it, and it skips non-loop cabins and
    /// ids of zero or less.
    /// </summary>
    private readonly Dictionary<long, EntityGondolaCabin> loadedCabins = new();
    private readonly ICoreServerAPI api;
    private readonly MediumCircuitNetwork network;
    private bool disposed;
    internal MediumCircuitStore Store { get; }

    internal MediumCircuitWorld(ICoreServerAPI api, MediumCircuitNetwork network)
    {
        this.api = api;
        this.network = network;
        // The write callback throws once the world is disposed, so a commit after Dispose fails
        // instead of writing to the save game.
        Store = new MediumCircuitStore(bytes =>
        {
            if (disposed) throw new ObjectDisposedException(nameof(MediumCircuitWorld));
            api.WorldManager.SaveGame.StoreData("gondolacablecar-medium-circuits-v1", bytes);
        });
        Store.Committed += Publish;
        api.Event.SaveGameLoaded += Load;
        api.Event.GameWorldSave += Save;
        api.Event.PlayerNowPlaying += Send;
    }

    internal void Register(EntityGondolaCabin cabin)
    {
        if (disposed || !cabin.IsMediumLoopCabin || cabin.EntityId <= 0) return;
        // A later registration with the same entity id replaces the earlier entry.
        loadedCabins[cabin.EntityId] = cabin;
        MediumCircuitRecord? record = Store.Find(cabin.MediumCircuitId);
        // Gear direction is copied from the circuit record only when the cabin's watched
        // attributes bind it to that record.
        if (MediumCabinBinding.Resolve(cabin.WatchedAttributes, cabin.EntityId, record) is not null)
            cabin.SetGearDirection((GondolaGearDirection)record.Direction);
    }

    internal void Unregister(EntityGondolaCabin cabin)
    {
        // The entry is removed only if it is this same instance, so unloading a stale cabin that
        // reuses an id leaves the newer registration in place.
        if (loadedCabins.TryGetValue(cabin.EntityId, out EntityGondolaCabin? registered) && ReferenceEquals(registered, cabin))
            loadedCabins.Remove(cabin.EntityId);
    }

    private void SynchronizeLoadedControls(MediumCircuitWorldSave world)
    {
        // Walks every committed cabin of every circuit and updates only those currently loaded.
        foreach (MediumCircuitRecord record in world.Circuits)
        foreach (MediumLoopCabinRecord committed in record.Cabins)
            if (loadedCabins.TryGetValue(committed.EntityId, out EntityGondolaCabin? cabin) &&
                MediumCabinBinding.Resolve(cabin.WatchedAttributes, cabin.EntityId, record) is not null)
                cabin.SetGearDirection((GondolaGearDirection)record.Direction);
    }

    private void Load()
    {
        try
        {
            // If the stored payload is rejected, nothing is synchronized and the error is logged.
            if (!Store.Load(api.WorldManager.SaveGame.GetData("gondolacablecar-medium-circuits-v1"), out string error))
            {
                api.Logger.Error("[GondolaCableCar] Medium loop data remains protected: {0}", error);
                return;
            }
            SynchronizeLoadedControls(Store.Snapshot());
        }
        catch (Exception exception)
        {
            api.Logger.Error("[GondolaCableCar] Medium loop load failed; original data retained: {0}", exception.Message);
        }
    }

    private void Publish(MediumCircuitWorldSave world)
    {
        // Loaded cabins are updated before the broadcast, so a network failure is only logged and
        // does not leave local cabins stale.
        SynchronizeLoadedControls(world);
        try { network.Broadcast(world); }
        catch (Exception exception) { api.Logger.Warning("[GondolaCableCar] Medium loop synchronization failed: {0}", exception.Message); }
    }

    private void Save()
    {
        // A flush failure is logged and the world save goes on.
        try { Store.FlushRuntime(); }
        catch (Exception exception) { api.Logger.Error("[GondolaCableCar] Medium runtime cache remains pending for save: {0}", exception.Message); }
    }

    private void Send(IServerPlayer player)
    {
        // Joining players get no snapshot while the store reports itself not writable.
        if (!Store.Writable) return;
        try { network.Send(player, Store.Snapshot()); }
        catch (Exception exception) { api.Logger.Warning("[GondolaCableCar] Medium loop join synchronization failed: {0}", exception.Message); }
    }

    public void Dispose()
    {
        if (disposed) return;
        // Save has to run before disposed is set, because the store's write callback throws once
        // disposed is true.
        Save();
        disposed = true;
        Store.Committed -= Publish;
        api.Event.SaveGameLoaded -= Load;
        api.Event.GameWorldSave -= Save;
        api.Event.PlayerNowPlaying -= Send;
        loadedCabins.Clear();
    }
}
