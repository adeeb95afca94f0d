/*
 * Turns the stored state of mobile firepit and forge modules into checked, cached display records,
 * and moves a native forge's fuel and heat forward across elapsed game hours.
 * LargeForgeDisplay.Project flattens a BlockEntityForge into a small tree whose keys and ranges
 * match what LargeForgeVisual.Read checks. The two display views walk the current placements and
 * call the matching Read for each one. They reuse earlier results while revisions are unchanged.
 * LargeForgeProcessing reaches private forge fields through Harmony references, and Initialize
 * must seed the timestamp before Advance runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal sealed record LargeFirepitVisual(LargeHouseModulePlacement Placement, BlockFirepit Block, ItemStack Stack, bool Output, bool Fuel, int Temperature = 0)
{
    internal static LargeFirepitVisual? Read(ICoreAPI api, LargeHouseModulePlacement placement, ITreeAttribute state)
    {
        var code = state.GetString("block", "");
        // A firepit is shown only when the module is a firepit and its stored code passes
        // ValidFirepitDisplayCode. The code must also resolve to a BlockFirepit. Any failure
        // yields null rather than a partial record.
        if (placement.Kind != LargeHouseModuleKind.Firepit || !EntityLargeGondolaCabin.ValidFirepitDisplayCode(code) || api.World.GetBlock(new AssetLocation(code)) is not BlockFirepit block) return null;
        ItemStack? stack = null;
        if (state.HasAttribute("content"))
        {
            var source = state.GetItemstack("content", null)?.Clone();
            // Content must be a single stack that resolves. A stack of 2 or an unknown code
            // rejects the whole firepit, not just its content.
            if (source == null || !source.ResolveBlockOrItem(api.World) || source.StackSize != 1) return null;
            stack = LargeFirepitAppearance.DisplayStack(api.World, source);
        }
        // Temperature is clamped, so a stored 2500 shows as 2000 and a negative value as 0.
        // Missing flags read as false.
        return new(placement, block, stack, state.GetBool("output"), state.GetBool("fuel"), Math.Clamp(state.GetInt("temperature"), 0, 2000));
    }
}

/// <summary>
/// Caches firepit visuals for one layout and one state tree. LargeForgeDisplayView repeats the same
/// logic for forges.
/// </summary>
internal sealed class LargeFirepitDisplayView
{
    private long revision = -1L;
    private IReadOnlyList<LargeHouseModulePlacement>? layout;
    private ITreeAttribute? tree;
    private Dictionary<Guid, (long Revision, LargeHouseModulePlacement Placement, LargeFirepitVisual? Visual)> entries = [];
    private IReadOnlyList<LargeFirepitVisual> visuals = Array.Empty<LargeFirepitVisual>();
    internal IReadOnlyList<LargeFirepitVisual> Read(ICoreAPI api, IReadOnlyList<LargeHouseModulePlacement> current, ITreeAttribute? state)
    {
        var candidate = state?.GetLong("revision", -1L) ?? -1L;
        // The whole result is reused only when the same layout list and tree objects come back
        // with the same top-level revision. Edits made inside the same tree object are seen only
        // if that revision changes.
        if (ReferenceEquals(layout, current) && ReferenceEquals(tree, state) && candidate == revision) return visuals;
        layout = current; tree = state; revision = candidate;
        var next = new Dictionary<Guid, (long, LargeHouseModulePlacement, LargeFirepitVisual?)>();
        var values = new List<LargeFirepitVisual>();
        // A candidate of 0 or more means state was non-null, since a null state gives -1. A tree
        // with another version or more than 512 modules yields an empty list.
        if (candidate >= 0L && state!.GetInt("version") == 1 && state.GetTreeAttribute("modules") is { Count: <= 512 } modules)
        {
            foreach (var placement in current)
            {
                if (placement.Kind != LargeHouseModuleKind.Firepit) continue;
                // Module entries are keyed by the placement Guid in N format, which is 32 hex
                // digits without hyphens.
                var child = modules.GetTreeAttribute(placement.Id.ToString("N"));
                if (child == null || child.GetLong("revision", -1L) < 0L) continue;
                var itemRevision = child.GetLong("revision");
                // A placement whose own revision and placement value are unchanged keeps its
                // earlier visual. This includes a cached null, so an invalid entry is not parsed
                // again until its revision moves.
                LargeFirepitVisual? visual = entries.TryGetValue(placement.Id, out var prior) && prior.Revision == itemRevision && prior.Placement == placement
                    ? prior.Visual : LargeFirepitVisual.Read(api, placement, child);
                next.Add(placement.Id, (itemRevision, placement, visual));
                if (visual != null) values.Add(visual);
            }
        }
        // The cache is rebuilt from scratch on each pass, so placements that have left the layout
        // drop out of it.
        entries = next; visuals = values.AsReadOnly(); return visuals;
    }
}

internal static class LargeForgeDisplay
{
    private static readonly AccessTools.FieldRef<BlockEntityForge, bool> Burning = AccessTools.FieldRefAccess<BlockEntityForge, bool>("burning");
    private static readonly AccessTools.FieldRef<BlockEntityForge, float> Oxygen = AccessTools.FieldRefAccess<BlockEntityForge, float>("extraOxygenRate");
    internal static TreeAttribute Project(BlockEntityForge forge)
    {
        var result = new TreeAttribute();
        // These clamps match the ranges LargeForgeVisual.Read accepts, so a projected fuel or
        // oxygen value never fails its range check.
        result.SetFloat("fuel", Math.Clamp(forge.FuelLevel, 0F, 16F));
        result.SetBool("burning", Burning(forge));
        result.SetFloat("oxygen", Math.Clamp(Oxygen(forge), 0F, 4F));
        var fuel = forge.FuelSlot.Itemstack;
        // Fuel details are written only while a fuel stack exists and the burn rate is positive,
        // which keeps the division finite. For example, FuelLevel 8, oxygen 1 and BurnRate 2 give
        // 8 / 2 / 2 = 2 hours.
        if (fuel != null && forge.BurnRate > 0F) { result.SetString("fuelCode", fuel.Collectible.Code.ToString()); result.SetBool("fuelBlock", fuel.Block != null); result.SetFloat("fuelHours", forge.FuelLevel / (1F + Oxygen(forge)) / forge.BurnRate); }
        var work = forge.WorkItemStack;
        if (work != null)
        {
            // Copy the public temperature contract, not an arbitrary save tree.
            var item = work.Item != null ? new ItemStack(work.Item, work.StackSize) : new ItemStack(work.Block, work.StackSize);
            // Collectibles read body voxels from stack attributes; rigid submodels
            // make the same immutable data safely visible to clients.
            var voxels = work.Attributes.GetBytes("voxels");
            // Voxel arrays of any other length are dropped. The array is cloned so the projected
            // stack does not share it with the forge's work item.
            if (voxels is { Length: 384 }) item.Attributes.SetBytes("voxels", (byte[])voxels.Clone());
            var heat = work.Attributes.GetTreeAttribute("temperature");
            if (heat != null)
            {
                var temperature = heat.GetFloat("temperature");
                // A missing cooldown speed falls back to 90. If any of the three values is NaN or
                // infinite, the temperature block is left out and the stack is shown without heat
                // data.
                var cooldown = heat.GetFloat("cooldownSpeed", 90F);
                var changed = heat.GetDouble("temperatureLastUpdate");
                if (float.IsFinite(temperature) && float.IsFinite(cooldown) && double.IsFinite(changed))
                {
                    var attribute = new TreeAttribute();
                    attribute.SetFloat("temperature", temperature);
                    attribute.SetDouble("temperatureLastUpdate", changed);
                    attribute.SetFloat("cooldownSpeed", cooldown);
                    item.Attributes["temperature"] = attribute;
                }
            }
            result.SetItemstack("metal", item);
        }
        return result;
    }
}

internal sealed record LargeForgeVisual(LargeHouseModulePlacement Placement, ItemStack? Stack, float Fuel, bool Burning, string? FuelCode = null, bool FuelBlock = false, float FuelHours = 0F, float Oxygen = 0F)
{
    internal static LargeForgeVisual? Read(ICoreAPI api, LargeHouseModulePlacement placement, ITreeAttribute state)
    {
        var fuel = state.GetFloat("fuel", -1F);
        // Only the game:forge block code is accepted. Fuel outside 0 to 16 rejects the forge, and
        // that includes the -1 default for a missing key.
        if (placement.Kind != LargeHouseModuleKind.Forge || placement.BlockCode != "game:forge"
            || !float.IsFinite(fuel) || fuel < 0F || fuel > 16F) return null;
        ItemStack? stack = null;
        if (state.HasAttribute("metal"))
        {
            stack = state.GetItemstack("metal", null)?.Clone();
            // The metal stack must resolve and hold between 1 and its collectible's max stack
            // size.
            if (stack == null || !stack.ResolveBlockOrItem(api.World) || stack.StackSize <= 0 || stack.StackSize > stack.Collectible.MaxStackSize) return null;
        }
        var hours = state.GetFloat("fuelHours");
        if (!float.IsFinite(hours) || hours < 0F) return null;
        var oxygen = state.GetFloat("oxygen");
        if (!float.IsFinite(oxygen) || oxygen < 0F || oxygen > 4F) return null;
        // fuelCode stays null when absent and is not resolved against the world here.
        return new(placement, stack, fuel, state.GetBool("burning"), state.GetString("fuelCode"), state.GetBool("fuelBlock"), hours, oxygen);
    }
}

/// <summary>
/// Caches forge visuals in the same way as LargeFirepitDisplayView, but keeps only forge placements
/// and builds each one with LargeForgeVisual.Read.
/// </summary>
internal sealed class LargeForgeDisplayView
{
    private long revision = -1L;
    private IReadOnlyList<LargeHouseModulePlacement>? layout;
    private ITreeAttribute? tree;
    private Dictionary<Guid, (long Revision, LargeHouseModulePlacement Placement, LargeForgeVisual? Visual)> entries = [];
    private IReadOnlyList<LargeForgeVisual> visuals = Array.Empty<LargeForgeVisual>();
    internal IReadOnlyList<LargeForgeVisual> Read(ICoreAPI api, IReadOnlyList<LargeHouseModulePlacement> current, ITreeAttribute? state)
    {
        var candidate = state?.GetLong("revision", -1L) ?? -1L;
        if (ReferenceEquals(layout, current) && ReferenceEquals(tree, state) && candidate == revision) return visuals;
        layout = current; tree = state; revision = candidate;
        var next = new Dictionary<Guid, (long, LargeHouseModulePlacement, LargeForgeVisual?)>();
        var values = new List<LargeForgeVisual>();
        if (candidate >= 0L && state!.GetInt("version") == 1 && state.GetTreeAttribute("modules") is { Count: <= 512 } modules)
        {
            foreach (var placement in current)
            {
                if (placement.Kind != LargeHouseModuleKind.Forge) continue;
                var child = modules.GetTreeAttribute(placement.Id.ToString("N"));
                if (child == null || child.GetLong("revision", -1L) < 0L) continue;
                var itemRevision = child.GetLong("revision");
                var visual = entries.TryGetValue(placement.Id, out var prior) && prior.Revision == itemRevision && prior.Placement == placement
                    ? prior.Visual : LargeForgeVisual.Read(api, placement, child);
                next.Add(placement.Id, (itemRevision, placement, visual));
                if (visual != null) values.Add(visual);
            }
        }
        entries = next; visuals = values.AsReadOnly(); return visuals;
    }
}

internal static class LargeForgeProcessing
{
    private static readonly AccessTools.FieldRef<BlockEntityForge, double> LastHours = AccessTools.FieldRefAccess<BlockEntityForge, double>("lastTickTotalHours");
    private static readonly AccessTools.FieldRef<BlockEntityForge, float> PartialFuel = AccessTools.FieldRefAccess<BlockEntityForge, float>("partialFuelConsumed");
    private static readonly AccessTools.FieldRef<BlockEntityForge, bool> Burning = AccessTools.FieldRefAccess<BlockEntityForge, bool>("burning");
    private static readonly AccessTools.FieldRef<BlockEntityForge, float> Oxygen = AccessTools.FieldRefAccess<BlockEntityForge, float>("extraOxygenRate");
    /// <summary>
    /// Binds the forge's private 200 ms tick method as a delegate, so Advance can replay it one
    /// slice at a time.
    /// </summary>
    private static readonly Action<BlockEntityForge, float> NativeStep = AccessTools.Method(typeof(BlockEntityForge), "OnCommonTick200ms").CreateDelegate<Action<BlockEntityForge, float>>();
    internal static float Air(BlockEntityForge forge) => Oxygen(forge);
    internal static void RestoreAir(BlockEntityForge forge, float value)
    {
        // The value must lie between 0 and the forge's MaxExtraHeatRate. Anything else throws
        // instead of being clamped.
        if (!float.IsFinite(value) || value < 0F || value > forge.MaxExtraHeatRate)
            throw new InvalidOperationException("Invalid saved mobile forge oxygen.");
        Oxygen(forge) = value;
    }
    /// <summary>
    /// Seeds the private last-tick timestamp that Advance measures elapsed time from. Advance
    /// throws if that timestamp is negative or not finite.
    /// </summary>
    internal static void Initialize(BlockEntityForge forge, double hours) => LastHours(forge) = hours;
    internal static bool Advance(LargeNativeWorkplace owner, double now)
    {
        var native = owner.Native;
        if (native is not BlockEntityForge forge || !double.IsFinite(now) || now < 0D) throw new ArgumentOutOfRangeException(nameof(now));
        var last = LastHours(forge);
        if (!double.IsFinite(last) || last < 0D) throw new InvalidOperationException("Invalid forge processing timestamp.");
        // When no time has elapsed, nothing changes and false is returned.
        if (now <= last) return false;
        var partial = PartialFuel(forge);
        if (!float.IsFinite(partial) || partial < 0F || partial > 1F) throw new InvalidOperationException("Invalid forge fuel state.");
        // Checks the live oxygen value against the same range that RestoreAir enforces.
        RestoreAir(forge, Oxygen(forge));
        if (Oxygen(forge) > 0F)
        {
            var steps = 0;
            // While extra air lasts, the native tick is replayed at boundaries 0.005 hours apart.
            // Each call allows at most 128 slices, or 0.64 hours, and a longer air transient
            // throws.
            while (LastHours(forge) < now && Oxygen(forge) > 0.000001F)
            {
                if (++steps > 128) throw new InvalidOperationException("Forge air transient exceeded its bounded work limit.");
                var boundary = Math.Min(now, LastHours(forge) + 0.005);
                owner.Boundary.AtHours(boundary, () => NativeStep(forge, 0.2F));
            }
            if (Oxygen(forge) <= 0.000001F) Oxygen(forge) = 0F;
            // If the air ran out before now, the call recurses to cover the rest of the interval.
            // Oxygen is now zero, so that pass takes the steady path below.
            owner.Boundary.MarkChanged(); if (LastHours(forge) < now) Advance(owner, now); return true;
        }
        var item = forge.WorkItemStack;
        var delta = now - last;
        var burnHours = 0D; var rate = forge.BurnRate; int ceiling = forge.MaxTemperature;
        // Available fuel is the whole items in the slot minus the part of the first item already
        // burnt. For example, 3 items with 0.4 consumed leave 2.6.
        var available = Math.Max(0F, forge.FuelSlot.StackSize - partial);
        if (Burning(forge) && available > 0D)
        {
            if (!float.IsFinite(rate) || rate <= 0F || ceiling <= 0) throw new InvalidOperationException("Invalid native forge fuel definition.");
            // Heating lasts for the elapsed time or until the fuel runs out, whichever is shorter.
            // With rate 2, delta 1 and 2.6 available, this gives min(1, 1.3) = 1 hour.
            burnHours = Math.Min(delta, available / rate);
        }
        if (burnHours > 0D && item != null)
        {
            float temperature = 0F;
            // The work item's temperature is read at the start of the interval.
            owner.Boundary.AtHours(last, () => temperature = item.Collectible.GetTemperature(owner.Boundary.World, item));
            if (temperature < ceiling)
            {
                // The item gains 1500 degrees per burning hour, capped at MaxTemperature. For
                // example, 200 degrees plus 1 hour gives 1700, or the ceiling if that is lower.
                var heated = (float)Math.Min(ceiling, (double)temperature + 1500D * burnHours);
                owner.Boundary.AtHours(last + burnHours, () => item.Collectible.SetTemperature(owner.Boundary.World, item, heated, true));
            }
            else owner.Boundary.AtHours(last + burnHours, () => { if (item.Collectible.GetTemperature(owner.Boundary.World, item) < ceiling) item.Collectible.SetTemperature(owner.Boundary.World, item, ceiling, true); });
        }
        if (Burning(forge))
        {
            // If the fuel lasts no longer than the burn, the slot is emptied, the partial fraction
            // is cleared and burning stops.
            if (available <= 0D || burnHours >= available / rate)
            {
                forge.FuelSlot.Itemstack = null; PartialFuel(forge) = 0F; Burning(forge) = false;
            }
            else
            {
                // Preserve a partial first item across populated batches rather than
                // destroying it or minting its complement at the next 200 ms point.
                var totalConsumed = partial + rate * burnHours;
                // Continuing the example, 0.4 + 2 * 1 = 2.4 is consumed. Two items leave the stack
                // and 0.4 carries over as partial fuel.
                var destroyed = (int)Math.Floor(totalConsumed);
                forge.FuelSlot.Itemstack.StackSize -= destroyed;
                PartialFuel(forge) = (float)(totalConsumed - destroyed);
            }
        }
        // When heating stopped before now, the temperature is read again under the boundary at
        // now, so the item is evaluated at the end of the interval.
        if (item != null && burnHours < delta)
            owner.Boundary.AtHours(now, () => item.Collectible.GetTemperature(owner.Boundary.World, item));
        // The timestamp moves to now whether or not anything burned.
        LastHours(forge) = now; owner.Boundary.MarkChanged(); return true;
    }
}
