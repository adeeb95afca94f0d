/*
 * Wraps a native bloomery block entity hosted as a furnished house module. Display turns its live
 * state into a tree snapshot, and ReadDisplay resolves that snapshot's stacks back. TryAdd feeds
 * items through the native TryAdd using a synthetic player that exposes only a copied hand slot,
 * charges the real source only after checking it is unchanged, and restores saved native state on
 * failure. TryTakeOutput advances any burn, then moves a single output unit into a target slot
 * after fingerprinting both sides. Private native members are reached through reflection delegates
 * bound once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace GondolaCableCar;

/// <summary>Native bloomery hosted as a furnished module: display snapshot, inserts and output.</summary>
internal static class LargeBloomeryFurniture
{
    /// <summary>
    /// Reflection accessors into the native bloomery's private inventory, tick method, burn window
    /// and ore capacity, bound once at type initialization so each call skips member lookup.
    /// </summary>
    static readonly AccessTools.FieldRef<BlockEntityBloomery, InventoryGeneric> InventoryField = AccessTools.FieldRefAccess<BlockEntityBloomery, InventoryGeneric>("bloomeryInv");
    static readonly System.Action<BlockEntityBloomery, float> Tick = AccessTools.Method(typeof(BlockEntityBloomery), "OnGameTick").CreateDelegate<System.Action<BlockEntityBloomery, float>>();
    static readonly AccessTools.FieldRef<BlockEntityBloomery, double> Start = AccessTools.FieldRefAccess<BlockEntityBloomery, double>("burningStartTotalDays");
    static readonly AccessTools.FieldRef<BlockEntityBloomery, double> Until = AccessTools.FieldRefAccess<BlockEntityBloomery, double>("burningUntilTotalDays");
    static readonly System.Func<BlockEntityBloomery, int> OreCapacity = AccessTools.Method(typeof(BlockEntityBloomery), "get_OreCapacity").CreateDelegate<System.Func<BlockEntityBloomery, int>>();

    internal static InventoryGeneric Inventory(BlockEntityBloomery native) => InventoryField(native);

    internal static TreeAttribute Display(BlockEntityBloomery native)
    {
        var tree = new TreeAttribute();
        tree.SetBool("bloomery", true);
        tree.SetBool("burning", native.IsBurning);
        // Fill sums slot 0, slot 1 scaled to 8 by ore capacity, and slot 2, capped at 14; with
        // sizes 4, 3 of capacity 6, and 1, that is 4 + 4 + 1 = 9.
        var inv = Inventory(native);
        // Thresholded phases make accepted fuel, ore and starter visible without
        // promising an exact internal count or an ore-specific appearance.
        tree.SetFloat("fill", System.Math.Min(14f, inv[0].StackSize + 8f * inv[1].StackSize / System.Math.Max(1, OreCapacity(native)) + inv[2].StackSize));
        // Glow converts days to hours and takes the nearer of burn start and burn end, so it ramps
        // up and down at the edges; 0.0005 days after start gives 0.012 hours times 250, which is
        // 3.
        var now = native.Api.World.Calendar.TotalDays;
        tree.SetInt("glow", native.IsBurning
            ? (int)System.Math.Clamp(System.Math.Min(24 * (now - Start(native)), 24 * (Until(native) - now)) * 250, 0, 250)
            : 0);
        // Empty slots write no key, which ReadDisplay then skips rather than rejects.
        for (var slot = 0; slot < 3; slot++)
        {
            var stack = inv[slot].Itemstack;
            if (stack is null) continue;
            // The copy carries only collectible and size; every other attribute of the live stack
            // is dropped unless re-added below.
            var copy = new ItemStack(stack.Collectible, stack.StackSize);
            // Preserve only finite positive units.
            if (float.IsFinite(stack.Attributes.GetFloat("units")) && stack.Attributes.GetFloat("units") > 0)
                copy.Attributes.SetFloat("units", stack.Attributes.GetFloat("units"));
            // Preserve the live temperature state for deterministic resync/reload.
            if (stack.Attributes.GetTreeAttribute("temperature") is { } state)
            {
                // Absent values fall back to 0, 90 and 0 before the finiteness check.
                var temp = state.GetFloat("temperature", 0);
                var cool = state.GetFloat("cooldownSpeed", 90);
                var updated = state.GetDouble("temperatureLastUpdate", 0);
                // A torn / tampered value here would crash an honest peer's
                // first post-reload heat tick; keep display state scalar only.
                if (float.IsFinite(temp) && float.IsFinite(cool) && double.IsFinite(updated))
                {
                    var temperature = new TreeAttribute();
                    // Keep only scalar display/cool state.
                    temperature.SetFloat("temperature", temp);
                    temperature.SetFloat("cooldownSpeed", cool);
                    temperature.SetDouble("temperatureLastUpdate", updated);
                    copy.Attributes["temperature"] = temperature;
                }
            }
            tree.SetItemstack("slot" + slot, copy);
        }
        return tree;
    }

    /// <summary>
    /// Returns an empty list when the tree is null, lacks the bloomery flag, or has no non-negative
    /// revision (a missing one reads as -1).
    /// </summary>
    internal static IReadOnlyList<ItemStack> ReadDisplay(ICoreAPI api, ITreeAttribute? tree)
    {
        var stacks = new List<ItemStack>();
        if (tree is null || !tree.GetBool("bloomery") || tree.GetLong("revision", -1) < 0) return stacks;
        for (var slot = 0; slot < 3; slot++)
        {
            if (!tree.HasAttribute("slot" + slot)) continue;
            // Resolve from a clone so the stored tree stays untouched.
            var stack = tree.GetItemstack("slot" + slot)?.Clone();
            // One bad slot, whether unresolvable or outside 1 to 512 items, discards the whole
            // snapshot instead of returning the stacks read so far.
            if (stack is null || stack.StackSize <= 0 || stack.StackSize > 512 ||
                !stack.ResolveBlockOrItem(api.World)) return [];
            stacks.Add(stack);
        }
        return stacks.AsReadOnly();
    }

    /// <summary>
    /// Requires the exact BlockBloomery type, so subclasses fail, plus the game domain and a
    /// bloomerybase- path prefix.
    /// </summary>
    internal static bool IsBase(ItemStack? stack) => stack?.StackSize > 0 &&
        stack.Block?.GetType() == typeof(BlockBloomery) &&
        stack.Block.Code?.Domain == "game" && stack.Block.Code.Path.StartsWith("bloomerybase-", System.StringComparison.Ordinal);
    /// <summary>
    /// The exact-type test rejects any Block subclass carrying that code.
    /// </summary>
    internal static bool IsChimney(ItemStack? stack) => stack?.StackSize > 0 &&
        // Exactly game:bloomerychimney.
        stack.Block?.GetType() == typeof(Block) && stack.Block.Code?.ToString() == "game:bloomerychimney";

    /// <summary>
    /// Accepts fuels burning at 1200 or more for over 30, or smeltables melting in [1000, 1500)
    /// with a smelted result; a melting point of exactly 1500 is refused, and a null stack yields
    /// false.
    /// </summary>
    internal static bool MayInsert(ItemStack? stack, IWorldAccessor world) => stack?.Collectible.GetCombustibleProperties(world, stack, null) is { } combustible &&
        (combustible.BurnTemperature >= 1200 && combustible.BurnDuration > 30 ||
         combustible.MeltingPoint is >= 1000 and < 1500 && combustible.SmeltedStack is not null);

    /// <summary>
    /// Finds the first lower, non-upper bloomery placement in the cell; below is default when none
    /// matches.
    /// </summary>
    internal static bool TryBase(IReadOnlyList<LargeHouseModulePlacement> layout, LargeHouseCell cell, out LargeHouseModulePlacement below)
    {
        foreach (var placement in layout)
            if (placement.Cell == cell && !placement.Upper && placement.Kind == LargeHouseModuleKind.Bloomery)
            {
                below = placement;
                return true;
            }
        below = default;
        return false;
    }

    /// <summary>
    /// True only when a base exists in the cell, its unit is furnished with a workplace tree, and
    /// the bloomery restored from that tree is not burning.
    /// </summary>
    internal static bool CanTakeChimney(ICoreAPI api, System.Guid cabin, LargeHouseFurnishing furnishings, LargeHouseCell cell) =>
        TryBase(furnishings.Placements, cell, out var below) && furnishings.TryGet(below.Id, out var unit) && unit.State.GetTreeAttribute("workplace") is TreeAttribute state &&
        LargeNativeWorkplace.Restore(api, cabin, unit.Id, state).Native is BlockEntityBloomery blank && !blank.IsBurning;

    /// <summary>
    /// Returns true only when this call ended a burn; false if not a bloomery or already idle.
    /// </summary>
    internal static bool Advance(LargeNativeWorkplace owner)
    {
        if (owner.Native is not BlockEntityBloomery native || !native.IsBurning) return false;
        // Advance a complete live burn and let native account for any
        // downtime overshoot.
        Tick(native, 0.1f);
        return !native.IsBurning;
    }

    /// <summary>
    /// Rejects a burning bloomery, a take-locked source, a quantity outside 1 to 5, or an empty
    /// hand.
    /// </summary>
    internal static bool TryAdd(LargeNativeWorkplace owner, ItemSlot source, bool creative, int quantity = 1)
    {
        if (owner.Native is not BlockEntityBloomery native || native.IsBurning || source.Inventory?.TakeLocked == true ||
            quantity is < 1 or > 5 || source.Itemstack is not { StackSize: > 0 } stack) return false;
        // Byte fingerprint of the source stack, compared after the native call to detect any
        // mutation of it.
        var original = stack.ToBytes();
        // Saved workplace state whose native subtree is the rollback target in the finally block.
        var before = owner.Save();
        var revision = owner.Boundary.Revision;
        // Publish an independent paid item without exposing the remainder of
        // the source hand slot to native code.
        var paid = new DummySlot(stack.Clone());
        // Any member other than the ActiveHotbarSlot getter throws, so native code cannot reach
        // other inventories.
        var player = NativePlayer.Create(Proxy<IPlayerInventoryManager>((m, _) =>
            m.Name == "get_" + nameof(IPlayerInventoryManager.ActiveHotbarSlot)
                ? paid
                : throw new System.InvalidOperationException("Unexpected native bloomery inventory access.")));
        var committed = false;
        try
        {
            // Validate the synthetic native path first; on rejection the
            // revision guard below rolls back any private mutation.
            if (!native.TryAdd(player, quantity)) return false;
            // Native takes from the paid copy, so the shrinkage is the price; a stack of 10 left
            // at 8 means 2 paid.
            var paidCount = stack.StackSize - paid.StackSize;
            // On any mismatch, committed stays false, so the finally block may roll the native
            // state back.
            if (paidCount < 1 || paidCount > quantity || source.Inventory?.TakeLocked == true ||
                !ReferenceEquals(stack, source.Itemstack) || !stack.ToBytes().AsSpan().SequenceEqual(original)) return false;
            committed = true;
            // Creative play skips the charge; a fully spent stack empties the slot.
            if (!creative) { stack.StackSize -= paidCount; if (stack.StackSize == 0) source.Itemstack = null; source.MarkDirty(); }
            return true;
        }
        finally
        {
            // Restores only when the attempt failed and the boundary revision moved, leaving
            // untouched state alone.
            if (!committed && owner.Boundary.Revision != revision)
                native.FromTreeAttributes(before.GetTreeAttribute("native")!, owner.Boundary.World);
        }
    }

    /// <summary>
    /// Moves one unit per call, never a whole stack.
    /// </summary>
    internal static bool TryTakeOutput(LargeNativeWorkplace owner, ItemSlot target)
    {
        if (owner.Native is not BlockEntityBloomery native || target.Inventory?.PutLocked == true) return false;
        // Advancing first lets a just-finished burn land its output; a still-burning bloomery
        // yields false.
        Advance(owner);
        if (native.IsBurning) return false;
        // Index 2 is read here as the output slot.
        var slot = Inventory(native)[2];
        if (slot.Itemstack is not { StackSize: > 0 } output) return false;
        var take = output.Clone();
        take.StackSize = 1;
        // Re-fingerprint the native output and destination immediately before
        // moving a copy. The reaction completes above; an observed change must
        // not be published over or committed as duplicated output.
        var destination = target.Itemstack;
        var destinationOriginal = destination?.ToBytes();
        var outputOriginal = output.ToBytes();
        // Trial the single-unit move into an independent copy of the destination.
        if (!target.CanHold(new DummySlot(take)) || target.GetRemainingSlotSpace(take) < 1) return false;
        // The merge happens in a detached copy, so the real target changes only after every check
        // below passes.
        var independent = new DummySlot(destination?.Clone());
        if (new DummySlot(take).TryPutInto(owner.Boundary.World, independent, 1) != 1 ||
            !ReferenceEquals(slot.Itemstack, output) || !output.ToBytes().AsSpan().SequenceEqual(outputOriginal) ||
            !ReferenceEquals(target.Itemstack, destination) ||
            (destination is not null && !destination.ToBytes().AsSpan().SequenceEqual(destinationOriginal))) return false;
        ItemStack? rest = null;
        // The remainder is a fresh clone one smaller, so 3 leaves 2; taking the last unit empties
        // the slot.
        if (output.StackSize > 1) { rest = output.Clone(); rest.StackSize--; }
        slot.Itemstack = rest;
        target.Itemstack = independent.Itemstack;
        owner.Boundary.MarkChanged();
        // Mark both slots dirty even if one refresh throws.
        try { target.MarkDirty(); } finally { slot.MarkDirty(); }
        return true;
    }

    /// <summary>
    /// Builds a DispatchProxy that routes every interface call to the delegate, with null argument
    /// arrays replaced by an empty one.
    /// </summary>
    private static T Proxy<T>(System.Func<MethodInfo, object[], object> call) where T : class
    {
        var proxy = System.Reflection.DispatchProxy.Create<T, PrivateProxy>();
        ((PrivateProxy)(object)proxy).Call = call;
        return proxy;
    }

    public class PrivateProxy : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// Assigned by Proxy right after creation, before any call can reach Invoke.
        /// </summary>
        internal System.Func<MethodInfo, object[], object> Call = null!;
        protected override object Invoke(MethodInfo m, object[] args) => Call(m, args ?? System.Array.Empty<object>());
    }

    // Uninitialized player that exposes only the supplied inventory manager.
    private sealed class NativePlayer : ServerPlayer, IPlayer
    {
        private IPlayerInventoryManager manager = null!;
        /// <summary>
        /// Never runs: Create uses GetUninitializedObject, which skips every constructor, leaving
        /// base ServerPlayer fields at their defaults.
        /// </summary>
        private NativePlayer() : base(null!, null!) { }
        internal static NativePlayer Create(IPlayerInventoryManager manager)
        {
            var player = (NativePlayer)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(NativePlayer));
            player.manager = manager;
            return player;
        }
        /// <summary>
        /// Because the class re-lists IPlayer, this hiding property becomes the interface's
        /// InventoryManager, so native code sees the proxy manager.
        /// </summary>
        public new IPlayerInventoryManager InventoryManager => manager;
    }
}
