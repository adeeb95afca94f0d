/*
 * Builds the client-side meshes for a large forge. The metal work item is drawn by an embedded
 * vanilla ForgeContentsRenderer, whose private mesh field is reached through a Harmony field
 * reference. The coal bed is tessellated here from the block's coal shape. Update compares a
 * compact key of the work stack against the previous one and asks the vanilla renderer to
 * regenerate only when the key differs. It rebuilds the coal mesh only when fuel appears or the
 * burning state flips. Dispose releases both meshes, and Update throws once the object is
 * disposed.
 */
using System;
using System.Text.Json;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
namespace GondolaCableCar;

internal sealed class LargeForgeRenderMesh : IDisposable
{
    /// <summary>
    /// Gives read and write access to the vanilla renderer's private workItemMeshRef field. Metal
    /// and Dispose use it so the work-item mesh can be shared and freed from here.
    /// </summary>
    private static readonly AccessTools.FieldRef<ForgeContentsRenderer, MultiTextureMeshRef?> NativeMetal =
        AccessTools.FieldRefAccess<ForgeContentsRenderer, MultiTextureMeshRef?>("workItemMeshRef");
    private readonly ICoreClientAPI api;
    private readonly Block block;
    private readonly ForgeContentsRenderer native;
    private byte[]? geometry;
    private bool? coalBurning;
    private bool disposed;

    /// <summary>
    /// This is the vanilla renderer's current work-item mesh, read fresh each time, so callers
    /// never see a stale copy.
    /// </summary>
    internal MultiTextureMeshRef? Metal => NativeMetal(native);
    internal MultiTextureMeshRef? Coals { get; private set; }
    internal LargeForgeVisual Visual { get; private set; }

    internal LargeForgeRenderMesh(ICoreClientAPI api, Block block, LargeForgeVisual visual)
    {
        this.api = api;
        this.block = block;
        Visual = visual;
        native = new(block, new(0), api, new());
        // If the first build throws, anything already uploaded is released before the exception
        // propagates.
        try { Update(visual); } catch { Dispose(); throw; }
    }

