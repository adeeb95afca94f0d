/*
 * Swaps each module selection box between its real pose and a hidden twin, depending on the
 * cabin's inventory, its variant, animal transport state and which winter mods are enabled.
 * OnTesselated snapshots the base behaviour's boxes and builds the twins, and RefreshVisibility
 * rebuilds the active array from that pair each time an inventory slot changes. On the server, the
 * refresh first moves any upper-bay stack whose lower slot is empty down into that lower slot.
 * RemapSelectionForAccessories briefly exposes the full array and retargets the player's selection
 * by code, and RestoreSelectionAfterAccessories must receive its result to undo that.
 */
#nullable enable

using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

// Hides module selection boxes that have nothing to attach to. A box is hidden when the cabin
// variant does not allow its point, when the holder it belongs to is empty, or when the
// inventory state rules it out. Winter attachment boxes are hidden unless the optional winter
// mods are enabled. Hidden boxes are moved far below the entity so they can never be looked
// at; every other box keeps the base behaviour's placement.
public sealed class EntityBehaviorGondolaSelectionBoxes
    : EntityBehaviorSelectionBoxes
{
    /// <summary>
    /// Carries what the restore step needs: the array that was active, the full array swapped in,
    /// the selection object that was changed and its previous index. CanonicalIndex is zero-based
    /// into CanonicalBoxes.
    /// </summary>
    internal sealed record CanonicalSelectionRemap(
        AttachmentPointAndPose[] ActiveBoxes,
        AttachmentPointAndPose[] CanonicalBoxes,
        EntitySelection EntitySelection,
        int OriginalSelectionBoxIndex,
        int CanonicalIndex
    );

    /// <summary>
    /// Parallel to inactiveSelectionBoxes, with the same length and order, so index i in one
    /// matches index i in the other; both stay null until the first tesselation.
    /// </summary>
    private AttachmentPointAndPose[]? allSelectionBoxes;
    private AttachmentPointAndPose[]? inactiveSelectionBoxes;
    /// <summary>
    /// Stops the repair from running again while it is still moving stacks, for example if marking
    /// a slot dirty leads back into RefreshVisibility.
    /// </summary>
    private bool repairingOrphanedUpperStorage;

    public EntityBehaviorGondolaSelectionBoxes(Entity entity) : base(entity)
    {
    }

    public override void OnTesselated()
    {
        base.OnTesselated();
        // Taken after the base has placed its boxes, so later reassignments of selectionBoxes
        // never lose the originals.
        allSelectionBoxes = selectionBoxes.ToArray();
        inactiveSelectionBoxes = allSelectionBoxes.Select(CreateInactiveSelectionBox).ToArray();
        RefreshVisibility();
    }

    public override void AfterInitialized(bool onFirstSpawn)
    {
        base.AfterInitialized(onFirstSpawn);
        if (entity is EntityGondolaCabin cabin) {
            InventoryBase? inventory = GondolaCabinModules.Inventory(cabin);
            if (inventory != null) {
                inventory.SlotModified += _ => RefreshVisibility();
            }
        }
    }

    internal void RefreshVisibility()
    {
        // Exits before the first tesselation, or when the entity is not a gondola cabin.
        if (allSelectionBoxes == null || inactiveSelectionBoxes == null
            || inactiveSelectionBoxes.Length != allSelectionBoxes.Length
            || entity is not EntityGondolaCabin cabin) {
            return;
        }
        InventoryBase? inventory = GondolaCabinModules.Inventory(cabin);
        // The repair runs before the checks below, so they see the stacks already moved down.
        RepairOrphanedUpperStorage(cabin, inventory);
        bool skiWinterAvailable = entity.Api.ModLoader.IsModEnabled("skiandsnowboard");
        bool forkedWinterAvailable = entity.Api.ModLoader.IsModEnabled("snowshoesforked");

        AttachmentPointAndPose[] active = new AttachmentPointAndPose[allSelectionBoxes.Length];
        for (int i = 0; i < allSelectionBoxes.Length; i++) {
            string code = allSelectionBoxes[i].AttachPoint?.Code ?? string.Empty;
            bool available;
            // A seat box shows only when the bay's lower slot holds a seat, and with no inventory
            // it stays hidden.
            if (GondolaCabinModules.TryGetSeatSelectionBay(code, out int seatBay)) {
                available = inventory != null
                    && GondolaCabinModules.IsSeat(inventory[GondolaCabinModules.LowerSlotIndex(seatBay)].Itemstack);
            }
            else if (GondolaCabinModules.IsToolAttachmentPoint(code)) {
                int slot = GondolaCabinModules.SlotIndex(code);
                // Rack guides share the rack slot's underside carrier hole.
                GondolaCabinModules.TryGetToolRackGroup(code, out int rack, out _, out _, out _);
                available = GondolaCabinModules.ToolTargetVisible(
                    GondolaCabinModules.IsSlotOccupied(cabin, rack),
                    GondolaCabinModules.IsSlotOccupied(cabin, slot));
            }
            else if (GondolaCabinModules.TryGetBay(code, out int bay, out bool upper)) {
                // A lower bay box stays visible unless a seat fills that lower slot, and it is
                // also shown when there is no inventory.
                available = upper
                    ? GondolaCabinModules.UpperTargetVisible(
                        GondolaCabinModules.IsUpperAvailable(cabin, bay),
                        GondolaCabinModules.IsUpperOccupied(cabin, bay))
                    : inventory == null || !GondolaCabinModules.IsSeat(
                        inventory[GondolaCabinModules.LowerSlotIndex(bay)].Itemstack);
            }
            else {
                int gearSlot = GondolaCabinModules.SlotIndex(code);
                int holder = GondolaCabinModules.HolderForGear(gearSlot);
                // A negative holder means the gear needs no holder, so its box always passes this
                // check.
                available = holder < 0
                    || GondolaCabinModules.IsSlotOccupied(cabin, holder)
                    || GondolaCabinModules.IsSlotOccupied(cabin, gearSlot);
            }
            // Applies to any code TryGetBay accepts, whichever branch decided above, and can only
            // turn availability off.
            if (GondolaCabinModules.TryGetBay(code, out int bayForAttachment, out bool upperBox)) {
                available &= GondolaAnimalTransport.PointAvailable(inventory, bayForAttachment, upperBox);
            }
            // All three conditions must hold. Otherwise the hidden twin at the same index is used,
            // so positions and selection indexes never shift.
            active[i] = available
                && GondolaCabinModules.VariantAllowsPoint(cabin.CabinVariant, code)
                && GondolaCabinModules.WinterAttachmentAvailable(code, skiWinterAvailable, forkedWinterAvailable)
                ? allSelectionBoxes[i] : inactiveSelectionBoxes[i];
        }
        selectionBoxes = active;
    }


    private void RepairOrphanedUpperStorage(EntityGondolaCabin cabin, InventoryBase? inventory)
    {
        // Runs only on the server, only with an inventory, and never nested.
        if (repairingOrphanedUpperStorage || cabin.Api.Side != EnumAppSide.Server || inventory == null) {
            return;
        }
        repairingOrphanedUpperStorage = true;
        try {
            for (int bay = 0; bay < GondolaCabinModules.KnownBayCount; bay++) {
                if (!GondolaCabinModules.HasBay(inventory, bay)) {
                    continue;
                }
                ItemSlot lower = inventory[GondolaCabinModules.LowerSlotIndex(bay)];
                ItemSlot upper = inventory[GondolaCabinModules.UpperSlotIndex(bay)];
                // Only an empty lower slot under a filled upper slot qualifies. For example, a bay
                // with nothing below and a stack above has that stack moved into the lower slot
                // and the upper slot cleared.
                if (!lower.Empty || upper.Empty) {
                    continue;
                }
                lower.Itemstack = upper.Itemstack;
                upper.Itemstack = null;
                upper.MarkDirty();
                lower.MarkDirty();
            }
        } finally {
            repairingOrphanedUpperStorage = false;
        }
    }

    private static AttachmentPointAndPose CreateInactiveSelectionBox(AttachmentPointAndPose original)
    {
        // Keep the point's orientation, but move its position far below the body on a tiny
        // element, so the inactive box can never be looked at.
        AttachmentPoint? point = original.AttachPoint;
        // A box without an attach point is returned unchanged, so it keeps its normal placement
        // even when inactive.
        if (point == null) {
            return original;
        }
        ShapeElement element = new() { Name = "Inactive gondola module selection", From = new double[] { 0, 0, 0 }, To = new double[] { 0.001, 0.001, 0.001 } };
        // Only PosY is offset. The code is kept so code lookups still resolve the hidden twin.
        AttachmentPoint hidden = new() { ParentElement = element, Code = point.Code, PosX = point.PosX, PosY = point.PosY - 160000, PosZ = point.PosZ, RotationX = point.RotationX, RotationY = point.RotationY, RotationZ = point.RotationZ };
        return new AttachmentPointAndPose { AttachPoint = hidden, CachedPose = original.CachedPose, AnimModelMatrix = original.AnimModelMatrix };
    }

    internal string? CodeAt(int selectionBoxIndex)
    {
        // Selection box indexes are one-based, so 3 reads boxes[2], and 0 yields null.
        int index = selectionBoxIndex - 1;
        // The full array is preferred, which gives the real box rather than a hidden twin.
        AttachmentPointAndPose[]? boxes = allSelectionBoxes ?? selectionBoxes;
        return boxes is not null && index >= 0 && index < boxes.Length
            ? boxes[index].AttachPoint?.Code : null;
    }

    internal CanonicalSelectionRemap? RemapSelectionForAccessories(
        EntityPlayer player,
        int selectionBoxIndex,
        string canonicalCode)
    {
        int index = selectionBoxIndex - 1, originalIndex = -1;
        EntitySelection? entitySelection = player.EntitySelection;
        // The index is range-checked against the currently active array.
        if (allSelectionBoxes is null || entitySelection is null || index < 0 || index >= selectionBoxes.Length) {
            return null;
        }
        // Takes the first box whose code matches exactly under ordinal comparison.
        int canonicalIndex = Array.FindIndex(allSelectionBoxes,
            box => string.Equals(box.AttachPoint?.Code, canonicalCode, StringComparison.Ordinal));
        if (canonicalIndex < 0) {
            return null;
        }
        AttachmentPointAndPose[] activeBoxes = selectionBoxes;
        AttachmentPointAndPose[] canonicalBoxes = allSelectionBoxes;
        originalIndex = entitySelection.SelectionBoxIndex;
        selectionBoxes = canonicalBoxes;
        // Converts back to one-based, so canonicalIndex 4 becomes 5.
        entitySelection.SelectionBoxIndex = canonicalIndex + 1;
        return new CanonicalSelectionRemap(activeBoxes, canonicalBoxes, entitySelection, originalIndex,
            canonicalIndex);
    }

    internal void RestoreSelectionAfterAccessories(CanonicalSelectionRemap? remap)
    {
        if (remap is null) {
            return;
        }
        remap.EntitySelection.SelectionBoxIndex = remap.OriginalSelectionBoxIndex;
        // The active array is put back only if nothing replaced selectionBoxes in the meantime. A
        // RefreshVisibility run in between keeps its fresher array.
        if (selectionBoxes == remap.CanonicalBoxes) {
            selectionBoxes = remap.ActiveBoxes;
        }
    }

    public override string PropertyName() => "gondolaselectionboxes";
}
