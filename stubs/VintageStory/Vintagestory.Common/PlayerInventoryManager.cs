// Stand-in of the game's type Vintagestory.Common.PlayerInventoryManager: a player's hotbar and backpack.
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

namespace Vintagestory.Common
{
    public class PlayerInventoryManager : IPlayerInventoryManager
    {
        public readonly InventoryGeneric Hotbar;
        public readonly InventoryGeneric Backpack;
        public Dictionary<string, IInventory> Inventories { get; } = new Dictionary<string, IInventory>();
        public int ActiveHotbarSlotNumber { get; set; }
        readonly string playerUid;
        readonly ICoreAPI api;
        public PlayerInventoryManager(string playerUid, ICoreAPI api)
        {
            this.playerUid = playerUid; this.api = api;
            Hotbar = new InventoryPlayerHotbar(11, GlobalConstants.hotBarInvClassName, playerUid, api);
            Backpack = new InventoryPlayerBackpacks(16, GlobalConstants.backpackInvClassName, playerUid, api);
            Inventories[Hotbar.InventoryID] = Hotbar; Inventories[Backpack.InventoryID] = Backpack;
            var character = new InventoryCharacter(GlobalConstants.characterInvClassName, playerUid, api);
            Inventories[character.InventoryID] = character;
        }
        /// <summary>Opening an inventory lists it among the player's and marks it opened by the player; closing undoes both.</summary>
        public object OpenInventory(IInventory inventory)
        {
            Inventories[inventory.InventoryID] = inventory;
            var player = api?.World?.PlayerByUid(playerUid);
            return player == null ? null : (inventory as InventoryBase)?.Open(player);
        }
        public object CloseInventory(IInventory inventory)
        {
            Inventories.Remove(inventory.InventoryID);
            var player = api?.World?.PlayerByUid(playerUid);
            return player == null ? null : (inventory as InventoryBase)?.Close(player);
        }
        public ItemSlot ActiveHotbarSlot => Hotbar[ActiveHotbarSlotNumber];
        /// <summary>The mouse cursor's slot: the host lets the held stack stand for the cursor, so it is the active hotbar slot.</summary>
        public ItemSlot MouseItemSlot => ActiveHotbarSlot;
        public ItemSlot OffhandHotbarSlot => Hotbar[10];
        public IInventory GetOwnInventory(string className) => Inventories.Values.FirstOrDefault(i => i.InventoryID.StartsWith(className + "-"));
        public IInventory GetHotbarInventory() => Hotbar;
        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            if (itemstack == null || itemstack.StackSize <= 0) return false;
            // One source slot for the whole loop: once the stack has moved whole into a slot, it is not put anywhere else.
            var source = new DummySlot(itemstack);
            // A stack carried as a bag (its collectible's attributes have "backpack") takes an empty bag slot first.
            var bagSlots = itemstack.Collectible?.Attributes?["backpack"].Exists == true ? Backpack.OfType<ItemSlotBackpack>().Where(s => s.Empty) : Enumerable.Empty<ItemSlot>();
            foreach (var slot in bagSlots.Concat(Hotbar.Take(10)).Concat(Backpack))
            {
                if (source.Empty) break;
                source.TryPutInto(Hotbar.Api?.World, slot, source.StackSize);
            }
            return source.Empty;
        }
    }
}
