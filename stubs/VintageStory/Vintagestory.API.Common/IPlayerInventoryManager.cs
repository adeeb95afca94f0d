// Stand-in of the game's type Vintagestory.API.Common.IPlayerInventoryManager: a player's inventories.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common
{
    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        /// <summary>Sends the active hotbar slot to the other players (who see it held); the stand-in's client sees the inventory directly.</summary>
        void BroadcastHotbarSlot() { }
        int ActiveHotbarSlotNumber { get; set; }
        ItemSlot OffhandHotbarSlot { get; }
        EnumTool? ActiveTool => ActiveHotbarSlot?.Itemstack?.Collectible?.Tool;
        Dictionary<string, IInventory> Inventories { get; }
        IInventory GetOwnInventory(string className);
        IInventory GetHotbarInventory();
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
        IInventory GetInventory(string inventoryId) => inventoryId != null && Inventories.TryGetValue(inventoryId, out var inventory) ? inventory : null;
        IEnumerable<IInventory> InventoriesOrdered => Inventories.Values;
        ItemSlot MouseItemSlot => null;
        // An opened inventory joins the player's inventories until it is closed; the stand-in sends no packet.
        object OpenInventory(IInventory inventory) { Inventories[inventory.InventoryID] = inventory; return null; }
        object CloseInventory(IInventory inventory) { Inventories.Remove(inventory.InventoryID); return null; }
        void CloseInventoryAndSync(IInventory inventory) => CloseInventory(inventory);
    }
}