    internal void Update(LargeForgeVisual visual)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        Visual = visual;
        var geometry = GeometryKey(visual.Stack);
        // The stack has changed when exactly one of the two keys is null, or when both exist and
        // their bytes differ. Going from one empty forge to another counts as unchanged.
        var changed = geometry is null
            ? this.geometry is not null
            : this.geometry is null || !geometry.AsSpan().SequenceEqual(this.geometry);
        // Only the stack and the regenerate flag come from this class. Every other argument is
        // passed as zero or false.
        native.SetContents(visual.Stack, 0, false, changed, 0);
        this.geometry = geometry;
        // With no fuel, the coal mesh and its cached burning state are dropped, so the next
        // fuelled update builds a fresh mesh.
        if (visual.Fuel <= 0)
        {
            Coals?.Dispose();
            Coals = null;
            coalBurning = null;
            return;
        }
        // The existing coal mesh is kept while its burning state still matches. Changes in fuel
        // amount alone never cause a rebuild.
        if (Coals is not null && coalBurning == visual.Burning) return;
        Coals?.Dispose();
        Coals = null;
        coalBurning = visual.Burning;
        // The shape path comes from the block's "coalshapeloc" attribute, resolved in the block's
        // domain. It is normalised to sit under "shapes/" and end in ".json".
        var location = AssetLocation.Create(block.Attributes["coalshapeloc"].AsString(), block.Code.Domain)
            .WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
        var shape = Shape.TryGet(api, location)?.Clone();
        // When the shape cannot be loaded, Coals stays null but coalBurning is already set. A
        // later update with the same burning state will therefore try again.
        if (shape is null) return;
        // A burning forge gets the "fuel-ember" texture and an unlit one gets "fuel-coal". The
        // clone is edited, so the cached shape keeps its own textures.
        shape.Textures["coal"] = block.Textures[visual.Burning ? "fuel-ember" : "fuel-coal"].Base.Clone();
        api.Tesselator.TesselateShape("large forge coals", shape, out MeshData data,
            new ShapeTextureSource(api, shape, location));
        Coals = api.Render.UploadMultiTextureMesh(data);
    }

    /// <summary>
    /// Produces a comparison key from the collectible, the stack size and the voxels attribute. All
    /// other attributes are left out, so stacks that differ only in those attributes give equal
    /// keys and cause no rebuild.
    /// </summary>
    internal static byte[]? GeometryKey(ItemStack? stack)
    {
        if (stack is null) return null;
        var value = stack.Item is not null
            ? new ItemStack(stack.Item, stack.StackSize)
            : new ItemStack(stack.Block!, stack.StackSize);
        var voxels = stack.Attributes.GetBytes("voxels");
        // Voxels are copied into the key only when the array is exactly 384 bytes. An array of any
        // other length is treated as if it were absent.
        if (voxels is { Length: 384 })
            value.Attributes.SetBytes("voxels", (byte[])voxels.Clone());
        return value.ToBytes();
    }

    /// <summary>
    /// Example: with fuel 1 the height is 0.6875, and with fuel 5 it is 0.6875 + 4/64 = 0.75.
    /// </summary>
    internal static float MetalHeight(float fuel) => 0.6875f + (fuel - 1f) / 64f;
    /// <summary>
    /// Example: fuel 1 gives 0. Fuel 5 gives 4/64 = 0.0625, which keeps the coal top 0.6875 below
    /// the metal height.
    /// </summary>
    internal static float CoalHeight(float fuel) => (fuel - 1f) / 64f;

    public void Dispose()
    {
        // The flag makes repeated Dispose calls do nothing. Setting the field to null stops a
        // second free of the mesh held by the vanilla renderer.
        if (disposed) return;
        disposed = true;
        NativeMetal(native)?.Dispose();
        NativeMetal(native) = null;
        Coals?.Dispose();
        Coals = null;
        geometry = null;
        coalBurning = null;
    }
}

/// <summary>
/// Moves single items between a player's slot and a large forge's fuel or work-item slot.
/// </summary>
internal static class LargeForgeTransfer
{
    /// <summary>
    /// One item goes from the personal slot into the forge. Items with a burn temperature above
    /// 1000 count as fuel and go to FuelSlot, and everything else goes to WorkItemSlot. In creative
    /// mode the player's stack is left untouched.
    /// </summary>
    internal static bool TryInsert(LargeNativeWorkplace owner, ItemSlot personal, bool creative = false)
    {
        if (owner.Native is not BlockEntityForge forge
            || personal?.Itemstack is not { StackSize: > 0 } stack || personal.Inventory?.TakeLocked == true) return false;
        var bytes = stack.ToBytes();
        var transferred = stack.Clone();
        var world = owner.Boundary.World;
        var fuel = transferred.Collectible.GetCombustibleProperties(world, transferred, null)?.BurnTemperature > 1000;
        var target = fuel ? forge.FuelSlot : forge.WorkItemSlot;
        if (personal == target) return false;
        var oldStack = target.Itemstack;
        var old = oldStack?.ToBytes();
        ItemStack? transfer;
        if (fuel)
        {
            // Above fuel level 4.5 the forge accepts no more fuel.
            if (forge.FuelLevel > 4.5f) return false;
            // Build the next state from a defensive copy.
            var copy = (BlockEntityForge)LargeNativeWorkplace.Restore(owner.Boundary.Api, owner.Boundary.CabinId, owner.Boundary.ModuleId, owner.Save()).Native;
            // Exactly one item has to move. Any other count rejects the insert.
            if (new DummySlot(transferred).TryPutInto(world, copy.FuelSlot) != 1) return false;
            transfer = copy.FuelSlot.Itemstack?.Clone();
        }
        else
        {
            var metal = transferred.Collectible.Attributes?.IsTrue("forgable") == true;
            var part = transferred.Collectible.FirstCodePart();
            if (oldStack is null)
            {
                // An empty work slot takes forgable items or items whose first code part is ingot,
                // metalplate or workitem, one at a time.
                if (!metal && part is not "ingot" and not "metalplate" and not "workitem") return false;
                transfer = transferred.Clone();
                transfer.StackSize = 1;
            }
            else
            {
                // Stacking onto an existing work item is limited to fewer than 4 items and to the
                // collectible's maximum stack size. The items must match, ignoring the usual stack
                // attributes, and forgable items never stack.
                if (metal || oldStack.StackSize >= 4 || oldStack.StackSize >= oldStack.Collectible.MaxStackSize
                    || !oldStack.Equals(world, transferred, GlobalConstants.IgnoredStackAttributes)) return false;
                transfer = oldStack.Clone();
                var oldTemperature = transfer.Collectible.GetTemperature(world, transfer);
                var temperature = transferred.Collectible.GetTemperature(world, transferred);
                // The new temperature is the count-weighted mean. Example: 2 items at 1000 plus
                // one at 400 gives (2000 + 400) / 3 = 800.
                transfer.Collectible.SetTemperature(world, transfer,
                    (oldTemperature * transfer.StackSize + temperature) / (transfer.StackSize + 1), true);
                transfer.StackSize++;
            }
        }
        // Both slots must still hold the same stack objects with the same serialized bytes as at
        // the start. Otherwise nothing is written.
        if (transfer is null || !Same(personal, stack, bytes) || !Same(target, oldStack, old)) return false;
        ItemStack? remaining = null;
        if (stack.StackSize > 1) { remaining = stack.Clone(); remaining.StackSize--; }
        if (!creative) personal.Itemstack = remaining;
        target.Itemstack = transfer;
        owner.Boundary.MarkChanged();
        // The forge slot is always marked dirty, even if marking the personal slot throws.
        try
        {
            if (!creative) personal.MarkDirty();
        }
        finally { target.MarkDirty(); }
        return true;
    }

