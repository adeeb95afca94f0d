using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// The rift holds anything except soulbound gear.
    /// </summary>
    public class ItemSlotPocketRift : ItemSlot
    {
        /// <summary>
        /// The soulbound veto runs before the base rules in both overrides, so a soulbound source
        /// is refused whatever the base slot would allow.
        /// </summary>
        public ItemSlotPocketRift(InventoryBase inventory) : base(inventory) { }

        /// <summary>Vetoes soulbound stacks on incoming moves.</summary>
        public override bool CanHold(ItemSlot sourceSlot)
            => !SoulboundItems.IsSoulbound(sourceSlot?.Itemstack) && base.CanHold(sourceSlot);

        /// <summary>Same veto when taking from a slot that holds a soulbound stack.</summary>
        public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
            => !SoulboundItems.IsSoulbound(sourceSlot?.Itemstack) && base.CanTakeFrom(sourceSlot, priority);
    }
}
