/*
 * Packs a large workplace module into one transport item and rebuilds it from that item. Prepare
 * checks the module's saved "workplace" tree against its paid furniture stack and restores the
 * native workplace. It then moves each pending output return into the caller's queue and writes a
 * format, a kind, a receipt stripped of StateKey and the saved native state onto a new package
 * stack. TryUnpack reads those attributes back and rechecks the receipt. Restore accepts either
 * such a package or a bare receipt carrying StateKey, and requires matching kind, block identity
 * and an empty output queue. Firepits skip the block-code comparison throughout.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

// A native workplace is moved as receipt + opaque cloned interior.
internal static class LargeWorkplaceCarry
{
    /// <summary>
    /// IsPackage requires both this code and the ItemLargeWorkplacePackage class, so another item
    /// with the same code is not treated as a package.
    /// </summary>
    internal static readonly AssetLocation PackageCode =
        new("gondolacablecar", "packed-large-workplace");
    /// <summary>
    /// These attribute names are written on the package by Prepare and read by TryUnpack and
    /// Restore: the saved native tree, the furniture stack, the kind as an int, and a format number
    /// of which only 1 is accepted.
    /// </summary>
    internal const string StateKey = "gondolacablecar:largeWorkplace";
    internal const string ReceiptKey = "gondolacablecar:workplaceReceipt";
    internal const string KindKey = "gondolacablecar:workplaceKind";
    internal const string FormatKey = "gondolacablecar:workplaceFormat";
    internal const string FirepitFuelReceipt = "gondolacablecar:firepitFuelReceipt";

    /// <summary>
    /// Ten kinds are allowed here; the pickup path handles more kinds, such as Seat, Table and
    /// Container, that are never packaged.
    /// </summary>
    internal static bool Supported(LargeHouseModuleKind kind) => kind is
        LargeHouseModuleKind.Anvil or LargeHouseModuleKind.Forge or
        LargeHouseModuleKind.Firepit or LargeHouseModuleKind.Bloomery or
        LargeHouseModuleKind.Quern or LargeHouseModuleKind.Oven or
        LargeHouseModuleKind.MoldRack or LargeHouseModuleKind.ToolMold or
        LargeHouseModuleKind.IngotMold or
        LargeHouseModuleKind.CableExtruder;
    internal static bool IsPackage(ItemStack? stack) => stack is not null && stack.StackSize > 0 &&
        stack.Collectible is ItemLargeWorkplacePackage && stack.Collectible.Code == PackageCode;

    // Exactly one opaque clone plus a validated inert receipt. Attributes = trusted originals only.
    internal static bool TryUnpack(IWorldAccessor world, ItemStack stack,
        out ItemStack? receipt, out LargeHouseModuleKind kind)
    {
        // Seat is not a Supported kind, so the out value left on a failed unpack never passes
        // Supported.
        receipt = null; kind = LargeHouseModuleKind.Seat;
        // A valid package is a single item of format 1 whose state entry is a real TreeAttribute.
        if (!IsPackage(stack) || stack.StackSize != 1 ||
            stack.Attributes.GetInt(FormatKey) != 1 ||
            stack.Attributes.GetTreeAttribute(StateKey) is not TreeAttribute)
            return false;
        // A missing kind reads as -1 and is rejected by Supported unless it names one of the
        // listed kinds.
        kind = (LargeHouseModuleKind)stack.Attributes.GetInt(KindKey, -1);
        if (!Supported(kind)) return false;
        // The receipt is resolved on a clone, not on the stack stored in the package's attributes.
        var r = stack.Attributes.GetItemstack(ReceiptKey)?.Clone();
        // A receipt carrying StateKey or ReceiptKey is refused, so a package or loaded furniture
        // cannot hide inside another package.
        if (r is null || !r.ResolveBlockOrItem(world) || !LargeWorkplacePickup.ReceiptMatches(kind, r) ||
            r.Attributes.HasAttribute(StateKey) || r.Attributes.HasAttribute(ReceiptKey)) return false;
        receipt = r;
        return true;
    }

    /// <summary>
    /// Every mismatch throws InvalidDataException; on success the returned package carries the
    /// state, and the caller's queued list has gained any drained outputs.
    /// </summary>
    internal static ItemStack Prepare(ICoreAPI api, Guid cabin, LargeHouseModule module,
        List<ItemStack> queued)
    {
        if (!Supported(module.Kind) || module.State.GetTreeAttribute("workplace") is not TreeAttribute s)
            throw new InvalidDataException("Large workplace has no complete native state.");
        var receipt = module.State.GetItemstack("furnitureItem")?.Clone();
        if (receipt is null || !receipt.ResolveBlockOrItem(api.World) || !LargeWorkplacePickup.ReceiptMatches(module.Kind, receipt))
            throw new InvalidDataException("Large workplace has no matching paid furniture.");
        // The state tree is cloned, so restoring and draining never alter the module's own State.
        var native = LargeNativeWorkplace.Restore(api, cabin, module.Id, (TreeAttribute)s.Clone());
        // Restore the same fresh two-piece mold form the shop registered; its native metal-free
        // match predicate deliberately does not distinguish recipes.
        if (native.Native is Vintagestory.GameContent.BlockEntityIngotMold mold && mold.MoldLeft is { } molds)
        {
            // For an ingot mold the receipt becomes a one-item copy of the left mold stack rather
            // than the stored furniture item.
            receipt = molds.Clone(); receipt.StackSize = 1;
        }
        // A firepit receipt is four firewood rather than a block, so only its kind is compared.
        if (native.Kind != module.Kind ||
            (module.Kind != LargeHouseModuleKind.Firepit &&
             native.Boundary.Block.Code != LargeUtilityFurniture.Canonical(api, receipt)?.Code))
            throw new InvalidDataException("Large workplace state and furniture identity disagree.");
        // The package item must be registered under PackageCode.
        if (api.World.GetItem(PackageCode) is not ItemLargeWorkplacePackage item)
            throw new InvalidDataException("Large workplace transport package is unavailable.");
        // Permit output drained before serialization in this same server transaction to become normal
        // inventory/ground drops despite the transferred furniture needing transport capacity.
        while (native.Boundary.TryTakeFirstReturn(out var output)) queued.Add(output!);
        receipt.Attributes.RemoveAttribute(StateKey); // receipt = inert legacy furniture, no hidden inventory
        var package = new ItemStack(item);
        package.Attributes.SetInt(FormatKey, 1);
        package.Attributes.SetInt(KindKey, (int)module.Kind);
        package.Attributes.SetItemstack(ReceiptKey, receipt);
        package.Attributes[StateKey] = native.Save();
        return package;
    }

    /// <summary>
    /// The incoming stack is either a package, checked by TryUnpack and then by canonical code
    /// against expected, or a bare receipt checked only by ReceiptMatches.
    /// </summary>
    internal static LargeNativeWorkplace Restore(ICoreAPI api, Guid cabin, Guid module,
        LargeHouseModuleKind kind, Block expected, ItemStack incoming)
    {
        var accepted = IsPackage(incoming)
            ? TryUnpack(api.World, incoming, out var receipt, out var packaged) &&
              packaged == kind && (kind == LargeHouseModuleKind.Firepit ||
              LargeUtilityFurniture.Canonical(api, receipt!)?.Code == expected.Code)
            : LargeWorkplacePickup.ReceiptMatches(kind, incoming);
        // StateKey is read from incoming itself, which for a package is the tree Prepare saved.
        if (!Supported(kind) || !accepted ||
            incoming.Attributes.GetTreeAttribute(StateKey) is not TreeAttribute s)
            throw new InvalidDataException("Invalid carried Large workplace.");
        var candidate = LargeNativeWorkplace.Restore(api, cabin, module, (TreeAttribute)s.Clone());
        // Because && binds tighter than ||, the block-code check is skipped only for firepits,
        // while a nonempty PendingReturns queue rejects every kind.
        if (candidate.Kind != kind || (kind != LargeHouseModuleKind.Firepit &&
            candidate.Boundary.Block.Code != expected.Code || candidate.Boundary.PendingReturns.Count != 0))
            throw new InvalidDataException("Carried Large workplace identity or output queue is invalid.");
        return candidate;
    }
}