    /// <summary>
    /// Moves one item from the forge's work slot into the player's slot, merging with what the
    /// player already holds. The merge is simulated on a copy first.
    /// </summary>
    internal static bool TryTake(LargeNativeWorkplace owner, ItemSlot personal)
    {
        if (owner.Native is not BlockEntityForge forge
            || personal?.Inventory is not { PutLocked: false } || forge.WorkItemStack is not { StackSize: > 0 } stack || personal == forge.WorkItemSlot) return false;
        var bytes = stack.ToBytes();
        var transferred = stack.Clone();
        transferred.StackSize = 1;
        var people = personal.Itemstack;
        var old = people?.ToBytes();
        if (!personal.CanHold(new DummySlot(transferred)) || personal.GetRemainingSlotSpace(transferred) < 1
            || !Same(forge.WorkItemSlot, stack, bytes)) return false;
        // The player's stack is cloned into a DummySlot, so the merge test cannot change the real
        // slot. The merged result is then committed as a whole.
        var receiving = new DummySlot(people?.Clone());
        if (new DummySlot(transferred.Clone()).TryPutInto(owner.Boundary.World, receiving, 1) != 1
            || !Same(personal, people, old) || !Same(forge.WorkItemSlot, stack, bytes)) return false;
        ItemStack? remaining = null;
        if (stack.StackSize > 1) { remaining = stack.Clone(); remaining.StackSize--; }
        forge.WorkItemSlot.Itemstack = remaining;
        personal.Itemstack = receiving.Itemstack;
        owner.Boundary.MarkChanged();
        try { personal.MarkDirty(); }
        finally { forge.WorkItemSlot.MarkDirty(); }
        return true;
    }

    /// <summary>
    /// An empty original needs only an empty slot. Otherwise the slot must hold that same instance,
    /// and its current bytes must equal the captured ones.
    /// </summary>
    private static bool Same(ItemSlot slot, ItemStack? original, byte[]? bytes) =>
        ReferenceEquals(slot.Itemstack, original)
        && (original is null || bytes.AsSpan().SequenceEqual(original.ToBytes()));
}
