using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>
/// The workshops of one loaded Large house that run live: each is a native peer restored from its
/// module's package and held through a live lease of the furnishing (see
/// LargeHouseWorkshops.TryOpenLive), so players act on it directly and it keeps time while the
/// cabin is loaded. Releasing the lease writes the peer back into the package. Modules are queued
/// when the cabin loads and opened on the next tick.
/// </summary>
internal sealed class LargeLoadedWorkshops : IDisposable
{
    private readonly ICoreServerAPI api;
    private readonly LargeHouseFurnishing furnishings;
    private readonly LargeHouseWorkshops packages;
    private readonly Dictionary<Guid, LargeLiveWorkplace> loaded = new();
    private readonly List<Guid> queued = new();
    private bool disposed;

    /// <summary>The climate an oven at a cell sees; null keeps the package's own climate.</summary>
    internal Func<LargeHouseCell, ClimateCondition?>? OvenClimate { get; set; }

    internal LargeLoadedWorkshops(ICoreServerAPI api, Guid cabin, LargeHouseFurnishing furnishings)
    {
        this.api = api;
        this.furnishings = furnishings ?? throw new ArgumentNullException(nameof(furnishings));
        packages = new LargeHouseWorkshops(api, cabin, furnishings);
    }

    /// <summary>
    /// Only modules that hold a native workplace package (its native save) can be loaded; a
    /// module whose workplace tree names only its block (a bellows) is none. An anvil never
    /// is, as its requests work on the package and refuse a live module.
    /// </summary>
    internal void QueueLoad(Guid id)
    {
        if (disposed || loaded.ContainsKey(id) || queued.Contains(id) || !furnishings.TryGet(id, out var module) ||
            module!.Kind == LargeHouseModuleKind.Anvil ||
            module.State.GetTreeAttribute(LargeHouseWorkshops.StateKey)?.HasAttribute("native") != true) return;
        queued.Add(id);
    }

    /// <summary>A module is preparing while it waits in the queue for its first load.</summary>
    internal bool IsPreparing(Guid id) => queued.Contains(id) && !loaded.ContainsKey(id);

    /// <summary>
    /// The live workplace of the module. With loadNow it is opened at once when it is not live yet;
    /// without, only an already live workplace is returned.
    /// </summary>
    internal bool TryLoad(Guid id, out LargeLiveWorkplace live, bool loadNow = true)
    {
        live = null!;
        if (disposed) return false;
        if (loaded.TryGetValue(id, out var existing) && !existing.Released) { live = existing; return true; }
        loaded.Remove(id);
        if (!loadNow || !Open(id)) return false;
        live = loaded[id];
        return true;
    }

    internal bool TryReadLoaded(Guid id, out LargeNativeWorkplace workplace)
    {
        workplace = null!;
        if (!loaded.TryGetValue(id, out var live) || live.Released) return false;
        workplace = live.Owner;
        return true;
    }

    /// <summary>
    /// Writes the live peer back into its package and releases the lease. A module that is not
    /// live has nothing to write and counts as unloaded.
    /// </summary>
    internal bool TryUnload(Guid id)
    {
        queued.Remove(id);
        if (!loaded.Remove(id, out var live)) return true;
        try { live.Dispose(); }
        catch (InvalidOperationException) { return false; }
        return true;
    }

    internal bool TryPourMold(Guid id, ItemSlot source, Vec3d hit, int samples) =>
        TryReadLoaded(id, out var owner) && LargeMoldPouring.TryPour(owner, source, hit, samples);

    internal bool TryInteractUtility(Guid id, IPlayer player, Vec3d hit) =>
        TryReadLoaded(id, out var owner) && LargeUtilityTransfer.TryInteract(owner, player, hit);

    internal bool TryInteractCrate(Guid id, long revision, IPlayer player) =>
        TryReadLoaded(id, out var owner) && owner.Boundary.Revision == revision &&
        owner.Native is LargeNativeContainer { IsCrate: true } crate && crate.InteractCrate(player);

