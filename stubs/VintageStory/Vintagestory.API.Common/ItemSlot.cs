// Stand-in of the game's type Vintagestory.API.Common.ItemSlot: one slot of an inventory.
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
    public class ItemSlot
    {
        public virtual int GetRemainingSlotSpace(ItemStack forItemstack) => Empty ? Math.Min(MaxSlotStackSize, forItemstack?.Collectible?.MaxStackSize ?? MaxSlotStackSize) : Math.Max(0, Math.Min(MaxSlotStackSize, Itemstack.Collectible.MaxStackSize) - StackSize);
        protected ItemStack itemstack;
        public InventoryBase Inventory { get; protected set; }
        public virtual ItemStack Itemstack { get => itemstack; set => itemstack = value; }
        public int StackSize => itemstack?.StackSize ?? 0;
        public virtual bool Empty => itemstack == null || itemstack.StackSize <= 0;
        public virtual int MaxSlotStackSize { get; set; } = 999999;
        public ItemSlot(InventoryBase inventory) { Inventory = inventory; }
        /// <summary>
        /// CanHold and CanTake always say yes in this stub, ignoring the inventory's PutLocked and
        /// TakeLocked flags, which the game's slot checks along with the storage type.
        /// </summary>
        public virtual bool CanHold(ItemSlot sourceSlot) => true;
        public virtual bool CanTake() => true;
        public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) => CanHold(sourceSlot);
        public virtual ItemStack TakeOutWhole() { var s = itemstack; itemstack = null; MarkDirty(); return s; }
        public virtual ItemStack TakeOut(int quantity)
        {
            if (itemstack == null) return null;
            if (quantity >= itemstack.StackSize) return TakeOutWhole();
            var split = itemstack.Clone(); split.StackSize = quantity; itemstack.StackSize -= quantity; MarkDirty();
            return split;
        }
        public virtual int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity = 1)
        {
            var op = new ItemStackMoveOperation(world, EnumMouseButton.Left, 0, EnumMergePriority.AutoMerge, quantity);
            return TryPutInto(sinkSlot, ref op);
        }
        public virtual int TryPutInto(ItemSlot sinkSlot, ref ItemStackMoveOperation op)
        {
            if (Empty || !sinkSlot.CanTakeFrom(this)) return 0;
            int max = sinkSlot.MaxSlotStackSize;
            if (sinkSlot.Empty)
            {
                int n = Math.Min(Math.Min(op.RequestedQuantity, itemstack.StackSize), max);
                sinkSlot.Itemstack = TakeOut(n); sinkSlot.MarkDirty(); op.MovedQuantity = n; return n;
            }
            if (!sinkSlot.Itemstack.Equals(op.World, itemstack))
            {
                // A stack of another kind goes in only as far as the sink's collectible takes it at this priority (its own TryMergeStacks).
                int mergable = sinkSlot.Itemstack.Collectible.GetMergableQuantity(sinkSlot.Itemstack, itemstack, op.CurrentPriority);
                if (mergable <= 0) return 0;
                var merge = new ItemStackMergeOperation(op.World, op.MouseButton, (int)op.Modifiers, op.CurrentPriority, Math.Min(mergable, op.RequestedQuantity)) { SourceSlot = this, SinkSlot = sinkSlot };
                sinkSlot.Itemstack.Collectible.TryMergeStacks(merge);
                if (merge.MovedQuantity > 0) { MarkDirty(); sinkSlot.MarkDirty(); }
                return op.MovedQuantity = merge.MovedQuantity;
            }
            int room = Math.Min(max, sinkSlot.Itemstack.Collectible.MaxStackSize) - sinkSlot.StackSize;
            int moved = Math.Max(0, Math.Min(room, Math.Min(op.RequestedQuantity, itemstack.StackSize)));
            sinkSlot.Itemstack.StackSize += moved; itemstack.StackSize -= moved;
            if (itemstack.StackSize <= 0) itemstack = null;
            MarkDirty(); sinkSlot.MarkDirty(); op.MovedQuantity = moved;
            return moved;
        }
        public virtual void MarkDirty() { Inventory?.DidModifyItemSlot(this); }
        /// <summary>A click on this slot with <paramref name="sourceSlot"/> (the mouse slot): take out, put in or add to the same stack
        /// or to a stack whose collectible merges it (the whole stack, or the operation's requested quantity where one is given), or swap.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void ActivateSlot(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            if (Empty && sourceSlot.Empty) return;
            if (op.MouseButton == EnumMouseButton.Right) { ActivateSlotRightClick(sourceSlot, ref op); return; }
            if (sourceSlot.Empty)
            {
                if (!CanTake()) return;
                op.RequestedQuantity = op.RequestedQuantity > 0 ? Math.Min(op.RequestedQuantity, StackSize) : StackSize;
                TryPutInto(sourceSlot, ref op);
                OnItemSlotModified(sourceSlot.Itemstack);
                return;
            }
            if (Empty || Itemstack.Equals(op.World, sourceSlot.Itemstack) || Itemstack.Collectible.GetMergableQuantity(Itemstack, sourceSlot.Itemstack, op.CurrentPriority) > 0)
            {
                if (!CanHold(sourceSlot)) return;
                op.RequestedQuantity = op.RequestedQuantity > 0 ? Math.Min(op.RequestedQuantity, sourceSlot.StackSize) : sourceSlot.StackSize;
                sourceSlot.TryPutInto(this, ref op);
                OnItemSlotModified(null);
                return;
            }
            if (!CanHold(sourceSlot) || !CanTake()) return;
            var own = itemstack;
            itemstack = sourceSlot.Itemstack;
            sourceSlot.Itemstack = own;
            sourceSlot.MarkDirty();
            OnItemSlotModified(own);
        }
        /// <summary>A right click: with an empty hand take half the stack, else put one item in (or swap with a different stack).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void ActivateSlotRightClick(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            if (Empty && sourceSlot.Empty) return;
            if (sourceSlot.Empty)
            {
                if (!CanTake()) return;
                op.RequestedQuantity = (int)Math.Ceiling(StackSize / 2f);
                TryPutInto(sourceSlot, ref op);
                OnItemSlotModified(sourceSlot.Itemstack);
                return;
            }
            if (Empty || Itemstack.Equals(op.World, sourceSlot.Itemstack))
            {
                if (!CanHold(sourceSlot)) return;
                op.RequestedQuantity = 1;
                sourceSlot.TryPutInto(this, ref op);
                OnItemSlotModified(null);
                return;
            }
            if (!CanHold(sourceSlot) || !CanTake()) return;
            var own = itemstack;
            itemstack = sourceSlot.Itemstack;
            sourceSlot.Itemstack = own;
            sourceSlot.MarkDirty();
            OnItemSlotModified(own);
        }
        /// <summary>Called after a click changed this slot; tells the inventory.</summary>
        public virtual void OnItemSlotModified(ItemStack sinkStack) { Inventory?.DidModifyItemSlot(this, sinkStack); }
        public override string ToString() => itemstack?.ToString() ?? "empty";
    }
}
