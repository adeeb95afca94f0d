using Vintagestory.API.Common;

namespace UniversalDisplayLib
{
    /// <summary>A display slot: holds one item, and knows the display category of its surface.</summary>
    public class ItemSlotDisplay : ItemSlot
    {
        public string DisplayCategory;

        public ItemSlotDisplay(InventoryBase inventory, string displayCategory) : base(inventory)
        {
            DisplayCategory = displayCategory ?? "shelf";
            MaxSlotStackSize = 1;
        }
    }
}
