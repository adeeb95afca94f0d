/*
 * Has InputCount slots: slot 0 is an IronSlot and slot 1 an output slot. Automated inserters push
 * only into slot 0 and only stacks it accepts; extractors pull from slot 1 on every face.
 */
namespace GondolaCableCar;

using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

/// <summary>
/// Wire block inventory: slot 0 accepts exactly iron ingots and slot 1 extracts
/// finished wire.
/// </summary>
public sealed class InventoryCableExtruder : InventoryGeneric {
    public InventoryCableExtruder(string id, ICoreAPI api) : base(CableExtruderProcess.InputCount, id, api) { }

    protected override ItemSlot NewSlot(int id)
        => id == 0 ? new IronSlot(this) : new ItemSlotOutput(this);

    /// <summary>
    /// Returning null refuses the push instead of routing it to the output slot.
    /// </summary>
    public override ItemSlot GetAutoPushIntoSlot(BlockFacing face, ItemSlot source)
        => this[0].CanHold(source) ? this[0] : null;

    public override ItemSlot GetAutoPullFromSlot(BlockFacing face)
        => this[1];

    /// <summary>Rejects a persisted inventory whose slot count is not two.</summary>
    public override void FromTreeAttributes(ITreeAttribute tree)
    {
        // A missing count reads as −1 and is rejected too.
        if (tree.GetInt("qslots", -1) != CableExtruderProcess.InputCount)
            throw new InvalidOperationException("Invalid cable extruder inventory size.");
        base.FromTreeAttributes(tree);
    }

    sealed class IronSlot : ItemSlot {
        public IronSlot(InventoryBase inventory) : base(inventory) { }
        /// <summary>
        /// Both direct placement and merging check the iron rule before the base slot rules.
        /// </summary>
        public override bool CanHold(ItemSlot source)
            => CableExtruderProcess.IsIron(source?.Itemstack) && base.CanHold(source);
        public override bool CanTakeFrom(ItemSlot source,
            EnumMergePriority priority = EnumMergePriority.AutoMerge)
            => CableExtruderProcess.IsIron(source?.Itemstack) && base.CanTakeFrom(source, priority);
    }
}
