/*
 * Removes a placed large-house furniture module on the server and hands its item to a target slot.
 * TryTake first checks the layout revision, the slot, preparation status and kind, then branches.
 * Containers must be empty and return a stack built from their captured state. Floor molds are
 * unloaded and either given up as one native drop when full, hardened and breakable, or must be
 * empty. Seats, beds, lamps and similar kinds are removed directly after state-revision and
 * occupancy checks. All other workplaces are released through the bridge, unloaded and removed
 * empty. ReceiptMatches decides whether a stack is the correct furniture item for a kind.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

/// <summary>
/// When use is null, beds can never be taken, and when seatOccupied is null, seats can never be
/// taken, since a null Invoke result is not false.
/// </summary>
internal sealed class LargeWorkplacePickup(ICoreAPI api, Guid cabin,
    LargeHouseFurnishing furnishings, LargeLoadedWorkshops workplaces,
    LargeHouseUseState? use = null, Func<Guid, bool>? seatOccupied = null)
{
    private readonly ICoreAPI api = api; private readonly Guid cabin = cabin;
    private readonly LargeHouseFurnishing furnishings = furnishings;
    private readonly LargeLoadedWorkshops workplaces = workplaces;
    private readonly LargeHouseUseState? use = use; private readonly Func<Guid, bool>? seatOccupied = seatOccupied;
    /// <summary>
    /// The bridge performs the release check and the empty removal for workplaces outside the
    /// simple-furniture branch.
    /// </summary>
    private readonly LargeHouseWorkshops bridge = new(api, cabin, furnishings);
    /// <summary>
    /// Guards against a nested TryTake during one call and is always cleared in the finally block.
    /// </summary>
    private bool taking;
    /// <summary>
    /// Returns true only after the record is removed; removed reports that removal, and in creative
    /// mode the target slot is left unchanged.
    /// </summary>
    internal bool TryTake(Guid id, long layoutRevision, ItemSlot? target, bool creative, out bool removed)
    {
        removed = false;
        // The caller's layoutRevision must equal the current revision, and the slot must belong to
        // an inventory that is not PutLocked; any stale or malformed request fails without side
        // effects.
        if (taking || api.Side != EnumAppSide.Server || id == Guid.Empty || layoutRevision < 0 ||
            furnishings.Revision != layoutRevision || target?.Inventory is null ||
            target.Inventory.PutLocked || workplaces.IsPreparing(id) ||
            !furnishings.TryGet(id, out var record) || record.Kind is not (LargeHouseModuleKind.Anvil or
            LargeHouseModuleKind.Forge or LargeHouseModuleKind.Firepit or LargeHouseModuleKind.Bloomery or
            LargeHouseModuleKind.BloomeryChimney or
            LargeHouseModuleKind.Quern or LargeHouseModuleKind.Oven or LargeHouseModuleKind.MoldRack or
            LargeHouseModuleKind.ToolMold or LargeHouseModuleKind.IngotMold or
            LargeHouseModuleKind.Table or LargeHouseModuleKind.Seat or
            LargeHouseModuleKind.ToolRack or LargeHouseModuleKind.Bellows or LargeHouseModuleKind.Lamp or
            LargeHouseModuleKind.Container or LargeHouseModuleKind.Radio or LargeHouseModuleKind.Bed or
            LargeHouseModuleKind.CableExtruder))
            return false;
        var floorMold = LargeMoldFurniture.IsFloorMold(record.Kind);
        var storage = record.Kind == LargeHouseModuleKind.Container;
        // Floor molds and containers may merge into an occupied slot; every other kind needs an
        // empty target.
        if (!floorMold && !storage && !target.Empty) return false;
        taking = true;
        try
        {
            // A clone, so later changes never touch the stored furnitureItem.
            var currentFurniture = record.State.GetItemstack("furnitureItem")?.Clone();
            if (record.Kind == LargeHouseModuleKind.Container)
            {
                // The container's restored inventory must be empty, and the item returned is
                // rebuilt from its captured stack rather than the stored furniture.
                if (record.State.GetTreeAttribute("workplace") is not { } containerState ||
                    LargeNativeWorkplace.Restore(api, cabin, id, (TreeAttribute)containerState).Native
                        is not LargeNativeContainer { Inventory.Empty: true } containerNative)
                    return false;
                currentFurniture = EmptyContainerReturn.ForPickup(containerNative.CaptureStack());
            }
            if (record.Kind is LargeHouseModuleKind.ToolMold or LargeHouseModuleKind.IngotMold)
            {
                // The mold is unloaded first and its record read again, so the checks below see
                // its latest saved state.
                if (!workplaces.TryUnload(id) ||
                    !furnishings.TryGet(id, out record) ||
                    record.State.GetTreeAttribute("workplace") is not TreeAttribute moldState)
                {
                    return false;
                }
                var mold = LargeNativeWorkplace.Restore(api, cabin, id, moldState);
                // Only a full, hardened, unshattered breakable mold with no pending returns takes
                // this path.
                if (mold.Native is Vintagestory.GameContent.BlockEntityToolMold tool && tool.BreaksWhenFilled &&
                    tool.IsFull && tool.IsHardened && !tool.Shattered &&
                    mold.Boundary.PendingReturns.Count == 0)
                {
                    // A filled, hardened breakable mold is taken as its single native drop.
                    var drops = mold.Native.Block.GetDrops(mold.Boundary.World, mold.Native.Pos, null, 1f);
                    // Exactly one drop is required, it must fit the empty target whole unless
                    // creative, and the record's StateRevision must be unchanged since the reload
                    // before removal.
                    if (drops.Length != 1 || drops[0] is not { StackSize: >= 1 } drop ||
                        !creative && (!target.CanHold(new DummySlot(drop)) ||
                            target.GetRemainingSlotSpace(drop) < drop.StackSize) ||
                        !target.Empty || furnishings.IsLive(id) ||
                        !furnishings.TryGet(id, out var current) ||
                        current.StateRevision != record.StateRevision ||
                        !furnishings.TryRemove(id, layoutRevision, out _))
                        return false;
                    removed = true;
                    if (!creative) { target.Itemstack = drop; target.MarkDirty(); }
                    return true;
                }
                // Any other mold must be empty and is returned as the stack
                // LargeMoldFurniture.Pickup builds.
                if (!LargeMoldFurniture.Empty(mold)) return false;
                currentFurniture = LargeMoldFurniture.Pickup(mold, currentFurniture);
            }
            // Mold stacks come from Pickup and skip ReceiptMatches; every other kind must match
            // its receipt.
            if (currentFurniture is null || !currentFurniture.ResolveBlockOrItem(api.World) ||
                record.Kind is not (LargeHouseModuleKind.ToolMold or LargeHouseModuleKind.IngotMold) &&
                !ReceiptMatches(record.Kind, currentFurniture))
                return false;
            LargeMoldReturn? stackReturn = null;
            // For floor molds and containers, readiness means creative mode or an unchanged
            // prepared return; otherwise the slot must still be empty.
            bool TargetReady() => floorMold || storage
                ? creative || stackReturn?.Unchanged() == true : target.Empty;
            // A firepit skips the capacity check, and no item is put into the target when it is
            // removed.
            var firepit = record.Kind == LargeHouseModuleKind.Firepit;
            if (floorMold || storage)
            {
                // The merged result is kept in stackReturn and written to the slot after removal.
                if (!creative && !LargeMoldReturn.Prepare(api.World, target, currentFurniture, true,
                        out stackReturn, false))
                    return false;
            }
            else if (!creative && !firepit &&
                (!target.CanHold(new DummySlot(currentFurniture)) ||
                    target.GetRemainingSlotSpace(currentFurniture) < currentFurniture.StackSize))
            {
                return false;
            }
            // These kinds hold no native workplace and are removed straight from furnishings
            // without unloading.
            if (record.Kind is LargeHouseModuleKind.Seat or LargeHouseModuleKind.Radio or
                LargeHouseModuleKind.Bed or LargeHouseModuleKind.Lamp or LargeHouseModuleKind.ToolRack or
                LargeHouseModuleKind.Bellows or LargeHouseModuleKind.Table or
                LargeHouseModuleKind.BloomeryChimney)
            {
                if (!furnishings.TryGet(id, out var current) ||
                    current.StateRevision != record.StateRevision)
                    return false;
                // Per-kind blocks: an occupied or untracked bed, a pending bellows action, a
                // chimney that cannot be taken, a rack or table that is invalid or not empty, and
                // an occupied seat or one whose cushion is anything but "none".
                if (record.Kind == LargeHouseModuleKind.Bed &&
                        (use is null || use.IsOccupied(id)) ||
                    record.Kind == LargeHouseModuleKind.Bellows &&
                        current.State.GetBool("bellowsPending") ||
                    record.Kind == LargeHouseModuleKind.BloomeryChimney &&
                        !LargeBloomeryFurniture.CanTakeChimney(api, cabin, furnishings, current.Cell) ||
                    record.Kind == LargeHouseModuleKind.ToolRack &&
                        !(LargeToolRackFurniture.ValidPrivate(current.State) &&
                            LargeToolRackFurniture.Empty(current.State)) ||
                    record.Kind == LargeHouseModuleKind.Table &&
                        !(LargeTableFurniture.ValidPrivate(current.State) &&
                            LargeToolRackFurniture.Empty(current.State)) ||
                    record.Kind is LargeHouseModuleKind.Seat &&
                        (seatOccupied?.Invoke(id) != false ||
                            currentFurniture.ItemAttributes?["comfortableCushion"].AsString() is { } cushion &&
                            cushion != "none")
                        || !target.Empty || furnishings.IsLive(id) ||
                    !furnishings.TryRemove(id, layoutRevision, out _))
                    return false;
                removed = true;
                if (!creative) { target.Itemstack = currentFurniture; target.MarkDirty(); }
                return true;
            }
            // TargetReady is checked before and after unloading, so a slot that changes in between
            // aborts the take.
            if (!bridge.CanReleaseForPickup(id) || !TargetReady() || furnishings.Revision != layoutRevision ||
                !workplaces.TryUnload(id) || !furnishings.TryGet(id, out var candidate) || !TargetReady())
                return false;
            // After unloading, the container is restored again and its return bytes must equal
            // those computed earlier, so contents added in between abort the take.
            if (record.Kind == LargeHouseModuleKind.Container) {
                var current = candidate.State.GetTreeAttribute("workplace") as TreeAttribute;
                var native = current is null ? null : LargeNativeWorkplace.Restore(
                    api, cabin, id, current).Native as LargeNativeContainer;
                if (native is not { Inventory.Empty: true } || !currentFurniture.ToBytes().AsSpan()
                    .SequenceEqual(EmptyContainerReturn.ForPickup(native.CaptureStack()).ToBytes()))
                    return false;
            }
            // Removal is tied to the unloaded record's StateRevision as well as the layout
            // revision.
            if (!bridge.TryRemoveEmpty(id, layoutRevision, candidate.StateRevision, out _))
                return false;
            removed = true;
            if (!creative && !firepit) {
                // Floor molds and containers receive the prepared merged stack; other kinds
                // receive the furniture item itself.
                target.Itemstack = floorMold || storage
                    ? stackReturn!.Result : currentFurniture;
                target.MarkDirty();
            }
            return true;
        }
        finally { taking = false; }
    }

    /// <summary>
    /// Mod furniture kinds are matched by their helpers in any domain, while vanilla kinds require
    /// the "game" domain. Anvil and Forge need the exact block class, so subclasses fail, and a
    /// Firepit receipt is exactly four "firewood" items.
    /// </summary>
    internal static bool ReceiptMatches(LargeHouseModuleKind kind, ItemStack stack) => kind switch
    {
        LargeHouseModuleKind.CableExtruder => stack.StackSize == 1 &&
            LargeUtilityFurniture.TryKind(stack, out var extruder) && extruder == kind,
        LargeHouseModuleKind.Container => stack.StackSize == 1 && LargeContainerFurniture.IsContainer(stack),
        LargeHouseModuleKind.Table => stack.StackSize == 1 && LargeTableFurniture.IsTable(stack),
        LargeHouseModuleKind.Bloomery => stack.StackSize == 1 && LargeBloomeryFurniture.IsBase(stack),
        LargeHouseModuleKind.BloomeryChimney => stack.StackSize == 1 && LargeBloomeryFurniture.IsChimney(stack),
        LargeHouseModuleKind.Bellows => stack.StackSize == 1 && LargeBellowsFurniture.IsBellows(stack),
        LargeHouseModuleKind.ToolRack => stack.StackSize == 1 && LargeToolRackFurniture.IsRack(stack),
        LargeHouseModuleKind.Lamp => stack.StackSize == 1 && LargeLampFurniture.IsLamp(stack),
        LargeHouseModuleKind.Radio => stack.StackSize == 1 && LargeRadioFurniture.IsRadio(stack),
        LargeHouseModuleKind.Seat => stack.StackSize == 1 && LargeSeatFurniture.IsSeat(stack),
        _ when stack.Collectible.Code?.Domain == "game" => kind switch
        {
            LargeHouseModuleKind.Anvil => stack.StackSize == 1 && stack.Block?.GetType() ==
                typeof(Vintagestory.GameContent.BlockAnvil),
            LargeHouseModuleKind.Forge => stack.StackSize == 1 && stack.Block?.GetType() ==
                typeof(Vintagestory.GameContent.BlockForge),
            LargeHouseModuleKind.Firepit => stack.StackSize == 4 && stack.Collectible is
                Vintagestory.GameContent.ItemFirewood && stack.Collectible.Code.Path == "firewood",
            LargeHouseModuleKind.Bed => stack.StackSize == 1 && LargeBedFurniture.IsBed(stack),
            LargeHouseModuleKind.Quern or LargeHouseModuleKind.Oven or
                LargeHouseModuleKind.MoldRack or LargeHouseModuleKind.ToolMold or
                LargeHouseModuleKind.IngotMold => stack.StackSize == 1 &&
                LargeUtilityFurniture.TryKind(stack, out var utility) && utility == kind,
            _ => false,
        },
        _ => false,
    };
}