    /// <summary>
    /// Moves items between a player's slot and a live forge or bloomery, checked against the
    /// revision the player's view was built from.
    /// </summary>
    internal bool TryTransferForge(Guid id, long revision, ItemSlot slot, bool insert, bool creative, int quantity)
    {
        if (!TryReadLoaded(id, out var owner) || owner.Boundary.Revision != revision || slot is null) return false;
        return owner.Kind switch
        {
            LargeHouseModuleKind.Forge => insert ? LargeForgeTransfer.TryInsert(owner, slot, creative) : LargeForgeTransfer.TryTake(owner, slot),
            LargeHouseModuleKind.Bloomery => insert ? LargeBloomeryFurniture.TryAdd(owner, slot, creative, quantity) : LargeBloomeryFurniture.TryTakeOutput(owner, slot),
            _ => false
        };
    }

    internal bool TryIgnite(Guid id, float serverElapsedSeconds) =>
        TryReadLoaded(id, out var owner) && LargeWorkshopIgnition.TryIgnite(owner, serverElapsedSeconds);

    internal void AdvanceHandQuern(Guid id, float seconds, bool grinding)
    {
        if (TryReadLoaded(id, out var owner) && owner.Kind == LargeHouseModuleKind.Quern)
            LargeQuernFurniture.Advance(owner, seconds, grinding);
    }

    /// <summary>
    /// Hands the workplace's queued returns to the player, first queued first; a stack the
    /// inventory takes only in part stays queued with the rest. True when anything was handed out.
    /// </summary>
    internal bool DeliverReturns(Guid id, IServerPlayer player)
    {
        if (!TryReadLoaded(id, out var owner)) return false;
        bool delivered = false;
        while (owner.Boundary.TryPeekFirstReturn(out ItemStack stack))
        {
            int size = stack.StackSize;
            ItemStack given = stack.Clone();
            if (!player.InventoryManager.TryGiveItemstack(given, true) || given.StackSize >= size) break;
            owner.Boundary.TryCommitFirstReturn(given.StackSize > 0 ? given : null);
            delivered = true;
            if (given.StackSize > 0) break;
        }
        return delivered;
    }

    /// <summary>
    /// Opens the queued modules, then lets every live workplace keep time: forges burn down with
    /// the calendar (and their bellows), firepits and ovens cook, bloomeries smelt and containers
    /// spoil. Querns turn only by hand.
    /// </summary>
    internal void Advance(float seconds, float? firepitSeconds = null)
    {
        if (disposed) return;
        foreach (Guid id in queued.ToArray())
        {
            if (!furnishings.TryGet(id, out _)) { queued.Remove(id); continue; }
            if (loaded.ContainsKey(id) || Open(id)) queued.Remove(id);
        }
        foreach (var pair in loaded.ToArray())
        {
            if (pair.Value.Released || !furnishings.TryGet(pair.Key, out _)) { loaded.Remove(pair.Key); continue; }
            LargeNativeWorkplace owner = pair.Value.Owner;
            switch (owner.Kind)
            {
                case LargeHouseModuleKind.Forge:
                    owner.AdvanceForge(LargeBellowsFurniture.ForgeHours(furnishings, pair.Key, api.World.Calendar.TotalHours));
                    break;
                case LargeHouseModuleKind.Firepit:
                    owner.AdvanceLoadedFirepit(firepitSeconds ?? seconds);
                    break;
                case LargeHouseModuleKind.Oven:
                    if (OvenClimate is { } climate && furnishings.TryGetPlacement(pair.Key, out var placement) &&
                        climate(placement.Cell) is { } now && float.IsFinite(now.Temperature)) owner.Boundary.Climate = now;
                    LargeOvenProcessing.AdvanceLoaded(owner, seconds);
                    break;
                case LargeHouseModuleKind.Bloomery:
                    LargeBloomeryFurniture.Advance(owner);
                    break;
                case LargeHouseModuleKind.Container:
                    owner.AdvanceContainerFood();
                    break;
            }
        }
    }

    private bool Open(Guid id)
    {
        if (!furnishings.TryGet(id, out var module) || !packages.TryOpenLive(id, module!.StateRevision, out var live)) return false;
        loaded[id] = live;
        return true;
    }

    public void Dispose()
    {
        if (disposed) return;
        // Every peer is written back, even when one release fails; the first failure is rethrown.
        Exception? failure = null;
        foreach (Guid id in loaded.Keys.ToArray())
        {
            try { if (!TryUnload(id)) failure ??= new InvalidOperationException("Workplace ownership changed unexpectedly."); }
            catch (Exception e) { failure ??= e; }
        }
        queued.Clear();
        disposed = true;
        if (failure is not null) throw failure;
    }
}
