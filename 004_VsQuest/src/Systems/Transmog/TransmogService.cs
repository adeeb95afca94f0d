using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace VsQuest.Systems.Transmog
{
    public static class TransmogService
    {
        public static bool CanBeTransmogSource(ItemStack sourceStack)
        {
            if (sourceStack?.Attributes == null) return false;
            return ItemAttributeUtils.IsActionItem(sourceStack);
        }

        public static bool CanBeTransmogTarget(ItemStack cosmeticStack, string requiredSlotType)
        {
            if (cosmeticStack == null || string.IsNullOrWhiteSpace(requiredSlotType)) return false;
            var collectible = cosmeticStack.Collectible;
            if (collectible == null) return false;

            // Check wearable stats first (standard equipment system)
            var wearable = collectible.GetCollectibleInterface<IWearableStatsSupplier>();
            // When an item supplies wearable stats, that decides the result and the attachable
            // category is never checked.
            if (wearable != null)
            {
                // DummySlot wraps the stack so the dress-type query can run without a real
                // inventory slot.
                var dummy = new DummySlot(cosmeticStack);
                var dressType = wearable.GetDressType(dummy);
                // The enum name is compared without case against the slot string that GetSlotType
                // returns.
                return dressType.ToString().Equals(requiredSlotType, StringComparison.OrdinalIgnoreCase);
            }

            // Check attachable to entity
            var attachable = IAttachableToEntity.FromCollectible(collectible);
            if (attachable != null)
            {
                var categoryCode = attachable.GetCategoryCode(cosmeticStack);
                return categoryCode != null && categoryCode.Equals(requiredSlotType, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        public static string GetSlotType(ItemStack stack)
        {
            if (stack?.Collectible == null) return null;

            // Check wearable stats first (standard equipment system)
            var wearable = stack.Collectible.GetCollectibleInterface<IWearableStatsSupplier>();
            if (wearable != null)
            {
                var dummy = new DummySlot(stack);
                var dressType = wearable.GetDressType(dummy);
                return dressType.ToString();
            }

            // Check attachable to entity
            var attachable = IAttachableToEntity.FromCollectible(stack.Collectible);
            if (attachable != null)
            {
                return attachable.GetCategoryCode(stack);
            }

            return null;
        }

        /// <summary>
        /// Apply transmog to an ItemStack. This stores the cosmetic code in the stack's attributes.
        /// </summary>
        public static bool ApplyTransmog(ItemStack sourceStack, ItemStack cosmeticStack)
        {
            if (sourceStack?.Attributes == null || cosmeticStack?.Collectible == null) return false;
            if (!CanBeTransmogSource(sourceStack)) return false;

            var sourceSlot = GetSlotType(sourceStack);
            var cosmeticSlot = GetSlotType(cosmeticStack);

            if (string.IsNullOrWhiteSpace(sourceSlot) || string.IsNullOrWhiteSpace(cosmeticSlot))
                return false;

            // The source and the cosmetic must report the same slot type, ignoring case, or
            // nothing is written.
            if (!sourceSlot.Equals(cosmeticSlot, StringComparison.OrdinalIgnoreCase))
                return false;

            // Store only the transmog code, not secondary effects
            sourceStack.Attributes.SetString("brinevan:transmog", cosmeticStack.Collectible.Code.ToString());
            sourceStack.Attributes.SetString("brinevan:transmogSlot", sourceSlot);

            return true;
        }

        /// <summary>
        /// Create a new ItemStack with transmog applied, preserving the source's secondary effects.
        /// </summary>
        public static ItemStack CreateTransmoggedStack(ItemStack sourceStack, ItemStack targetStack, ICoreAPI api = null)
        {
            if (sourceStack?.Attributes == null || targetStack?.Collectible == null) return null;
            if (!CanBeTransmogSource(sourceStack)) return null;

            // Restore the base collectible so the clone preserves it.
            if (api?.World != null)
            {
                ItemAttributeUtils.TryRestoreBaseCollectible(api.World, sourceStack);
            }

            var sourceSlot = GetSlotType(sourceStack);
            var targetSlot = GetSlotType(targetStack);

            if (string.IsNullOrWhiteSpace(sourceSlot) || string.IsNullOrWhiteSpace(targetSlot))
                return null;

            if (!sourceSlot.Equals(targetSlot, StringComparison.OrdinalIgnoreCase))
                return null;

            // Clone the source stack to preserve secondary effects
            var resultStack = sourceStack.Clone();

            // Apply transmog by setting the target's code
            resultStack.Attributes.SetString("brinevan:transmog", targetStack.Collectible.Code.ToString());
            resultStack.Attributes.SetString("brinevan:transmogSlot", sourceSlot);

            // Store base code so we can revert
            resultStack.Attributes.SetString("brinevan:transmogBase", resultStack.Collectible?.Code?.ToString() ?? "");

            // Persist the repair item code.
            ItemAttributeUtils.TryPersistRepairItemCode(resultStack);

            return resultStack;
        }

        public static void ClearTransmog(ItemStack stack)
        {
            if (stack?.Attributes == null) return;
            stack.Attributes.RemoveAttribute("brinevan:transmog");
            stack.Attributes.RemoveAttribute("brinevan:transmogSlot");
            stack.Attributes.RemoveAttribute("brinevan:transmogBase");
        }

        public static string GetTransmogCode(ItemStack stack)
        {
            if (stack?.Attributes == null) return null;
            return stack.Attributes.GetString("brinevan:transmog");
        }

        /// <summary>
        /// Derive the quality variant code ("&lt;code path&gt;-&lt;variant&gt;") from the stack's quality id,
        /// where the variant is everything after the first '-' of the id. Returns null when no such
        /// block or item exists.
        /// </summary>
        public static string GetQualityVariantCode(ICoreAPI api, ItemStack stack)
        {
            if (api?.World == null || stack?.Attributes == null || stack.Collectible?.Code == null) return null;

            var id = stack.Attributes.GetString("brinevan:qualityId");
            var dash = id?.IndexOf('-') ?? -1;
            // Rejects ids with no dash, a leading dash or a trailing dash, so the suffix is never
            // empty. For example "q-rare" on code path "helmet" gives "helmet-rare", while "-rare"
            // or "q-" gives null.
            if (dash <= 0 || dash == id.Length - 1) return null;

            // Only the first dash splits the id, so "q-rare-2" yields the variant "rare-2". The
            // domain is kept from the stack's own code.
            string cosmeticPath = stack.Collectible.Code.Path + "-" + id.Substring(dash + 1);
            var cosmeticCode = new AssetLocation(stack.Collectible.Code.Domain, cosmeticPath);

            // The block and item registries are separate, so the lookup must match the stack's
            // item class or an existing variant would be missed.
            bool exists = stack.Collectible.ItemClass == EnumItemClass.Block
                ? api.World.GetBlock(cosmeticCode) != null
                : api.World.GetItem(cosmeticCode) != null;
            return exists ? cosmeticCode.ToString() : null;
        }

        /// <summary>The active cosmetic: explicit transmog code first, else the derived
        /// quality variant.</summary>
        public static string GetCosmeticCode(ICoreAPI api, ItemStack stack)
        {
            // An explicit transmog always overrides the quality variant, even when both exist.
            var transmog = GetTransmogCode(stack);
            if (!string.IsNullOrWhiteSpace(transmog)) return transmog;
            return GetQualityVariantCode(api, stack);
        }

        /// <summary>
        /// Build a stack of the cosmetic collectible carrying a copy of the original's attributes
        /// and its stack size. Returns null when there is no cosmetic or it can't be resolved.
        /// </summary>
        public static ItemStack ResolveTransmogStack(ICoreAPI api, ItemStack originalStack)
        {
            if (api?.World == null || originalStack == null) return null;

            var cosmetic = GetCosmeticCode(api, originalStack);
            if (string.IsNullOrWhiteSpace(cosmetic)) return null;

            if (!ItemAttributeUtils.TryResolveCollectible(api, cosmetic, out CollectibleObject collectible) || collectible == null)
                return null;

            var resolvedStack = new ItemStack(collectible, 1);
            if (originalStack.Attributes != null)
            {
                // The attributes are copied, so stats, quality id and transmog keys travel with
                // the render stack. Edits to it do not write back to the original.
                resolvedStack.Attributes = originalStack.Attributes.Clone();
            }
            // This is set after construction because the constructor takes a size of 1.
            resolvedStack.StackSize = originalStack.StackSize;
            return resolvedStack;
        }

        /// <summary>
        /// Resolve the client rendering stack for a piece of gear; falls back to the original stack
        /// when there's no cosmetic or it can't be resolved.
        /// </summary>
        public static ItemStack ResolveSkinStack(ItemStack original, ICoreClientAPI capi)
        {
            if (original == null || capi == null) return original;
            var resolved = ResolveTransmogStack(capi, original);
            return resolved ?? original;
        }

        /// <summary>
        /// Resolve the worn-render stack for gear, preferring the cosmetic and
        /// falling back to the original stack.
        /// </summary>
        public static ItemStack ResolveGearStack(ItemStack original, ICoreAPI api)
        {
            if (original == null || api?.World == null) return original;
            var resolved = ResolveTransmogStack(api, original);
            if (resolved != null) LogResolvedOnce(api, original, resolved);
            return resolved ?? original;
        }

        /// <summary>
        /// Entity-aware worn-render resolve: records the rendering entity with the watchdog
        /// when a substitution took place.
        /// </summary>
        public static ItemStack ResolveGearStackFor(ItemStack original, Entity entity)
        {
            var resolved = ResolveGearStack(original, entity?.Api);
            // Reference inequality means a substitution happened, since ResolveGearStack returns
            // the same original object whenever nothing resolved.
            if (!ReferenceEquals(resolved, original))
                TransmogRenderWatchdog.NoteRendered(entity, GetTransmogCode(original));
            return resolved;
        }

        // Client worn-render resolves are frame-rate hot: log each substitution once.
        private static readonly HashSet<string> loggedResolutions = new HashSet<string>();

        private static void LogResolvedOnce(ICoreAPI api, ItemStack original, ItemStack resolved)
        {
            // The key is built from codes only, so each source and shape pairing logs once per
            // process whatever the attributes are. The set is never cleared.
            string key = original.Collectible?.Code + "->" + resolved.Collectible?.Code;
            // The set is locked because resolves can come from more than one thread. Only the Add
            // runs under the lock, and the logging happens outside it.
            lock (loggedResolutions) { if (!loggedResolutions.Add(key)) return; }
            bool attachable = resolved.Collectible != null
                && IAttachableToEntity.FromCollectible(resolved.Collectible) != null;
            api.Logger.Notification("[vsquest] Transmog worn render: {0} (shape of {1}, attachable: {2})",
                original.Collectible?.Code, resolved.Collectible?.Code, attachable);
        }

        /// <summary>
        /// Resolve the slot/preview stack to the cosmetic a piece of gear should show.
        /// Returns `stack` untouched (same reference) when there's nothing to resolve,
        /// including when the cosmetic is the stack's own code.
        /// </summary>
        public static ItemStack ResolveRenderInfoStack(ItemStack stack, ICoreAPI api)
        {
            if (stack == null || api?.World == null) return stack;
            var cosmetic = GetCosmeticCode(api, stack);
            if (string.IsNullOrWhiteSpace(cosmetic)) return stack;
            var own = stack.Collectible?.Code?.ToString();
            // The comparison ignores case, so a cosmetic equal to the stack's own code returns the
            // same reference and skips building a copy.
            if (own != null && cosmetic.Equals(own, StringComparison.OrdinalIgnoreCase)) return stack;
            return ResolveTransmogStack(api, stack) ?? stack;
        }
    }

    public class TransmogSourceSlot : ItemSlot
    {
        public TransmogSourceSlot(InventoryBase inventory)
            : base(inventory)
        {
        }

        public override bool CanHold(ItemSlot itemstackFromSourceSlot)
        {
            if (itemstackFromSourceSlot?.Itemstack == null) return false;
            return ItemAttributeUtils.IsActionItem(itemstackFromSourceSlot.Itemstack);
        }

        public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        {
            return base.CanTakeFrom(sourceSlot, priority);
        }

        public override bool CanTake()
        {
            if (TransmogGui.IsInteractionLocked(Inventory?.InventoryID)) return false;
            return base.CanTake();
        }

        public override void ActivateSlot(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            if (TransmogGui.IsInteractionLocked(Inventory?.InventoryID)) return;
            // Shift-click transfers are refused, so items reach these slots only through a direct
            // click or a drag.
            if ((op.Modifiers & EnumModifierKey.SHIFT) != 0) return;
            base.ActivateSlot(sourceSlot, ref op);
        }

        public override void OnItemSlotModified(ItemStack stack)
        {
            base.OnItemSlotModified(stack);
            // Any change to this slot rebuilds the preview of the open transmog window.
            TransmogGui.ActiveGui?.RefreshPreview();
        }
    }

    public class TransmogTargetSlot : ItemSlot
    {
        public TransmogTargetSlot(InventoryBase inventory)
            : base(inventory)
        {
        }

        public override bool CanHold(ItemSlot itemstackFromSourceSlot)
        {
            if (itemstackFromSourceSlot?.Itemstack == null) return false;
            // Action items can only be sources; this keeps gear from being used as another gear's
            // look.
            if (ItemAttributeUtils.IsActionItem(itemstackFromSourceSlot.Itemstack))
                return false;

            // Get the source slot to determine required slot type
            var sourceSlot = Inventory[0];
            if (sourceSlot?.Itemstack == null) return false;

            var requiredSlot = TransmogService.GetSlotType(sourceSlot.Itemstack);
            return TransmogService.CanBeTransmogTarget(itemstackFromSourceSlot.Itemstack, requiredSlot);
        }

        public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        {
            return base.CanTakeFrom(sourceSlot, priority);
        }

        public override bool CanTake()
        {
            if (TransmogGui.IsInteractionLocked(Inventory?.InventoryID)) return false;
            return base.CanTake();
        }

        public override void ActivateSlot(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            if (TransmogGui.IsInteractionLocked(Inventory?.InventoryID)) return;
            if ((op.Modifiers & EnumModifierKey.SHIFT) != 0) return;
            base.ActivateSlot(sourceSlot, ref op);
        }

        public override void OnItemSlotModified(ItemStack stack)
        {
            base.OnItemSlotModified(stack);
            TransmogGui.ActiveGui?.RefreshPreview();
        }
    }

    public class TransmogPreviewSlot : ItemSlot
    {
        public TransmogPreviewSlot(InventoryBase inventory)
            : base(inventory)
        {
        }

        public override bool CanHold(ItemSlot itemstackFromSourceSlot) => false;
        public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) => false;

        public override void ActivateSlot(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            // Preview slot is read-only.
        }

        /// <summary>
        /// The preview shows a single item whatever size the result stack has.
        /// </summary>
        public override int MaxSlotStackSize => 1;
    }
}
