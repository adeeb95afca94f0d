/*
 * Handles placing a held furniture or workplace stack into a cabin's large-house layout on the
 * server, and defines the binary wire format for pickup requests. TryPlace checks the slot and
 * caller, works out a module kind from the stack (unwrapping a carry package first), and applies
 * per-kind rules for cell, rotation, clearance and stacking. It then builds an attribute tree with
 * footprint, support height, descriptors and saved workplace state, and commits it through
 * furnishings.TryPlace against the caller's revision. The stack is consumed only after the commit
 * succeeds and only if it is unchanged since the checks began.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar
{
/// <summary>
/// One instance serves a single cabin id and its furnishings, and runs at most one placement at a
/// time.
/// </summary>
sealed class LargeWorkplacePlacement(ICoreAPI api, Guid cabin, LargeHouseFurnishing furnishings)
{
    /// <summary>
    /// Set just before the try block and cleared in finally, so a TryPlace call made while another
    /// is still running returns false at the first check.
    /// </summary>
    private bool placing;
    /// <summary>
    /// Returns true and the new module id only when the furnishings accept the module; every false
    /// return leaves module as Guid.Empty. Rotation is in quarter turns, and upper asks for a
    /// stacked or raised position.
    /// </summary>
    internal bool TryPlace(ItemSlot source, LargeHouseCell cell, int rotation, long revision, bool creative, out Guid module, bool upper = false)
    {
        module = Guid.Empty;
        // The revision must equal the furnishings' current revision, so a request built against an
        // older layout fails. Rotation must be 0 to 3, and a locked or empty inventory slot is
        // refused.
        if (placing || api.Side != EnumAppSide.Server || cabin == Guid.Empty || revision < 0 || revision == long.MaxValue || furnishings.Revision != revision || source?.Inventory is null || source.Inventory.TakeLocked || source.Itemstack is not ItemStack item || item.StackSize <= 0 || rotation is < 0 or > 3 || !LargeHouseLayout.CanPlace(cell)) return false;
        // The required value is how many items one module uses up; only the firewood branch raises
        // it, to 4.
        Block factoryBlock = null; LargeHouseModuleKind kind; int required = 1;
        bool package = LargeWorkplaceCarry.IsPackage(item); ItemStack modelItem = item; int level = upper ? 1 : 0;
        LargeHouseModuleKind packedKind = LargeHouseModuleKind.Seat;
        if (package)
        {
            // A package wraps another stack and records the kind it was packed as; this is checked
            // against the resolved kind further down.
            if (!LargeWorkplaceCarry.TryUnpack(api.World, item, out ItemStack carried, out packedKind)) return false;
            modelItem = carried;
        }
        // The first matching test decides the kind. Anvil and forge match only the exact game
        // types, not subclasses. The bloomery and firepit branches use fixed blocks rather than
        // the held block.
        if (LargeSeatFurniture.IsSeat(modelItem)) kind = LargeHouseModuleKind.Seat;
        else if (LargeToolRackFurniture.IsRack(modelItem)) kind = LargeHouseModuleKind.ToolRack;
        else if (LargeLampFurniture.IsLamp(modelItem)) { kind = LargeHouseModuleKind.Lamp; factoryBlock = LargeLampFurniture.Canonical(api, modelItem, cell); }
        else if (LargeContainerFurniture.IsContainer(modelItem)) { kind = LargeHouseModuleKind.Container; factoryBlock = modelItem.Block; }
        else if (GondolaRadioCompatibility.Available && LargeRadioFurniture.IsRadio(modelItem)) { kind = LargeHouseModuleKind.Radio; factoryBlock = LargeRadioFurniture.Canonical(api, modelItem.Block); }
        else if (modelItem.Block?.Code?.Domain == "game" && modelItem.Block.GetType() == typeof(Vintagestory.GameContent.BlockAnvil)) { kind = LargeHouseModuleKind.Anvil; factoryBlock = modelItem.Block; }
        else if (modelItem.Block?.Code?.Domain == "game" && modelItem.Block.GetType() == typeof(Vintagestory.GameContent.BlockForge)) { kind = LargeHouseModuleKind.Forge; factoryBlock = modelItem.Block; }
        else if (LargeBellowsFurniture.IsBellows(modelItem)) { kind = LargeHouseModuleKind.Bellows; factoryBlock = LargeBellowsFurniture.Canonical(api, modelItem); }
        else if (LargeTableFurniture.IsTable(modelItem)) { kind = LargeHouseModuleKind.Table; factoryBlock = modelItem.Block; }
        else if (LargeBloomeryFurniture.IsBase(modelItem)) { kind = LargeHouseModuleKind.Bloomery; factoryBlock = api.World.GetBlock(new AssetLocation("game:bloomerybase-north")); }
        else if (LargeBloomeryFurniture.IsChimney(modelItem)) { kind = LargeHouseModuleKind.BloomeryChimney; factoryBlock = modelItem.Block; }
        else if (LargeUtilityFurniture.TryKind(modelItem, out kind)) { factoryBlock = LargeUtilityFurniture.Canonical(api, modelItem); }
        else if (modelItem.Collectible.Code?.ToString() == "game:firewood" && modelItem.Collectible is Vintagestory.GameContent.ItemFirewood) { kind = LargeHouseModuleKind.Firepit; required = 4; factoryBlock = api.World.GetBlock(new AssetLocation("game:firepit-cold")); }
        else if (LargeBedFurniture.IsBed(modelItem) && LargeBedFurniture.TryParts(api, modelItem.Block, out Vintagestory.GameContent.BlockBed bedBottom, out Vintagestory.GameContent.BlockBed bedTop)) { kind = LargeHouseModuleKind.Bed; factoryBlock = bedBottom; }
        else return false;
        if (kind == LargeHouseModuleKind.ToolRack)
        {
            // Racks mount only on rack-mount cells at ground level, and their rotation comes from
            // the wall, not from the request.
            if (!LargeHouseWallFixtures.RackMount(cell) || upper || LargeToolRackFurniture.DisplayRack(api, LargeToolRackFurniture.Code(modelItem)) is null) return false;
            rotation = LargeHouseWallFixtures.Rotation(cell);
        }
        else if (kind == LargeHouseModuleKind.Lamp)
        {
            // Lamps need a mountable cell that is not a rack mount. Torch holders are also refused
            // where the cell takes lanterns only.
            if (!LargeHouseWallFixtures.CanMount(cell) || LargeHouseWallFixtures.RackMount(cell) || upper || factoryBlock is null) return false;
            if (LargeTorchHolderFurniture.IsHolder(modelItem) && LargeHouseLightMounts.LanternOnly(cell)) return false;
            TreeAttribute lamp = LargeLampFurniture.Appearance(modelItem);
            if (!LargeLampFurniture.ValidAppearance(lamp.GetString("material"), lamp.GetString("lining"), lamp.GetString("glass"))) return false;
            rotation = LargeHouseWallFixtures.Rotation(cell);
        }
        else if (!LargeHouseLayout.CanFurnish(cell)) return false;
        // A seat-only cell takes only a ground-level seat, which is always turned to rotation 3.
        if (LargeHouseLayout.SeatOnly(cell) && (kind != LargeHouseModuleKind.Seat || upper)) return false;
        if (LargeHouseLayout.SeatOnly(cell)) rotation = 3;
        if (kind == LargeHouseModuleKind.Bellows)
        {
            // Because && binds tighter than ||, only a crude bellows with no durability left is
            // refused by the last clause. Next to a forge, the bellows faces it from the opposite
            // side: a forge at rotation 1 gives (1 + 2) % 4 = 3.
            if (upper || factoryBlock is null || modelItem.Block.Variant["material"] == "crude" && modelItem.Collectible.GetRemainingDurability(modelItem) <= 0) return false;
            if (LargeBellowsFurniture.TryForge(furnishings.Placements, cell, out LargeHouseModulePlacement working)) rotation = (working.Rotation + 2) % 4;
        }
        // A package must unwrap to the kind it was packed as, holding exactly the required count
        // (4 for firewood, 1 otherwise).
        if (package && (kind != packedKind || modelItem.StackSize != required)) return false;
        if (upper && !LargeContainerFurniture.Stackable(kind) && kind != LargeHouseModuleKind.BloomeryChimney) return false;
        if (kind == LargeHouseModuleKind.BloomeryChimney)
        {
            // A chimney must be upper, sit over a bloomery base, and have at least 1.625 of
            // clearance; it takes the base's rotation.
            if (!upper || !LargeBloomeryFurniture.TryBase(furnishings.Placements, cell, out LargeHouseModulePlacement below) || LargeHouseLayout.Clearance(cell) < 1.625) return false;
            rotation = below.Rotation;
        }
        if (kind == LargeHouseModuleKind.Bloomery && LargeHouseLayout.Clearance(cell) < 1.625) return false;
        if (kind == LargeHouseModuleKind.Radio && (factoryBlock is null || !LargeRadioFurniture.Fits(factoryBlock))) return false;
        if (LargeContainerFurniture.Stackable(kind))
        {
            string type = kind == LargeHouseModuleKind.Container ? LargeContainerFurniture.Type(modelItem) : null;
            if (kind == LargeHouseModuleKind.Container && (!LargeContainerFurniture.ValidType(type) || !LargeContainerFurniture.Fits(factoryBlock, type))) return false;
            double stackHeight = LargeContainerFurniture.StackHeight(factoryBlock, type);
            // For an upper placement, the stack level is recomputed and must be 1 to 7. The height
            // of what lies below is added before comparing against the cell's stack clearance.
            if (upper) { level = LargeContainerFurniture.NextLevel(furnishings.Placements, cell); if (level < 1 || level > 7) return false; stackHeight += LargeContainerFurniture.SupportHeight(furnishings.Placements, api, cell, level); }
            double allowed = LargeContainerFurniture.StackClearance(cell);
            // The 1e-7 margin lets a height that equals the clearance, apart from float rounding,
            // still fit.
            if (stackHeight > allowed + .0000001) return false;
        }
        else if (kind == LargeHouseModuleKind.Seat)
        {
            // The seat's top is the highest Y2 of its boxes; a seat with no boxes counts as height
            // 0.
            double top = 0; foreach (Cuboidf b in LargeSeatFurniture.Boxes(modelItem.Collectible)) top = Math.Max(top, b.Y2);
            if (top > LargeHouseLayout.Clearance(cell) + .0000001) return false;
        }
        else if (kind is LargeHouseModuleKind.Radio or LargeHouseModuleKind.Bed or LargeHouseModuleKind.Anvil or LargeHouseModuleKind.Forge or LargeHouseModuleKind.Firepit or LargeHouseModuleKind.Bellows or LargeHouseModuleKind.Table or LargeHouseModuleKind.Quern or LargeHouseModuleKind.Oven or LargeHouseModuleKind.ToolMold or LargeHouseModuleKind.IngotMold or LargeHouseModuleKind.CableExtruder)
        {
            // Collision boxes are used first and selection boxes as the fallback; the top must fit
            // under the cell clearance.
            double top = 0; foreach (Cuboidf b in factoryBlock.CollisionBoxes ?? factoryBlock.SelectionBoxes ?? Array.Empty<Cuboidf>()) top = Math.Max(top, b.Y2);
            if (top > LargeHouseLayout.Clearance(cell) + .0000001) return false;
        }
        // A package is taken as one item whatever it holds; a loose stack gives up the required
        // count.
        int quantity = package ? 1 : required;
        bool rackLike = kind is LargeHouseModuleKind.Seat or LargeHouseModuleKind.ToolRack;
        // This parses as (non-seat, non-rack kind with no block) or (survival mode with too few
        // items); either one refuses.
        if (!rackLike && factoryBlock is null || !creative && item.StackSize < quantity) return false;
        placing = true;
        try
        {
            // The serialized snapshot is compared again just before commit, so any change to the
            // stack during the build aborts without consuming it.
            byte[] original = item.ToBytes(); Guid localModule = Guid.NewGuid();
            TreeAttribute attributes = new();
            if (upper) attributes.SetInt("stackLevel", level);
            IReadOnlyList<Cuboidf> boxes = kind == LargeHouseModuleKind.Seat ? LargeSeatFurniture.Boxes(modelItem.Collectible) : kind == LargeHouseModuleKind.Container ? LargeContainerFurniture.Boxes(factoryBlock, LargeContainerFurniture.Type(modelItem)) : factoryBlock?.CollisionBoxes ?? factoryBlock?.SelectionBoxes ?? Array.Empty<Cuboidf>();
            // Width and depth are twice the largest distance of any box edge from the block centre
            // 0.5. For example, X from 0.2 to 0.9 gives max(0.3, 0.4) * 2 = 0.8.
            float width = 0, depth = 0; foreach (Cuboidf b in boxes) { width = Math.Max(width, 2 * Math.Max(Math.Abs(b.X1 - .5f), Math.Abs(b.X2 - .5f))); depth = Math.Max(depth, 2 * Math.Max(Math.Abs(b.Z1 - .5f), Math.Abs(b.Z2 - .5f))); }
            // Empty boxes, or boxes reaching past the block, fall back to a full 1-block
            // footprint.
            if (width <= 0 || width > 1) width = 1; if (depth <= 0 || depth > 1) depth = 1;
            // Odd rotations turn the module sideways, so width and depth swap.
            if (rotation % 2 == 1) (width, depth) = (depth, width);
            attributes.SetFloat("footprintWidth", width); attributes.SetFloat("footprintDepth", depth);
            // A chimney rests 1 block up, an upper stackable item rests on whatever is below its
            // level, and ground placements start at 0. The top height adds the tallest box, or 1
            // when there are none.
            double support = kind == LargeHouseModuleKind.BloomeryChimney ? 1 : upper ? LargeContainerFurniture.SupportHeight(furnishings.Placements, api, cell, level) : 0;
            double topHeight = support + boxes.Select(b => (double)b.Y2).DefaultIfEmpty(1).Max();
            if (!LargeContainerFurniture.FitsNeighbours(api, furnishings.Placements, cell, rotation, kind, support, topHeight, width, depth)) return false;
            if (kind == LargeHouseModuleKind.Seat) attributes["seat"] = LargeSeatFurniture.Descriptor(modelItem.Collectible.Code.ToString());
            else if (kind == LargeHouseModuleKind.ToolRack) attributes["largeRack"] = LargeToolRackFurniture.Descriptor(LargeToolRackFurniture.Code(modelItem));
            else if (kind == LargeHouseModuleKind.Lamp) { attributes["workplace"] = new TreeAttribute { ["block"] = new StringAttribute(factoryBlock.Code.ToString()) }; attributes["lampAppearance"] = LargeLampFurniture.Appearance(modelItem); }
            else if (kind is LargeHouseModuleKind.Bed or LargeHouseModuleKind.Bellows or LargeHouseModuleKind.Table or LargeHouseModuleKind.BloomeryChimney) attributes["workplace"] = new TreeAttribute { ["block"] = new StringAttribute(factoryBlock.Code.ToString()) };
            else if (kind == LargeHouseModuleKind.Radio) attributes["workplace"] = new TreeAttribute { ["block"] = new StringAttribute(factoryBlock.Code.ToString()) };
            else
            {
                // A fresh workplace is built from a clone sized to the required count. A stack
                // carrying the largeWorkplace attribute, for a kind that supports it, restores its
                // saved workplace state instead.
                ItemStack legacyFurniture = modelItem.Clone(); legacyFurniture.StackSize = required;
                if (kind == LargeHouseModuleKind.Container && LargeLabeledChest.IsChest(factoryBlock) && legacyFurniture.Attributes.GetTreeAttribute("gccChestLabel") is ITreeAttribute label) attributes["gccChestLabel"] = label.Clone();
                LargeNativeWorkplace workplace = LargeWorkplaceCarry.Supported(kind) && item.Attributes.HasAttribute("gondolacablecar:largeWorkplace") ? LargeWorkplaceCarry.Restore(api, cabin, localModule, kind, factoryBlock, item) : new(api, cabin, localModule, kind, factoryBlock, legacyFurniture);
                // A new firepit starts with the consumed firewood (4 pieces) as its fuel. A
                // restored one keeps its saved fuel.
                if (kind == LargeHouseModuleKind.Firepit && !item.Attributes.HasAttribute("gondolacablecar:largeWorkplace")) ((Vintagestory.GameContent.BlockEntityFirepit)workplace.Native).fuelSlot.Itemstack = legacyFurniture.Clone();
                attributes["workplace"] = workplace.Save();
                if (kind == LargeHouseModuleKind.Container) attributes.SetString("containerType", LargeContainerFurniture.Type(legacyFurniture));
            }
            // The stored furniture item drops the workplace marker, because that state now lives
            // under the "workplace" attribute. A newly fuelled firepit is flagged with a fuel
            // receipt.
            ItemStack furniture = modelItem.Clone(); furniture.StackSize = required;
            if (kind == LargeHouseModuleKind.Table) attributes["largeRack"] = LargeToolRackFurniture.Descriptor(factoryBlock.Code.ToString());
            furniture.Attributes.RemoveAttribute("gondolacablecar:largeWorkplace");
            if (kind == LargeHouseModuleKind.Firepit && !item.Attributes.HasAttribute("gondolacablecar:largeWorkplace")) furniture.Attributes.SetBool("gondolacablecar:firepitFuelReceipt", true);
            if (kind == LargeHouseModuleKind.Radio) furniture.Attributes["gccRadio"] = LargeRadioFurniture.InitialState(item);
            attributes.SetItemstack("furnitureItem", furniture);
            LargeHouseModule placed = new(localModule, kind, cell, rotation, upper, attributes);
            // The slot must still hold the same stack object with identical bytes, and the
            // furnishings must accept the module at the checked revision. Otherwise nothing is
            // consumed.
            if (source.Itemstack != item || !item.ToBytes().SequenceEqual(original) || !furnishings.TryPlace(placed, revision)) return false;
            if (!creative)
            {
                // Creative placements never consume items or mark the slot dirty; a slot emptied
                // here is cleared to null.
                item.StackSize -= quantity; if (item.StackSize == 0) source.Itemstack = null;
            }
            module = localModule; if (!creative) source.MarkDirty(); return true;
        }
        finally { placing = false; }
    }
}

internal readonly record struct LargeWorkplacePlacementRequest(Guid Cabin, long Revision, LargeHouseCell Cell, int Rotation, bool Upper = false);

internal readonly record struct LargeWorkplacePickupRequest(Guid Cabin, Guid Module, long LayoutRevision);

internal static class LargeWorkplacePickupWire
{
    internal const int Take = 7651;
    /// <summary>
    /// Layout is 41 bytes: a tag byte of 1, cabin Guid at bytes 1-16, module Guid at 17-32, and the
    /// revision as little-endian Int64 at 33-40. The Guid span constructor in TryRead reads back
    /// the same byte order that TryWriteBytes writes.
    /// </summary>
    internal static byte[] Encode(LargeWorkplacePickupRequest request)
    {
        byte[] bytes = new byte[1 + 16 + 16 + sizeof(long)];
        bytes[0] = 1;
        request.Cabin.TryWriteBytes(bytes.AsSpan(1, 16));
        request.Module.TryWriteBytes(bytes.AsSpan(17, 16));
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(33), request.LayoutRevision);
        return bytes;
    }
    internal static bool TryRead(byte[]? bytes, out LargeWorkplacePickupRequest request)
    {
        request = default;
        // Anything other than exactly 41 bytes with tag 1 is rejected before any field is read.
        if (bytes is null || bytes.Length != 1 + 16 + 16 + sizeof(long) || bytes[0] != 1) return false;
        request = new(new(bytes.AsSpan(1, 16)), new(bytes.AsSpan(17, 16)), System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(33)));
        // Empty ids and revisions outside 0 to long.MaxValue - 1 return false, matching TryPlace's
        // revision check; the request is still filled in when this returns false.
        return request.Cabin != Guid.Empty && request.Module != Guid.Empty && request.LayoutRevision is >= 0 and < long.MaxValue;
    }
}
}
