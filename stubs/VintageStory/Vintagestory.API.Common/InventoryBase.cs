// Stand-in of the game's type Vintagestory.API.Common.InventoryBase: an inventory of slots.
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
    public abstract class InventoryBase : IInventory
    {
        public ItemSlot FirstNonEmptySlot => this.FirstOrDefault(s => !s.Empty);
        public ICoreAPI Api;
        /// <summary>The class name and instance id joined by '-' (as in the game, it follows both fields).</summary>
        public string InventoryID
        {
            get => instanceID == null ? className : className + "-" + instanceID;
            set { var i = value?.IndexOf('-') ?? -1; className = i > 0 ? value.Substring(0, i) : value; instanceID = i > 0 ? value.Substring(i + 1) : null; }
        }
        public string className;
        public string instanceID;
        public event Action<int> SlotModified;
        public event CustomGetTransitionSpeedMulDelegate OnAcquireTransitionSpeed;
        public virtual float GetTransitionSpeedMul(EnumTransitionType transType, ItemStack stack) => OnAcquireTransitionSpeed?.Invoke(transType, stack, 1f) ?? 1f;
        public string ClassName => className;
        public IInventoryNetworkUtil InvNetworkUtil { get; set; }
        /// <summary>The players who have this inventory open.</summary>
        public HashSet<string> openedByPlayerGUIds = new HashSet<string>();
        public bool HasOpened(IPlayer player) => player != null && openedByPlayerGUIds.Contains(player.PlayerUID);
        /// <summary>
        /// Open and Close here only record or drop the player's id and return null. The game's
        /// inventory also returns a network packet from InvNetworkUtil and raises its opened and
        /// closed events.
        /// </summary>
        public virtual object Open(IPlayer player) { openedByPlayerGUIds.Add(player.PlayerUID); return null; }
        public virtual object Close(IPlayer player) { openedByPlayerGUIds.Remove(player.PlayerUID); return null; }
        protected InventoryBase(string className, string instanceID, ICoreAPI api) { this.className = className; this.instanceID = instanceID; Api = api; if (api != null) InvNetworkUtil = new Vintagestory.Common.InventoryNetworkUtil(this); }
        protected InventoryBase(string inventoryID, ICoreAPI api) { InventoryID = inventoryID; Api = api; if (api != null) InvNetworkUtil = new Vintagestory.Common.InventoryNetworkUtil(this); }
        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; set; }
        public virtual bool Empty => this.All(s => s.Empty);
        public bool TakeLocked;
        public bool PutLocked;
        public virtual void Clear() { foreach (var s in this) s.Itemstack = null; }
        public virtual void AfterBlocksLoaded(IWorldAccessor world) { var api = Api; if (world != null) foreach (var s in this) if (s.Itemstack != null && !s.Itemstack.ResolveBlockOrItem(world)) s.Itemstack = null; }
        public virtual void LateInitialize(string inventoryID, ICoreAPI api) { InventoryID = inventoryID; Api = api; InvNetworkUtil ??= new Vintagestory.Common.InventoryNetworkUtil(this); if (api?.World != null) ResolveBlocksOrItems(); }
        /// <summary>A click on slot <paramref name="slotId"/> with the mouse slot; returns the click's packet (7) for the server.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual object ActivateSlot(int slotId, ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            this[slotId]?.ActivateSlot(sourceSlot, ref op);
            return new Packet_Client { Id = 7, ActivateInventorySlot = new Packet_ActivateInventorySlot { MouseButton = (int)op.MouseButton, Modifiers = (int)op.Modifiers, TargetInventoryId = InventoryID, TargetSlot = slotId } };
        }
        public int GetSlotId(ItemSlot slot) { for (int i = 0; i < Count; i++) if (this[i] == slot) return i; return -1; }
        public virtual void DidModifyItemSlot(ItemSlot slot, ItemStack extractedStack = null) { OnItemSlotModified(slot); SlotModified?.Invoke(GetSlotId(slot)); }
        public virtual void OnItemSlotModified(ItemSlot slot) { }
        public virtual ItemSlot GetAutoPushIntoSlot(BlockFacing atBlockFace, ItemSlot fromSlot) => this.FirstOrDefault(s => s.CanHold(fromSlot));
        public virtual ItemSlot GetAutoPullFromSlot(BlockFacing atBlockFace) => this.FirstOrDefault(s => !s.Empty);
        public virtual void MarkSlotDirty(int slotId) => DidModifyItemSlot(this[slotId]);
        public abstract void FromTreeAttributes(ITreeAttribute tree);
        public abstract void ToTreeAttributes(ITreeAttribute tree);
        public virtual void ResolveBlocksOrItems() { foreach (var s in this) if (s.Itemstack != null && !s.Itemstack.ResolveBlockOrItem(Api.World)) s.Itemstack = null; }
        public virtual void DropAll(Vec3d pos, int maxStackSize = 0)
        {
            // maxStackSize is ignored here, so each slot drops as one whole stack. The game splits
            // the drop into stacks of at most that size when it is above zero.
            foreach (var s in this) if (!s.Empty) { Api.World.SpawnItemEntity(s.Itemstack, pos); s.Itemstack = null; s.MarkDirty(); }
        }
        public IEnumerator<ItemSlot> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
