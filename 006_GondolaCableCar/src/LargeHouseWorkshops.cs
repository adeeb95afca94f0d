/*
 * Runs revision-checked mutations of one workshop module's saved state. Each entry point refuses
 * the call if another mutation is running, the module is leased live, missing, of the wrong kind,
 * at a different StateRevision, or has no tree under StateKey. Otherwise it rebuilds a
 * LargeNativeWorkplace from that tree and applies one operation. It then writes the candidate's
 * Save() into a clone of the module state and commits it with TryUpdateState against the same
 * expected revision. Paths that touch a player's slot compare the stack's serialized bytes before
 * committing and put the slot back if the commit is refused.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>
/// Server mutation facade for native workshops owned by attached large houses. The package, not
/// a block entity, is authoritative: a native peer is restored only for one mutation, then its
/// bounded PBAE blob and coherent item image are committed through the immediate parent cabin.
/// </summary>
internal sealed class LargeHouseWorkshops
{
    /// <summary>
    /// Key of the subtree in module.State that holds the workplace image; commits replace only this
    /// key in a clone, so other keys of the module state carry over unchanged.
    /// </summary>
    internal const string StateKey = "workplace";
    private readonly ICoreAPI api;
    private readonly Guid cabinId;
    private readonly LargeHouseFurnishing furnishing;
    /// <summary>
    /// True only while a restore-operate-commit cycle runs, and reset in finally blocks; every
    /// entry point checks it, so a call made from inside an operation callback returns false
    /// instead of nesting on a state that is about to be replaced.
    /// </summary>
    private bool processing;

    public LargeHouseWorkshops(ICoreAPI api, Guid cabinId, LargeHouseFurnishing furnishing)
    {
        // Every Restore receives cabinId, so a non-server API or an empty cabin id is rejected
        // before any workplace can be built.
        if (api.Side != EnumAppSide.Server || cabinId == Guid.Empty) throw new ArgumentException("Invalid workshop owner.");
        this.api = api; this.cabinId = cabinId; this.furnishing = furnishing;
    }

    /// <summary>
    /// The wrapped operation cannot refuse, so the result depends only on the shared guards, the
    /// kind check and the commit.
    /// </summary>
    public bool TryMutate(Guid moduleId, long expectedRevision, Action<LargeNativeWorkplace> operation)
    {
        return TryExecute(moduleId, expectedRevision,
            candidate => { operation(candidate); return true; });
    }

    public bool TryStrikeAnvil(Guid moduleId, long expectedRevision, int x, int y, int z, int mode, float localPlayerYaw)
        => TryExecute(moduleId, expectedRevision, candidate =>
            LargeAnvilProcessing.TryStrike(candidate, x, y, z, mode, localPlayerYaw));

    // The raycast stack must exactly match the preminted identity. After the native hammer's
    // vanilla event/ownership/sound gates accept the strike, its complete post-hit state is
    // committed before applying the same one-item durability cost.
    internal bool TryStrikeAnvilWithTool(Guid moduleId, long expectedRevision, ItemSlot toolSlot, IPlayer player,
        int x, int y, int z, float localPlayerYaw, bool creative = false)
    {
        // This method runs its own cycle instead of TryExecute because the hammer slot must be
        // validated and damaged around the commit.
        if (processing || player is null) return false;
        ItemStack stack = toolSlot?.Itemstack;
        // The collectible must report the slot's tool as a hammer, the inventory must not be
        // take-locked, and the module must be a non-live anvil at the expected revision.
        if (stack is null || stack.StackSize <= 0 || stack.Collectible.GetTool(toolSlot) != EnumTool.Hammer ||
            toolSlot.Inventory?.TakeLocked == true || furnishing.IsLive(moduleId) ||
            !furnishing.TryGet(moduleId, out LargeHouseModule module) || module.Kind != LargeHouseModuleKind.Anvil ||
            module.StateRevision != expectedRevision || module.State.GetTreeAttribute(StateKey) is not TreeAttribute oldState) return false;
        processing = true;
        try
        {
            // Byte snapshot of the hammer stack, compared again just before the commit.
            byte[] oldStack = stack.ToBytes();
            // The hammer's current tool mode is read here and passed to the strike as its mode.
            int mode = stack.Collectible.GetToolMode(toolSlot, player, null);
            LargeNativeWorkplace candidate = LargeNativeWorkplace.Restore(api, cabinId, moduleId, oldState);
            if (candidate.Kind != module.Kind || !LargeAnvilProcessing.TryStrike(candidate, x, y, z, mode, localPlayerYaw)) return false;
            var state = (TreeAttribute)module.State.Clone(); state[StateKey] = candidate.Save();
            // The commit happens only if the slot still holds the same stack instance with
            // identical bytes, so a strike that altered or swapped the hammer stores nothing.
            if (toolSlot.Itemstack != stack || !oldStack.AsSpan().SequenceEqual(stack.ToBytes()) ||
                !furnishing.TryUpdateState(moduleId, expectedRevision, state)) return false;
            // Durability is charged only after a successful commit: one point per accepted strike,
            // and none in creative mode.
            if (!creative) stack.Collectible.DamageItem(api.World, player.Entity, toolSlot, 1);
            return true;
        }
        finally { processing = false; }
    }

    public bool TrySelectAnvilRecipe(Guid moduleId, long expectedRevision, int recipeId, IPlayer player = null)
        => TryExecute(moduleId, expectedRevision,
            candidate =>
            {
                // With no player, the recipe event is skipped and selection goes straight to
                // TrySelectRecipe.
                if (player != null)
                {
                    SmithingRecipe recipe = ApiAdditions.GetSmithingRecipes(api).Find(r => r.RecipeId == recipeId);
                    // The recipe must exist, the peer must be an anvil with a work item, and the
                    // event must accept the recipe for the player.
                    if (recipe is null || candidate.Native is not BlockEntityAnvil anvil ||
                        anvil.WorkItemStack is null ||
                        !api.Event.TriggerMatchesRecipe(player, recipe, new ItemSlot[] { new DummySlot(
                            (candidate.Save().GetItemstack("anvilInput") ?? anvil.WorkItemStack).Clone()) })) return false;
                }
                return LargeAnvilProcessing.TrySelectRecipe(candidate, recipeId);
            });

    public bool TryTakeAnvilWorkpiece(Guid moduleId, long expectedRevision)
        => TryExecute(moduleId, expectedRevision, LargeAnvilProcessing.TryTakeWorkpiece);

    internal bool TryRotateAnvilWorkpiece(Guid moduleId, long expectedRevision, bool counterClockwise)
        => TryExecute(moduleId, expectedRevision, candidate =>
            LargeAnvilProcessing.TryRotateWorkpiece(candidate, counterClockwise));

    internal bool TryPlaceAnvilWorkpiece(Guid moduleId, long expectedRevision, ItemSlot source,
        bool creative = false)
    {
        if (processing) return false;
        ItemStack expected = source?.Itemstack;
        if (expected is null || expected.StackSize <= 0 || source.Inventory?.TakeLocked == true ||
            furnishing.IsLive(moduleId) ||
            !furnishing.TryGet(moduleId, out LargeHouseModule module) ||
            module.Kind != LargeHouseModuleKind.Anvil || module.StateRevision != expectedRevision ||
            module.State.GetTreeAttribute(StateKey) is not TreeAttribute oldState) return false;
        // consumed records that the slot was changed and committed records a successful commit;
        // finally uses the pair to undo a slot change whose commit was refused.
        processing = true; bool committed = false; bool consumed = false;
        try
        {
            // Byte snapshot of the source stack, checked after the placement has run.
            byte[] oldStack = expected.ToBytes();
            LargeNativeWorkplace candidate = LargeNativeWorkplace.Restore(api, cabinId, moduleId, oldState);
            if (candidate.Kind != module.Kind ||
                !LargeAnvilProcessing.TryPlaceWorkpiece(candidate, expected)) return false;
            var state = (TreeAttribute)module.State.Clone();
            state[StateKey] = candidate.Save();
            ItemStack remainder = null;
            // The slot keeps a clone with one fewer item: a stack of 5 leaves 4, and a stack of 1
            // leaves the slot empty.
            if (expected.StackSize > 1) { remainder = expected.Clone(); remainder.StackSize--; }
            // Refuses if placement changed the source slot's instance or bytes, before the slot is
            // touched.
            if (source.Itemstack != expected || !oldStack.AsSpan().SequenceEqual(expected.ToBytes())) return false;
            // The slot is updated before the commit; if TryUpdateState refuses, finally restores
            // the original instance.
            if (!creative) { source.Itemstack = remainder; consumed = true; }
            committed = furnishing.TryUpdateState(moduleId, expectedRevision, state);
            if (!committed) return false;
            // MarkDirty runs only after a successful commit, so a refused placement never marks
            // the slot dirty.
            if (!creative) source.MarkDirty();
            return true;
        }
        finally
        {
            // Puts back the exact original stack instance when the slot was emptied or reduced but
            // nothing was committed.
            if (consumed && !committed) source.Itemstack = expected;
            processing = false;
        }
    }
    public bool TryIgnite(Guid moduleId, long expectedRevision, float serverElapsedSeconds)
        => TryExecute(moduleId, expectedRevision,
            candidate => LargeWorkshopIgnition.TryIgnite(candidate, serverElapsedSeconds));

    internal bool TryAdvanceOfflineFirepit(Guid moduleId, long expectedRevision, double totalHours,
        out LargeFirepitProcessing.Result? result, out LargeFirepitProcessing.Work work,
        int maxTransientSteps = 8192,
        int maxEvents = 2048,
        bool checkpointOnBudget = false)
    {
        // The outs are reset first, so every refusal returns a null result and default work.
        result = null; work = default;
        if (processing) return false;
        if (furnishing.IsLive(moduleId) || !furnishing.TryGet(moduleId, out LargeHouseModule module) ||
            module.Kind != LargeHouseModuleKind.Firepit || module.StateRevision != expectedRevision ||
            module.State.GetTreeAttribute(StateKey) is not TreeAttribute oldState) return false;
        processing = true;
        try
        {
            result = LargeFirepitProcessing.TryAdvance(api, cabinId, moduleId, oldState, totalHours, out LargeNativeWorkplace candidate,
                out work, maxTransientSteps, maxEvents, checkpointOnBudget);
            // With no elapsed time, the call counts as success and commits nothing, so the
            // revision stays at expectedRevision.
            if (result == LargeFirepitProcessing.Result.NoElapsedTime) return true;
            // Only Complete or Pending results with a candidate are committed; any other result
            // returns false and leaves module state unchanged.
            if (result is not LargeFirepitProcessing.Result.Complete and not LargeFirepitProcessing.Result.Pending || candidate is null) return false;
            var state = (TreeAttribute)module.State.Clone();
            state[StateKey] = candidate.Save();
            return furnishing.TryUpdateState(moduleId, expectedRevision, state);
        }
        finally { processing = false; }
    }

    // Returns use one complete native boundary: validate every stack, insert them into the
    // canonical workshop peer, then commit that package. Callers pre-mint the expected target and
    // remain unchanged when this refuses for mutation, stale ownership, or loss of live access.
    internal bool TryCollectReturn(Guid moduleId, long expectedRevision, ItemSlot target)
    {
        // The target must exist, be empty and belong to an inventory; the module's kind is checked
        // against the restored peer below.
        if (processing || target is null || !target.Empty || target.Inventory is null ||
            furnishing.IsLive(moduleId) || !furnishing.TryGet(moduleId, out LargeHouseModule module) ||
            module.StateRevision != expectedRevision || module.State.GetTreeAttribute(StateKey) is not TreeAttribute oldState) return false;
        processing = true; bool committed = false, inserted = false;
        try
        {
            LargeNativeWorkplace candidate = LargeNativeWorkplace.Restore(api, cabinId, moduleId, oldState);
            // Takes the first pending return from the restored boundary. The whole stack must fit
            // the target and must not exceed its own MaxStackSize, so a return is never split.
            if (candidate.Kind != module.Kind || !candidate.Boundary.TryTakeFirstReturn(out ItemStack stack) || stack is null ||
                !target.CanHold(new DummySlot(stack)) ||
                target.GetRemainingSlotSpace(stack) < stack.StackSize ||
                stack.Collectible.MaxStackSize < stack.StackSize) return false;
            // Saved after the take, so the committed image no longer lists that return.
            var state = (TreeAttribute)module.State.Clone(); state[StateKey] = candidate.Save();
            // The target is checked again before insertion, because code run since the first check
            // may have filled it.
            if (!target.Empty) return false;
            target.Itemstack = stack; inserted = true;
            committed = furnishing.TryUpdateState(moduleId, expectedRevision, state);
            if (!committed) return false;
            target.MarkDirty();
            return true;
        }
        finally
        {
            // An uncommitted insert empties the target again.
            if (inserted && !committed) target.Itemstack = null;
            processing = false;
        }
    }

    // Same package cycle for forge fuel, temperature, and advancing item processing.
    public bool TryAdvanceForge(Guid moduleId, long expectedRevision)
        => TryExecute(moduleId, expectedRevision, candidate =>
            candidate.Kind == LargeHouseModuleKind.Forge &&
            candidate.AdvanceForge(LargeBellowsFurniture.ForgeHours(furnishing, moduleId, api.World.Calendar.TotalHours)));

    /// <summary>
    /// Opens a live lease without running a cycle, so the processing flag stays clear; a successful
    /// open makes IsLive true, which blocks the other mutation paths.
    /// </summary>
    internal bool TryOpenLive(Guid moduleId, long expectedRevision, out LargeLiveWorkplace live)
    {
        live = null;
        if (processing || furnishing.IsLive(moduleId) || !furnishing.TryGet(moduleId, out LargeHouseModule module) ||
            module.StateRevision != expectedRevision || module.State.GetTreeAttribute(StateKey) is not TreeAttribute state) return false;
        LargeNativeWorkplace owner = LargeNativeWorkplace.Restore(api, cabinId, moduleId, state);
        if (owner.Kind != module.Kind) return false;
        // Before leasing, forge, container and bloomery peers are brought up to date on the
        // restored owner.
        if (owner.Kind == LargeHouseModuleKind.Forge)
            owner.AdvanceForge(LargeBellowsFurniture.ForgeHours(furnishing, moduleId, api.World.Calendar.TotalHours));
        if (owner.Kind == LargeHouseModuleKind.Container) owner.AdvanceContainerFood();
        if (owner.Kind == LargeHouseModuleKind.Bloomery) LargeBloomeryFurniture.Advance(owner);
        // The state factory builds the stored image from the advanced owner, so the catch-up is
        // part of what the lease records.
        if (!furnishing.TryAcquireLive(moduleId, expectedRevision, () =>
        {
            var next = (TreeAttribute)module.State.Clone(); next[StateKey] = owner.Save(); return next;
        }, out Guid token)) return false;
        // The live workplace keeps the lease token and the same owner instance that was advanced
        // above.
        live = new LargeLiveWorkplace(furnishing, moduleId, token, owner);
        return true;
    }

    // Reachable-chunk oven readiness is catch-up only; it never ignites or otherwise changes
    // heat state.
    internal bool PrepareOven(Guid id, long revision, out bool ready,
        ClimateCondition climate = null)
    {
        ready = false;
        if (processing || furnishing.IsLive(id) || !furnishing.TryGet(id, out LargeHouseModule module) ||
            module.Kind != LargeHouseModuleKind.Oven || module.StateRevision != revision ||
            module.State.GetTreeAttribute(StateKey) is not TreeAttribute state) return false;
        processing = true;
        try
        {
            LargeNativeWorkplace candidate = LargeNativeWorkplace.Restore(api, cabinId, id, state);
            // A supplied climate is used only if its temperature is finite; otherwise the boundary
            // keeps the climate it was restored with.
            if (climate is not null && float.IsFinite(climate.Temperature)) candidate.Boundary.Climate = climate;
            ready = LargeOvenProcessing.CatchUp(candidate, 128);
            var next = (TreeAttribute)module.State.Clone(); next[StateKey] = candidate.Save();
            // The state is committed whether or not ready is true, so catch-up progress persists;
            // a false return means only that the commit was refused.
            return furnishing.TryUpdateState(id, revision, next);
        }
        finally { processing = false; }
    }

    /// <summary>
    /// Shared cycle for the delegate-based operations; kind and precondition checks are left to
    /// each operation.
    /// </summary>
    private bool TryExecute(Guid moduleId, long expectedRevision, Func<LargeNativeWorkplace, bool> operation)
    {
        if (processing || furnishing.IsLive(moduleId) ||
            !furnishing.TryGet(moduleId, out LargeHouseModule module) ||
            module.StateRevision != expectedRevision ||
            module.State.GetTreeAttribute(StateKey) is not TreeAttribute oldState) return false;
        processing = true;
        try
        {
            LargeNativeWorkplace candidate = LargeNativeWorkplace.Restore(api, cabinId, moduleId, oldState);
            // An operation returning false discards the candidate, so nothing is committed and the
            // revision stays unchanged.
            if (candidate.Kind != module.Kind || !operation(candidate)) return false;
            var state = (TreeAttribute)module.State.Clone();
            state[StateKey] = candidate.Save();
            return furnishing.TryUpdateState(moduleId, expectedRevision, state);
        }
        finally
        {
            processing = false;
        }
    }

    /// <summary>
    /// Adds the live and revision checks to EmptyPickup; CanReleaseForPickup skips both and only
    /// requires that no cycle is running.
    /// </summary>
    public bool CanRemoveNormally(Guid moduleId, long expectedRevision)
    {
        if (processing || furnishing.IsLive(moduleId) ||
            !furnishing.TryGet(moduleId, out LargeHouseModule module) ||
            module.StateRevision != expectedRevision) return false;
        return EmptyPickup(module);
    }

    internal bool CanReleaseForPickup(Guid moduleId)
        => !processing && furnishing.TryGet(moduleId, out LargeHouseModule module) && EmptyPickup(module);

    // Inactive and always non-hot with verified empty inventory, return buffers and executable
    // work; unknown peers are refused.
    private bool EmptyPickup(LargeHouseModule module)
    {
        // A module without a workplace tree counts as not empty.
        if (module.State.GetTreeAttribute(StateKey) is not TreeAttribute state) return false;
        Guid moduleId = module.Id;
        LargeNativeWorkplace candidate = LargeNativeWorkplace.Restore(api, cabinId, moduleId, state);
        // Any pending return blocks pickup, whatever the peer type.
        if (candidate.Kind != module.Kind || candidate.Boundary.PendingReturns.Count != 0) return false;
        if (candidate.Native is BlockEntityAnvil anvil)
        {
            if (anvil.WorkItemStack is not null) return false;
            // Every voxel must be zero, so partly worked metal blocks pickup even with no work
            // item.
            foreach (byte v in anvil.Voxels) if (v != 0) return false;
            return true;
        }
        // Beyond IsHot, the saved native subtree's burning value must be 0.
        if (candidate.Native is BlockEntityForge forge) return !forge.IsHot && Empty(forge.Inventory) && state.GetTreeAttribute("native").GetInt("burning") == 0;
        // The firepit must not be burning, and its saved furnace temperature must be no higher
        // than the environment temperature.
        if (candidate.Native is BlockEntityFirepit pit) return !pit.IsBurning && Empty(pit.Inventory) && state.GetTreeAttribute("native").GetFloat("furnaceTemperature") <= pit.enviromentTemperature();
        if (candidate.Native is LargeNativeContainer container) return Empty(container.Inventory);
        if (candidate.Native is BlockEntityBloomery bloomery) return !bloomery.IsBurning && Empty(LargeBloomeryFurniture.Inventory(bloomery));
        if (candidate.Native is BlockEntityQuern quern) return Empty(quern.Inventory) && quern.GrindSpeed == 0;
        if (candidate.Native is BlockEntityCableExtruder extruder) return Empty(extruder.Inventory);
        if (candidate.Native is BlockEntityOven oven) return !oven.IsBurning && Empty(oven.Inventory) &&
            !LargeOvenProcessing.NeedsTick(candidate);
        if (candidate.Native is BlockEntityMoldRack or BlockEntityToolMold or BlockEntityIngotMold) return LargeMoldFurniture.Empty(candidate);
        // Peer types not listed above are refused.
        return false;
    }

    public bool TryRemoveEmpty(Guid moduleId, long expectedLayoutRevision, long expectedStateRevision,
        out LargeHouseModule removed)
    {
        removed = null;
        // The layout revision is checked before the state checks, and TryRemove receives the same
        // layout revision.
        if (furnishing.Revision != expectedLayoutRevision ||
            !CanRemoveNormally(moduleId, expectedStateRevision)) return false;
        return furnishing.TryRemove(moduleId, expectedLayoutRevision, out removed);
    }

    private static bool Empty(InventoryBase inventory)
    {
        // Returns false at the first occupied slot; an inventory with no slots counts as empty.
        foreach (ItemSlot slot in inventory) if (!slot.Empty) return false;
        return true;
    }
}
