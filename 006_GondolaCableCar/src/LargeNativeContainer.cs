/*
 * Wraps one container ItemStack, a held-bag collectible whose block matches the boundary's block,
 * as a block entity whose inventory slots are the bag's own slot objects. Load checks and binds
 * the stack. CaptureStack writes every slot back into the stack and returns a normalized clone,
 * which ToTreeAttributes saves and FromTreeAttributes loads again. Crate use goes through a
 * short-lived BlockEntityCrate subclass over the same inventory, and dirty marks go to the
 * boundary rather than the world. Tick listeners are refused, so food spoilage only advances when
 * AdvanceFood is called from outside.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods.NoObf;

namespace GondolaCableCar {
    // Captured native inventory bag, typed crate inventory, and native label. Inventories are views of the owner-bound ItemStack.
    internal sealed class LargeNativeContainer : BlockEntityContainer {
        /// <summary>
        /// Supplies Api, World, the expected block and the ids, and receives every change
        /// notification.
        /// </summary>
        private readonly LargeWorkshopBoundary boundary;
        private ItemStack stack;
        private CollectibleBehaviorHeldBag bag;
        /// <summary>
        /// Created without an id; Load's Init call gives it the class name, the id and its slots.
        /// </summary>
        private readonly InventoryGeneric inventory = new InventoryGeneric(null);
        public override InventoryBase Inventory { get { return inventory; } }
        public override string InventoryClassName { get { return "gccworkplace"; } }

        /// <summary>
        /// Api is set before Load, which binds the bag's slots to this inventory.
        /// </summary>
        internal LargeNativeContainer(LargeWorkshopBoundary boundary, ItemStack stack) {
            this.boundary = boundary;
            inventory.Api = boundary.Api;
            Load(stack);
        }

        private void Load(ItemStack incoming) {
            // Works on a clone, and stack and bag are assigned only after every check passes, so a
            // throw leaves both the caller's stack and any earlier state untouched.
            ItemStack resolved = incoming.Clone();
            if (resolved.StackSize != 1 || !resolved.ResolveBlockOrItem(boundary.World)
                || !LargeContainerFurniture.IsContainer(resolved) || resolved.Block.Id != boundary.Block.Id)
                throw new InvalidOperationException("Invalid mobile container identity.");
            CollectibleBehaviorHeldBag heldBag = (CollectibleBehaviorHeldBag)resolved.Collectible.GetCollectibleInterface<IHeldBag>();
            int slots = heldBag.GetQuantitySlots(resolved);
            // Capacity must be between 1 and 256 slots inclusive.
            if (slots < 1 || slots > 256) throw new InvalidOperationException("Unsupported mobile container capacity.");
            List<ItemSlotBagContent> loaded = heldBag.GetOrCreateSlots(resolved, inventory, 0, boundary.World);
            if (loaded.Count != slots) throw new InvalidOperationException("Incomplete mobile container contents.");
            for (int index = 0; index < slots; index += 1) {
                // Every entry must exist and sit at its own index; an empty slot is allowed, but a
                // present stack needs a positive size and must resolve.
                bool valid = loaded[index] != null && loaded[index].SlotIndex == index;
                ItemStack content = valid ? loaded[index].Itemstack : null;
                if (!valid || content != null && (content.StackSize <= 0 || !content.ResolveBlockOrItem(boundary.World)))
                    throw new InvalidOperationException("Unresolved mobile container contents; preserving the original save.");
            }
            // The id joins the cabin and module ids in "N" format with a slash. The slot factory
            // returns the already loaded bag slots, so the inventory holds those objects
            // themselves.
            inventory.Init(slots, "gccworkplace", boundary.CabinId.ToString("N") + "/" + boundary.ModuleId.ToString("N"), (int index, InventoryGeneric _) => loaded[index]);
            LargeContainerFurniture.ConfigureInventory(resolved.Block, LargeContainerFurniture.Type(resolved), inventory);
            stack = resolved;
            bag = heldBag;
        }

        internal ItemStack CaptureStack() {
            // The cast holds because Init only filled the inventory with ItemSlotBagContent
            // entries from Load.
            foreach (ItemSlot slot in inventory) bag.Store(stack, (ItemSlotBagContent)slot);
            ItemStack captured = stack.Clone();
            // The clone is normalized, not the live stack, so this container keeps its state.
            EmptyContainerReturn.Normalize(captured);
            return captured;
        }

        /// <summary>
        /// Exact type match, so a subclass of BlockCrate does not count as a crate.
        /// </summary>
        internal bool IsCrate { get { return stack.Block.GetType() == typeof(BlockCrate); } }
        internal void SetLabel(TreeAttribute label) {
            if (!LargeLabeledChest.IsChest(stack.Block)) throw new InvalidOperationException("Only native labeled chests accept labels.");
            // Cloned so later edits to the caller's tree cannot change the saved label.
            stack.Attributes["gccChestLabel"] = (IAttribute)label.Clone();
            boundary.MarkChanged();
        }
        /// <summary>
        /// Sums sizes over all slots and takes the code from the first non-empty slot. For example,
        /// slots holding 3, nothing and 5 give crateCount 8. An empty crate gets crateCount 0 and
        /// no code keys.
        /// </summary>
        internal TreeAttribute CrateDisplay() {
            TreeAttribute attributes = new TreeAttribute();
            int count = 0;
            ItemStack first = null;
            foreach (ItemSlot slot in inventory) {
                ItemStack content = slot.Itemstack;
                if (content == null) continue;
                count += content.StackSize;
                if (first == null) first = content;
            }
            attributes.SetInt("crateCount", count);
            if (first != null) {
                attributes.SetString("crateCode", first.Collectible.Code.ToString());
                attributes.SetBool("crateBlock", first.Block != null);
            }
            return attributes;
        }
        internal bool InteractCrate(IPlayer player) {
            if (!IsCrate) return false;
            // A fresh crate wrapper is built for each interaction, with a fixed origin position
            // and the up face.
            MobileCrate crate = new MobileCrate(boundary, (BlockCrate)stack.Block, inventory,
                LargeContainerFurniture.Type(stack));
            return crate.OnBlockInteractStart(player, new BlockSelection { Position = new BlockPos(0, 0, 0), Face = BlockFacing.UP });
        }
        /// <summary>
        /// Goes through CaptureStack so slot contents are written into the bag before saving.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree) { tree.SetItemstack("bag", CaptureStack()); }
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world) {
            ItemStack restored = tree.GetItemstack("bag");
            // A missing stack throws instead of loading an empty container.
            if (restored == null) throw new InvalidOperationException("Missing mobile container contents.");
            Load(restored);
        }

        /// <summary>
        /// Records size, code and servings before the transition update, then compares them
        /// afterwards. The Empty check comes first, so the later reads never touch a null stack.
        /// </summary>
        internal bool AdvanceFood() {
            bool changed = false;
            foreach (ItemSlot slot in inventory) {
                if (slot.Empty) continue;
                ItemStack content = slot.Itemstack;
                int size = content.StackSize;
                AssetLocation code = content.Collectible.Code;
                float servings = content.Attributes.GetFloat("quantityServings", 0f);
                content.Collectible.UpdateAndGetTransitionStates(boundary.World, slot);
                // Stores every non-empty slot back into the bag, whether or not it changed.
                bag.Store(stack, (ItemSlotBagContent)slot);
                if (slot.Empty || slot.StackSize != size || slot.Itemstack.Collectible.Code != code
                    || slot.Itemstack.Attributes.GetFloat("quantityServings", 0f) != servings) {
                    changed = true;
                    slot.MarkDirty();
                }
            }
            return changed;
        }
        public override void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) { boundary.MarkChanged(); }
        public override long RegisterGameTickListener(Action<float> tick, int interval, int initialDelayOffsetMs = 0) {
            throw new InvalidOperationException("Mobile containers are scheduled by their cabin.");
        }

        /// <summary>
        /// Sets BlockEntityCrate's private fields by reflection, so the native crate logic runs on
        /// the shared inventory without a placed block.
        /// </summary>
        private sealed class MobileCrate : BlockEntityCrate {
            private readonly LargeWorkshopBoundary boundary;
            internal MobileCrate(LargeWorkshopBoundary boundary, BlockCrate block, InventoryGeneric inventory, string type) {
                this.boundary = boundary;
                Api = boundary.Api;
                Block = block;
                Pos = new BlockPos(0, 0, 0);
                AccessTools.Field(typeof(BlockEntityCrate), "inventory").SetValue(this, inventory);
                AccessTools.Field(typeof(BlockEntityCrate), "ownBlock").SetValue(this, block);
                AccessTools.Field(typeof(BlockEntityCrate), "type").SetValue(this, type);
                AccessTools.Field(typeof(BlockEntityCrate), "quantitySlots").SetValue(this, inventory.Count);
                // The retrieve-only flag comes from the block's properties for this container
                // type.
                AccessTools.Field(typeof(BlockEntityCrate), "retrieveOnly").SetValue(this, block.Props[type].RetrieveOnly);
            }
            public override void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) { boundary.MarkChanged(); }
            public override long RegisterGameTickListener(Action<float> tick, int interval, int initialDelayOffsetMs = 0) {
                throw new InvalidOperationException("Mobile crates have no world listener.");
            }
        }
    }
}
