using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>
/// The selection boxes of a small cabin: each attachment point's box is shown only while it can be
/// used (SmallCabinModules.SelectionVisible); a hidden box is swapped for a copy far below the
/// cabin, so every index keeps naming the same point.
/// </summary>
public sealed class EntityBehaviorSmallCabinSelection : EntityBehaviorSelectionBoxes
{
    private AttachmentPointAndPose[]? allSelectionBoxes;
    private AttachmentPointAndPose[]? inactiveSelectionBoxes;

    public EntityBehaviorSmallCabinSelection(Entity entity) : base(entity) { }

    public override string PropertyName() => "smallcabinselection";

    public override void OnTesselated()
    {
        base.OnTesselated();
        allSelectionBoxes = selectionBoxes.ToArray();
        inactiveSelectionBoxes = allSelectionBoxes.Select(Inactive).ToArray();
        RefreshVisibility();
    }

    internal void RefreshVisibility()
    {
        if (allSelectionBoxes is null || inactiveSelectionBoxes is null || entity is not EntitySmallGondolaCabin cabin) return;
        InventoryBase? inventory = cabin.GetBehavior<EntityBehaviorSmallCabinAccessories>()?.Inventory;
        selectionBoxes = allSelectionBoxes.Select((box, i) =>
            inventory is not null && SmallCabinModules.SelectionVisible(box.AttachPoint?.Code ?? string.Empty, inventory, cabin.Rustic)
                ? box : inactiveSelectionBoxes[i]).ToArray();
    }

    /// <summary>The attachment point code of a selection box index (counted from 1), or null.</summary>
    internal string? CodeAt(int selectionBoxIndex)
    {
        int index = selectionBoxIndex - 1;
        var boxes = allSelectionBoxes ?? selectionBoxes;
        return boxes is not null && index >= 0 && index < boxes.Length ? boxes[index].AttachPoint?.Code : null;
    }

    /// <summary>
    /// Points the entity selection at the box of the inventory slot until the handle is disposed,
    /// so the base accessory handling acts on that slot; null when no box belongs to the slot.
    /// </summary>
    internal IDisposable? Remap(EntitySelection? selection, int inventorySlot)
    {
        var boxes = allSelectionBoxes ?? selectionBoxes;
        if (selection is null || boxes is null) return null;
        int box = Array.FindIndex(boxes, b => SmallCabinModules.InventorySlot(b.AttachPoint?.Code ?? string.Empty) == inventorySlot);
        if (box < 0) return null;
        return new SelectionRemap(selection, box + 1);
    }

    private sealed class SelectionRemap : IDisposable
    {
        private readonly EntitySelection selection;
        private readonly int original;
        internal SelectionRemap(EntitySelection selection, int index)
        {
            this.selection = selection;
            original = selection.SelectionBoxIndex;
            selection.SelectionBoxIndex = index;
        }
        public void Dispose() => selection.SelectionBoxIndex = original;
    }

    private static AttachmentPointAndPose Inactive(AttachmentPointAndPose original)
    {
        if (original.AttachPoint is not { } point) return original;
        ShapeElement element = new() { Name = "Inactive small cabin selection", From = new double[] { 0, 0, 0 }, To = new double[] { 0.001, 0.001, 0.001 } };
        AttachmentPoint hidden = new() { ParentElement = element, Code = point.Code, PosX = point.PosX, PosY = point.PosY - 160000, PosZ = point.PosZ, RotationX = point.RotationX, RotationY = point.RotationY, RotationZ = point.RotationZ };
        return new AttachmentPointAndPose { AttachPoint = hidden, CachedPose = original.CachedPose, AnimModelMatrix = original.AnimModelMatrix };
    }
}
